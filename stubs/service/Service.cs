// Stand-in for the remote image service (stubs/), written from the programs' calls: a small HTTP
// server on 127.0.0.1. Sign-in, picture generation and image analysis are not rebuilt: a JWT's
// payload is read without checking its signature, a delivery's file is its first uploaded image,
// and the analysis describes what it received.
// Usage: mono Service.exe <port> [releases folder]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

class Service {
    class Part { public string Name; public byte[] Data; }
    class Delivery { public string Id, Error = "", Sha256 = ""; public byte[] File = new byte[0]; public bool Polled, Delivered; public Dictionary<string, object> Metadata = new Dictionary<string, object>(); }
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
    static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
    static readonly Dictionary<string, Delivery> ByKey = new Dictionary<string, Delivery>(), ById = new Dictionary<string, Delivery>();
    static string releases, site = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "site");

    static void Main(string[] args) {
        releases = Path.GetFullPath(args.Length > 1 ? args[1] : "releases");
        var listener = new HttpListener(); listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/"); listener.Start();
        Console.WriteLine("service stand-in on http://127.0.0.1:" + args[0] + ", releases in " + releases);
        while (true) { var context = listener.GetContext(); ThreadPool.QueueUserWorkItem(_ => { try { using (context.Response) Serve(context.Request, context.Response); } catch (Exception e) { Console.WriteLine(e); } }); }
    }
    static void Send(HttpListenerResponse r, int status, byte[] body, string type) { r.StatusCode = status; r.ContentType = type; r.ContentLength64 = body.Length; r.OutputStream.Write(body, 0, body.Length); }
    static void Reply(HttpListenerResponse r, int status, object value) { Send(r, status, Encoding.UTF8.GetBytes(Json.Serialize(value)), "application/json; charset=utf-8"); }
    static string Sha(byte[] b) { using (var s = SHA256.Create()) return BitConverter.ToString(s.ComputeHash(b)).Replace("-", "").ToLowerInvariant(); }
    static string Format(byte[] b) {
        if (b.Length >= 8 && b[0] == 0x89 && b[1] == 'P' && b[2] == 'N' && b[3] == 'G') return "png";
        if (b.Length >= 3 && b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF) return "jpeg";
        if (b.Length >= 12 && Latin1.GetString(b, 0, 4) == "RIFF" && Latin1.GetString(b, 8, 4) == "WEBP") return "webp";
        return null;
    }
    /// <summary>The JWT payload of a bearer token; null without one.</summary>
    static Dictionary<string, object> Claims(string authorization) {
        try {
            var payload = authorization.Substring(7).Split('.')[1].Replace('-', '+').Replace('_', '/');
            var claims = Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(Convert.FromBase64String(payload.PadRight((payload.Length + 3) / 4 * 4, '='))));
            return authorization.StartsWith("Bearer ") && Convert.ToString(claims["sub"]) != "" ? claims : null;
        } catch { return null; }
    }
    static byte[] Body(HttpListenerRequest q) { using (var m = new MemoryStream()) { q.InputStream.CopyTo(m); return m.ToArray(); } }
    static List<Part> Multipart(HttpListenerRequest q) {
        var boundary = "--" + Regex.Match(q.ContentType ?? "", "boundary=\"?([^\";]+)").Groups[1].Value;
        var parts = new List<Part>();
        foreach (var chunk in Latin1.GetString(Body(q)).Split(new[] { boundary }, StringSplitOptions.None).Skip(1)) {
            var head = chunk.IndexOf("\r\n\r\n"); if (head < 0) continue;
            var content = chunk.Substring(head + 4); if (content.EndsWith("\r\n")) content = content.Substring(0, content.Length - 2);
            parts.Add(new Part { Name = Regex.Match(chunk.Substring(0, head), "name=\"([^\"]*)\"").Groups[1].Value, Data = Latin1.GetBytes(content) });
        }
        return parts;
    }
    static void Serve(HttpListenerRequest q, HttpListenerResponse r) {
        string path = q.Url.AbsolutePath, method = q.HttpMethod;
        if (path.StartsWith("/api/")) {
            var claims = Claims(q.Headers["Authorization"] ?? "");
            if (claims == null) { Reply(r, 401, new { error = "请先登录" }); return; }
            if (method == "GET" && path == "/api/automation/capabilities") { Reply(r, 200, new { userId = Convert.ToString(claims["sub"]), scheduled = claims.ContainsKey("scheduled") && Convert.ToBoolean(claims["scheduled"]) }); return; }
            if (method == "POST" && path == "/api/automation/analyze") {
                var images = Multipart(q).Where(p => p.Name == "images");
                Reply(r, 200, new { productType = "陶瓷器皿", material = "陶瓷", crafts = new string[0], uncertain = images.Select(i => (Format(i.Data) ?? "未知格式") + " " + i.Data.Length + " 字节").ToArray() }); return;
            }
            if (method == "POST" && path == "/api/automation/deliveries") {
                var parts = Multipart(q); var key = parts.Where(p => p.Name == "requestKey").Select(p => Encoding.UTF8.GetString(p.Data)).FirstOrDefault() ?? "";
                lock (ById) {
                    Delivery d; if (!ByKey.TryGetValue(key, out d)) {
                        var first = parts.FirstOrDefault(p => p.Name == "images");
                        d = new Delivery { Id = Guid.NewGuid().ToString() };
                        if (first == null || Format(first.Data) == null) { d.Error = "上传的原图不是 PNG、JPEG 或 WebP 图片"; d.Metadata["deliveryRetryable"] = false; }
                        else { d.File = first.Data; d.Sha256 = Sha(first.Data); }
                        ByKey[key] = d; ById[d.Id] = d;
                    }
                    Reply(r, 200, new { id = d.Id }); return;
                }
            }
            var m = Regex.Match(path, "^/api/automation/deliveries/([^/]+)(/file|/ack)?$"); Delivery delivery = null;
            lock (ById) if (m.Success && ById.TryGetValue(m.Groups[1].Value, out delivery)) {
                if (method == "GET" && m.Groups[2].Value == "") {
                    var state = !delivery.Polled ? "processing" : delivery.Error != "" ? "failed" : delivery.Delivered ? "delivered" : "ready"; delivery.Polled = true;
                    Reply(r, 200, new { state, sha256 = delivery.Sha256, bytes = delivery.File.Length, error = delivery.Error, metadata = delivery.Metadata }); return;
                }
                if (method == "GET" && m.Groups[2].Value == "/file" && delivery.Error == "") {
                    var range = Regex.Match(q.Headers["Range"] ?? "", "^bytes=(\\d+)-(\\d+)$"); var total = delivery.File.Length;
                    if (range.Success && (q.Headers["If-Range"] ?? "\"" + delivery.Sha256 + "\"") == "\"" + delivery.Sha256 + "\"") {
                        long from = long.Parse(range.Groups[1].Value), to = Math.Min(long.Parse(range.Groups[2].Value), total - 1);
                        if (from > to) { Reply(r, 416, new { error = "范围无效" }); return; }
                        r.Headers["Content-Range"] = "bytes " + from + "-" + to + "/" + total;
                        Send(r, 206, delivery.File.Skip((int)from).Take((int)(to - from + 1)).ToArray(), "application/octet-stream"); return;
                    }
                    Send(r, 200, delivery.File, "application/octet-stream"); return;
                }
                if (method == "POST" && m.Groups[2].Value == "/ack") {
                    var ack = Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(Body(q)));
                    if (delivery.Error != "" || !ack.ContainsKey("sha256") || Convert.ToString(ack["sha256"]) != delivery.Sha256 || !ack.ContainsKey("bytes") || Convert.ToInt64(ack["bytes"]) != delivery.File.Length) { Reply(r, 400, new { error = "确认信息与交付文件不一致" }); return; }
                    delivery.Delivered = true; Reply(r, 200, new { ok = true }); return;
                }
            }
        } else if (method == "GET" && path == "/desktop-update.json") {
            var newest = (Directory.Exists(releases) ? Directory.GetFiles(releases, "ceramic-desktop-*.exe") : new string[0])
                .Select(f => new { file = f, version = Regex.Match(Path.GetFileName(f), "^ceramic-desktop-(.+)\\.exe$").Groups[1].Value })
                .Where(x => { Version v; return Version.TryParse(x.version, out v); }).OrderByDescending(x => Version.Parse(x.version)).FirstOrDefault();
            if (newest != null) { var bytes = File.ReadAllBytes(newest.file); Reply(r, 200, new { version = newest.version, url = "/desktop-releases/" + Path.GetFileName(newest.file), sha256 = Sha(bytes), bytes = bytes.Length }); return; }
        } else if (method == "GET" && path.StartsWith("/desktop-releases/")) {
            var file = Path.Combine(releases, Path.GetFileName(path));
            if (File.Exists(file)) { Send(r, 200, File.ReadAllBytes(file), "application/octet-stream"); return; }
        } else if (method == "GET") {
            var file = Path.Combine(site, path == "/" ? "index.html" : Path.GetFileName(path));
            var types = new Dictionary<string, string> { { ".html", "text/html; charset=utf-8" }, { ".js", "application/javascript; charset=utf-8" } };
            if (File.Exists(file)) { Send(r, 200, File.ReadAllBytes(file), types.ContainsKey(Path.GetExtension(file)) ? types[Path.GetExtension(file)] : "application/octet-stream"); return; }
        }
        Reply(r, 404, new { error = "不存在：" + path });
    }
}
