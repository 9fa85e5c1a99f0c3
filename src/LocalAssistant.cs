/*
 * A Windows Forms window that runs a loopback HTTP server, letting one authorized website origin
 * list, download and rename files under a single user-chosen folder. Choosing a folder and origin
 * (by hand, by the desktop host, or through a launch link) goes through AuthorizeRoot, which keeps
 * or creates a 48-hex-character pairing token; SavePair stores root, origin and token encrypted
 * for the current Windows user, and RestorePair reloads them at startup. A background thread in
 * Serve handles one connection at a time, and HandleRequest checks Host, Origin and token before
 * dispatching to scanning, downloads, folder discard, folder picking or AutomationEngine routes.
 * Shared state is read and written under gate.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using System.Windows.Forms;
using System.Drawing;
public class LocalAssistant : Form {
    internal const int Port = 17866;
    /// <summary>
    /// gate serializes request dispatch on the listener thread with AuthorizeRoot and the
    /// pick-state updates made by Choose on the UI thread.
    /// </summary>
    readonly object gate = new object();
    readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 8000000 };
    /// <summary>
    /// files maps an id (SHA-256 hex of the relative path) to an absolute file path, and dirs maps
    /// a random GUID id to an absolute folder path. Only Scan fills them and AuthorizeRoot clears
    /// them, so ids from an earlier scan stop resolving after re-authorization.
    /// </summary>
    readonly Dictionary<string, string> files = new Dictionary<string, string>(), dirs = new Dictionary<string, string>();
    string root = "", origin = "", token = "";
    bool picking;
    /// <summary>
    /// pickState goes from "idle" to "waiting" when /v2/pick opens a dialog, then Choose sets
    /// "selected", "cancelled" or "failed"; while picking is true, further /v2/pick calls open no
    /// second dialog.
    /// </summary>
    string pickState = "idle", pickError = "";
    /// <summary>
    /// DiscardFolder prepends this marker to a folder name; a name that already starts with it is
    /// left as is.
    /// </summary>
    const string Prefix = "【未自动执行】";
    AutomationEngine engine;
    TextBox folderPath = new TextBox();
    public bool DesktopPrepareUpdate() { return engine.PrepareUpdate(); }
    public void DesktopCancelUpdate() { engine.CancelUpdate(); }
    /// <summary>
    /// Called by the desktop host: when no folder is authorized yet, or the stored origin differs
    /// from DesktopGateway.Origin, a fixed subfolder of the host's data directory is created and
    /// authorized.
    /// </summary>
    public void DesktopInitialize() {
        // Set before AuthorizeRoot because AuthorizeRoot takes the origin from this text box.
        site.Text = DesktopGateway.Origin;
        if (root == "" || origin != DesktopGateway.Origin) {
            var data = Path.Combine(DesktopGateway.Data, "任务图片");
            Directory.CreateDirectory(data);
            AuthorizeRoot(data, false);
        }
        Text = "陶瓷AI桌面版 " + typeof(DesktopGateway).Assembly.GetName().Version.ToString(3) + " · 本地任务助手";
        site.Visible = false;
        code.Visible = false;
        // The pairing controls are locals of the constructor, not fields, so they are found here
        // by their captions and hidden or renamed.
        foreach (Control control in Controls) {
            if (control.Text == "网站地址（只授权此网站连接）" || control.Text == "复制配对码") control.Visible = false;
            if (control.Text == "选择任务总文件夹并生成配对码") control.Text = "选择任务图片文件夹";
        }
        status.Text = "桌面版已自动连接本地助手，无需配对码。\n在软件内登录自己的账号后即可使用。\n关闭此助手会停止本地执行和下载服务。";
    }
    public void DesktopSelectFolder(string path) { AuthorizeRoot(path, true); }
    public string DesktopPair() { return token; }
    /// <summary>
    /// The environment variable, when set, overrides the base directory; otherwise a folder on D:
    /// is used if that drive exists, else LocalApplicationData. PairMemory lives in the same
    /// directory.
    /// </summary>
    static string FolderMemory { get { return Path.Combine(Environment.GetEnvironmentVariable("CERAMIC_ASSISTANT_TEST_STATE") ?? (Directory.Exists(@"D:\") ? @"D:\CodexData\cache\ceramic-local-assistant" : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CeramicAssistant")), "last-folder.txt"); } }
    /// <summary>
    /// Returns an empty string when the file is missing or unreadable, or when the remembered
    /// folder no longer exists.
    /// </summary>
    public static string LastFolder() { try { var path = File.ReadAllText(FolderMemory, Encoding.UTF8); return Directory.Exists(path) ? path : ""; } catch { return ""; } }
    public static void RememberFolder(string p) { Directory.CreateDirectory(Path.GetDirectoryName(FolderMemory)); File.WriteAllText(FolderMemory, p, new UTF8Encoding(false)); }
    string PairMemory { get { return Path.Combine(Path.GetDirectoryName(FolderMemory), "pairing-v1.dat"); } }
    /// <summary>
    /// The JSON holds root, origin and token, encrypted with DPAPI in CurrentUser scope so only the
    /// same Windows user can decrypt it. Writing to a .tmp file first means an interrupted write
    /// leaves the previous file whole.
    /// </summary>
    void SavePair() {
        var raw = json.Serialize(new { root = root, origin = origin, token = token });
        var encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes(raw), null, DataProtectionScope.CurrentUser);
        Directory.CreateDirectory(Path.GetDirectoryName(PairMemory));
        var temporary = PairMemory + ".tmp";
        File.WriteAllBytes(temporary, encrypted);
        // File.Replace needs an existing destination, so the first save moves the temporary file
        // into place instead.
        if (File.Exists(PairMemory)) File.Replace(temporary, PairMemory, null); else File.Move(temporary, PairMemory);
    }
    /// <summary>
    /// Any failure (missing file key, failed decryption, a folder that is now missing or a link)
    /// resets root, origin and token and asks for a new folder. A token that is not 48 lowercase
    /// hex characters, the form AuthorizeRoot generates, is ignored without a message.
    /// </summary>
    void RestorePair() {
        try {
            if (!File.Exists(PairMemory)) return;
            var decrypted = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(PairMemory), null, DataProtectionScope.CurrentUser));
            var saved = json.Deserialize<Dictionary<string, string>>(decrypted);
            if (!Regex.IsMatch(saved["token"], "^[a-f0-9]{48}$")) return;
            // origin and token are set before AuthorizeRoot so that, with the origin unchanged and
            // a token present, AuthorizeRoot keeps the saved token instead of issuing a new one.
            site.Text = saved["origin"]; origin = saved["origin"]; token = saved["token"];
            AuthorizeRoot(saved["root"], true);
        } catch { root = origin = token = ""; code.Text = ""; status.Text = "上次授权目录不可用，请选择目录重新连接。"; }
    }
    /// <summary>
    /// Mask 1 is HANDLE_FLAG_INHERIT and flags 0 clears it, so processes started later do not
    /// inherit the socket and hold the port open.
    /// </summary>
    internal static void PreventSocketInheritance(Socket socket) {
        if (!SetHandleInformation(socket.Handle, 1, 0)) throw new Win32Exception(Marshal.GetLastWin32Error());
    }
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool SetHandleInformation(IntPtr handle, uint mask, uint flags);
    TextBox site = new TextBox(), code = new TextBox();
    Label status = new Label();
    TcpListener listener;
    string launchNonce = "", launchOrigin = "";
    DateTime launchExpiry;
    public LocalAssistant() {
        Text = "陶瓷AI · 自动执行本地助手 3.0"; Width = 650; Height = 420; StartPosition = FormStartPosition.CenterScreen; Font = new Font("Microsoft YaHei UI", 10);
        // The engine receives closures that read root and origin at call time, plus a resolver
        // that turns a scanned file id into a path re-checked by SafePath; an unknown id throws.
        engine = new AutomationEngine(() => root, () => origin, id => { string p; if (!files.TryGetValue(id, out p)) throw new Exception("文件不在授权列表，请重新读取"); return SafePath(root, p); }, null);
        var siteLabel = new Label { Text = "网站地址（只授权此网站连接）", Left = 20, Top = 20, Width = 570 }; site.SetBounds(20, 48, 590, 30); site.Text = "https://portal.example";
        var chooseButton = new Button { Text = "选择任务总文件夹并生成配对码", Left = 20, Top = 90, Width = 310, Height = 38 }; chooseButton.Click += (_, e) => Choose();
        code.SetBounds(20, 143, 480, 30); code.ReadOnly = true; var copyButton = new Button { Text = "复制配对码", Left = 510, Top = 140, Width = 100, Height = 35 }; copyButton.Click += (_, e) => { if (code.Text.Length > 0) Clipboard.SetText(code.Text); };
        folderPath.SetBounds(20, 188, 480, 30); folderPath.Text = LastFolder(); var pathButton = new Button { Text = "使用路径", Left = 510, Top = 186, Width = 100, Height = 35 };
        pathButton.Click += (_, e) => { try { AuthorizeRoot(folderPath.Text.Trim(), false); } catch (Exception ex) { MessageBox.Show(ex.Message); } };
        Controls.Add(folderPath); Controls.Add(pathButton);
        status.SetBounds(20, 235, 590, 110); status.Text = "选择目录后，在网站“自动执行”中连接。关闭本窗口即停止授权。";
        Controls.AddRange(new Control[]{siteLabel, site, chooseButton, code, copyButton, status});
        // Only the site URL box selects authorization. Changing it later cannot
        // rewrite any displayed pairing state by itself.
        site.TextChanged += delegate {
            // The origin in effect changes only through AuthorizeRoot; editing the box only shows
            // a warning while the text, without a trailing slash, differs from the active origin.
            if (origin != "" && site.Text.Trim().TrimEnd('/') != origin)
                status.Text = "网站地址尚未应用。请点击“使用路径”重新授权，再复制新的配对码。当前生效地址：" + origin;
        };
        // Stopping the listener makes AcceptTcpClient throw, which ends the Serve thread.
        FormClosed += delegate { if (listener != null) listener.Stop(); };
        // The listener binds to loopback only. If the port is taken, Start throws and the
        // constructor rethrows, so a second instance cannot open a window. RestorePair runs before
        // the Serve thread starts, so the first request already sees the restored pairing.
        try { listener = new TcpListener(IPAddress.Loopback, Port); PreventSocketInheritance(listener.Server); listener.Start(); RestorePair(); new Thread(Serve) { IsBackground = true }.Start(); }
        catch { if (listener != null) listener.Stop(); throw; }
    }
    /// <summary>
    /// True for symbolic links, junctions and other reparse points.
    /// </summary>
    static bool Reparse(string p) { return (File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0; }
    /// <summary>
    /// Both paths are normalized, and the candidate must lie strictly inside the root: the appended
    /// separator stops root "C:\t" from matching "C:\t2\x". Each level from the candidate up to and
    /// including the root is then checked for reparse points; for "C:\t\a\b.png" that is b.png,
    /// C:\t\a and C:\t. GetAttributes throws on a path that does not exist.
    /// </summary>
    public static string SafePath(string rootPath, string candidate) { var r = Path.GetFullPath(rootPath).TrimEnd(Path.DirectorySeparatorChar); var p = Path.GetFullPath(candidate); if (!p.StartsWith(r + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new Exception("目录不在授权范围内"); for (var d = p; d.Length >= r.Length; d = Path.GetDirectoryName(d)) { if (Reparse(d)) throw new Exception("不处理符号链接或目录联接"); if (d.Equals(r, StringComparison.OrdinalIgnoreCase)) break; } return p; }
    /// <summary>
    /// Renames in place by prefixing the marker: "C:\t\a" becomes "C:\t\" + Prefix + "a". It
    /// refuses rather than overwrite an existing file or folder with that name.
    /// </summary>
    public static string DiscardFolder(string rootPath, string path) { path = SafePath(rootPath, path); if (!Directory.Exists(path)) throw new Exception("文件夹不存在"); var name = Path.GetFileName(path); if (name.StartsWith(Prefix, StringComparison.Ordinal)) return path; var target = Path.Combine(Path.GetDirectoryName(path), Prefix + name); if (Directory.Exists(target) || File.Exists(target)) throw new Exception("同名废弃文件夹已存在，未覆盖任何文件"); Directory.Move(path, target); return target; }
    void Choose() { Choose(false); }
    /// <summary>
    /// The window is raised and made topmost so the native picker appears above the browser; it
    /// starts at the typed folder, or else the remembered one. For web requests no message box is
    /// shown, because the page reads the outcome from /v2/pick-status. The finally block always
    /// hides the window and clears picking.
    /// </summary>
    void Choose(bool fromWeb) { Uri u; string p;
        try { if (!Uri.TryCreate(site.Text.Trim(), UriKind.Absolute, out u) || (u.Scheme != "http" && u.Scheme != "https") || u.UserInfo != "") throw new Exception("请输入有效网站地址"); Activate(); BringToFront(); TopMost = true; p = ExplorerFolderPicker.Select(this, Directory.Exists(folderPath.Text) ? folderPath.Text : LastFolder()); if (string.IsNullOrEmpty(p)) { lock (gate) pickState = "cancelled"; return; } AuthorizeRoot(p, fromWeb); lock (gate) pickState = "selected"; }
        catch (Exception e) { lock (gate) { pickError = e.Message; pickState = "failed"; } if (!fromWeb) MessageBox.Show(this, e.Message); }
        finally { TopMost = false; Hide(); lock (gate) picking = false; } }
    /// <summary>
    /// After the trailing separator is trimmed, a drive root like "C:\" becomes "C:", and the
    /// length check rejects it.
    /// </summary>
    void AuthorizeRoot(string chosen, bool preservePair = false) { Uri u; if (!Uri.TryCreate(site.Text.Trim(), UriKind.Absolute, out u) || (u.Scheme != "https" && u.Scheme != "http") || u.UserInfo != "") throw new Exception("网站地址无效"); chosen = Path.GetFullPath(chosen).TrimEnd(Path.DirectorySeparatorChar); if (!Directory.Exists(chosen) || chosen.Length < 4 || Reparse(chosen)) throw new Exception("请选择普通任务目录，不能授权整个磁盘或链接目录");
        lock (gate) { preservePair = origin == u.GetLeftPart(UriPartial.Authority) && token != ""; root = chosen; origin = u.GetLeftPart(UriPartial.Authority); files.Clear(); dirs.Clear(); if (!preservePair) { byte[] b = new byte[24]; using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b); token = BitConverter.ToString(b).Replace("-", "").ToLowerInvariant(); } code.Text = token; folderPath.Text = root; }
        // Both files are written after the lock is released, from the values just set.
        RememberFolder(chosen); SavePair();
        status.Text = "已授权：" + chosen + "\n生效网站：" + origin + "\n网页关闭后助手继续执行；关闭助手暂停执行。不会删除本地原图。"; }
    /// <summary>
    /// Assumes p lies under root and that root has no trailing separator, which AuthorizeRoot
    /// ensures; the +1 skips the separator. Example: root "C:\t" and "C:\t\a\b.png" give "a/b.png".
    /// </summary>
    string Relative(string p) { return p.Substring(root.Length + 1).Replace('\\', '/'); }
    /// <summary>
    /// Extension match is case-insensitive, so ".PNG" counts as ".png".
    /// </summary>
    static bool Supported(string p) { string x = Path.GetExtension(p).ToLowerInvariant(); return x == ".jpg" || x == ".jpeg" || x == ".png" || x == ".webp" || x == ".gif" || x == ".txt" || x == ".json"; }
    /// <summary>
    /// Walks the tree depth-first with an explicit stack, rebuilding files and dirs; the root
    /// itself gets no folder id. Subfolders carrying either of two fixed marker names are skipped,
    /// and linked subfolders are skipped with a warning. The folder limit throws once dirs holds
    /// 10001 entries.
    /// </summary>
    object Scan() { files.Clear(); dirs.Clear(); var list = new List<object>(); var warnings = new List<string>(); var stack = new Stack<string>(); stack.Push(root); int count = 0; while (stack.Count > 0) { var d = stack.Pop(); if (dirs.Count > 10000) throw new Exception("子目录超过10000个，请缩小任务目录"); if (d != root) dirs[Guid.NewGuid().ToString("N")] = d; foreach (var sub in Directory.GetDirectories(d)) { if (Path.GetFileName(sub).StartsWith("【已完成】") || Path.GetFileName(sub) == "【自动执行资料】") continue; if (Reparse(sub)) warnings.Add("跳过链接目录：" + Relative(sub)); else stack.Push(sub); }
        // The 10000-file limit counts every non-generated file, including unsupported ones. File
        // ids hash the relative path, so an unmoved file keeps its id across scans, while folder
        // ids are new GUIDs on every scan.
        foreach (var file in Directory.GetFiles(d)) { if (AutomationEngine.IsGeneratedOutput(file)) continue; if (++count > 10000) throw new Exception("文件超过10000个，请缩小任务目录"); if (!Supported(file) || Reparse(file)) continue; var info = new FileInfo(file); if (info.Length > 25 * 1024 * 1024) { warnings.Add("超过25MB，未读取：" + Relative(file)); continue; } string id; using (var sha = SHA256.Create()) id = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(Relative(file)))).Replace("-", "").ToLowerInvariant(); files[id] = file; list.Add(new { id = id, relativePath = Relative(file), size = info.Length }); } } var folderList = new List<object>(); foreach (var pair in dirs) folderList.Add(new { id = pair.Key, relativePath = Relative(pair.Value) }); return new { folderName = Path.GetFileName(root), folderPath = root, files = list, folders = folderList, warnings = warnings, contractVersion = 2 }; }
    /// <summary>
    /// Connections are handled one after another on this thread. A client's failure is swallowed so
    /// the loop continues, and the 5-second receive timeout limits how long a silent client can
    /// block the others.
    /// </summary>
    void Serve() { while (true) { TcpClient client; try { client = listener.AcceptTcpClient(); } catch { return; } using (client) { try { PreventSocketInheritance(client.Client); client.ReceiveTimeout = 5000; client.SendTimeout = 15000; HandleRequest(client.GetStream()); } catch { } } } }
    /// <summary>
    /// Reads one byte at a time up to LF, dropping CR, so no body bytes are consumed past the
    /// headers. End of stream returns what was read, and more than 8192 bytes throws.
    /// </summary>
    static string Line(Stream stream) { var bytes = new List<byte>(); int next; while ((next = stream.ReadByte()) >= 0) { if (next == 10) break; if (next != 13) bytes.Add((byte)next); if (bytes.Count > 8192) throw new Exception("Header too long"); } return Encoding.ASCII.GetString(bytes.ToArray()); }
    void Reply(Stream s, int code, object value, string cors) { Write(s, code, Encoding.UTF8.GetBytes(json.Serialize(value)), "application/json; charset=utf-8", cors); }
    /// <summary>
    /// CORS headers, including the private-network permission, are sent only when cors is
    /// non-empty; every response closes the connection.
    /// </summary>
    void Write(Stream s, int code, byte[] bytes, string type, string cors) { string header = "HTTP/1.1 " + code + " Response\r\nContent-Length: " + bytes.Length + "\r\nContent-Type: " + type + "\r\nConnection: close\r\nCache-Control: no-store\r\nX-Content-Type-Options: nosniff\r\n"; if (cors != "") header += "Access-Control-Allow-Origin: " + cors + "\r\nVary: Origin\r\nAccess-Control-Allow-Methods: GET, POST, OPTIONS\r\nAccess-Control-Allow-Headers: Content-Type, X-Ceramic-Token\r\nAccess-Control-Allow-Private-Network: true\r\n"; byte[] head = Encoding.ASCII.GetBytes(header + "\r\n"); s.Write(head, 0, head.Length); s.Write(bytes, 0, bytes.Length); }
    /// <summary>
    /// The request line must split into exactly three parts. A header without a colon, or a 50th
    /// header line, drops the connection without a reply; a repeated header keeps its last value.
    /// </summary>
    void HandleRequest(Stream s) { var first = Line(s).Split(' '); if (first.Length != 3) return; var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); for (int i = 0; i < 50; i++) { var h = Line(s); if (h == "") break; var at = h.IndexOf(':'); if (at <= 0) return; headers[h.Substring(0, at)] = h.Substring(at + 1).Trim(); if (i == 49) return; }
        // Chunked bodies are refused. A missing Content-Length means an empty body, values outside
        // 0 to 32000000 are refused, and a body cut short drops the request.
        int length = 0; if (headers.ContainsKey("Transfer-Encoding")) return; string rawLength; if (headers.TryGetValue("Content-Length", out rawLength) && (!int.TryParse(rawLength, out length) || length < 0 || length > 32000000)) return; var body = new byte[length]; int offset = 0; while (offset < length) { int read = s.Read(body, offset, length - offset); if (read == 0) return; offset += read; }
        lock (gate) {
        // The internal hand-off from ForwardLaunch: Host must match and the X-Ceramic-Launch
        // header must be present; the reply carries no CORS header.
        string host; if (first[0] == "POST" && first[1] == "/launch" && headers.TryGetValue("Host", out host) && host == "127.0.0.1:" + Port && headers.ContainsKey("X-Ceramic-Launch")) {
            try { AcceptLaunch(Encoding.UTF8.GetString(body)); Reply(s, 200, new { ok = true }, ""); } catch (Exception e) { Reply(s, 400, new { message = e.Message }, ""); } return; }
        string pairOrigin; if (first[0] == "GET" && first[1].StartsWith("/launch-pair?nonce=") && headers.TryGetValue("Host", out host) && host == "127.0.0.1:" + Port && headers.TryGetValue("Origin", out pairOrigin)) {
            // The nonce, its origin and its 2-minute expiry come from AcceptLaunch, and the page's
            // Origin must equal that launch origin. Any failed check falls through to the 403
            // below.
            if (launchNonce != "" && DateTime.UtcNow < launchExpiry && pairOrigin == launchOrigin && first[1] == "/launch-pair?nonce=" + launchNonce) {
                // 202 with manual tells the page that no folder is authorized yet, so it must wait
                // for the user to pick one.
                if (root == "" || token == "") { Reply(s, 202, new { manual = true }, launchOrigin); return; }
                if (origin != launchOrigin) { Reply(s, 403, new { message = "网站授权地址不一致" }, ""); return; }
                // Clearing the nonce makes the token retrievable only once per launch link.
                Reply(s, 200, new { token = token }, launchOrigin); launchNonce = ""; return; }
            Reply(s, 403, new { message = "启动连接已失效，请重新点击打开助手" }, ""); return; }
        string probeOrigin;
        // Any http or https origin may probe; it learns only whether it is the authorized origin.
        // Methods other than GET and OPTIONS fall through to the general checks below.
        if (first[1] == "/health" && headers.TryGetValue("Host", out host) && host == "127.0.0.1:" + Port && headers.TryGetValue("Origin", out probeOrigin)) {
            // A probe identifies the assistant before the webpage stores a
            // pairing code. No user data is returned and unknown origins remain rejected.
            Uri probeUri;
            if (!Uri.TryCreate(probeOrigin, UriKind.Absolute, out probeUri) || (probeUri.Scheme != "http" && probeUri.Scheme != "https") || probeUri.UserInfo != "") { Reply(s, 403, new { message = "网站地址无效" }, ""); return; }
            if (first[0] == "OPTIONS") { Reply(s, 200, new { ok = true }, probeOrigin); return; }
            if (first[0] == "GET") { Reply(s, 200, new { contractVersion = 3, authorized = origin != "" && probeOrigin == origin, message = origin == "" ? "请先在助手中选择任务文件夹并生成配对码" : (probeOrigin != origin ? "助手授权的网站地址与当前网页不一致，请在助手中填写当前网页地址后重新配对" : "") }, probeOrigin); return; } }
        // Every remaining route requires the exact Host and an Origin equal to the authorized
        // origin.
        string browserOrigin; if (!headers.TryGetValue("Host", out host) || host != "127.0.0.1:" + Port || !headers.TryGetValue("Origin", out browserOrigin) || origin == "" || browserOrigin != origin) { Reply(s, 403, new { message = "网站未授权" }, ""); return; }
        if (first[0] == "OPTIONS") { Reply(s, 200, new { ok = true }, origin); return; }
        // Checked after the preflight reply, since a CORS preflight carries no custom header
        // values.
        string sent; if (!headers.TryGetValue("X-Ceramic-Token", out sent) || sent != token || token == "") { Reply(s, 403, new { message = "配对码无效或已更新" }, origin); return; }
        // /v2/pick opens the dialog on the UI thread and returns at once; the page then polls
        // /v2/pick-status. /v2/ paths go to engine.Route first, and a null result falls through to
        // the routes below. /file takes the id after its 9-character prefix and re-checks
        // SafePath. /discard renames the folder and rewrites cached paths beneath it: for folder
        // "C:\t\a", "C:\t\a\x.png" becomes target + "\x.png", so existing ids still resolve. Any
        // exception becomes a 400 with its message.
        try { if (first[0] == "POST" && first[1] == "/v2/pick") { if (!picking) { picking = true; pickState = "waiting"; pickError = ""; BeginInvoke((Action)(() => Choose(true))); } Reply(s, 200, new { accepted = true, nativeDialog = true }, origin); }
        else if (first[0] == "GET" && first[1] == "/v2/pick-status") Reply(s, 200, new { state = pickState, message = pickError, folderPath = pickState == "selected" ? root : "" }, origin);
        else { var response = first[1].StartsWith("/v2/") ? engine.Route(first[0], first[1], Encoding.UTF8.GetString(body)) : null; if (response != null) Reply(s, 200, response, origin); else if (first[0] == "POST" && first[1] == "/scan") Reply(s, 200, Scan(), origin); else if (first[0] == "GET" && first[1].StartsWith("/file?id=")) { string p; if (!files.TryGetValue(first[1].Substring(9), out p)) throw new Exception("文件不在本次任务中"); SafePath(root, p); if (new FileInfo(p).Length > 25 * 1024 * 1024) throw new Exception("文件超过25MB"); Write(s, 200, File.ReadAllBytes(p), "application/octet-stream", origin); }
        else if (first[0] == "POST" && first[1] == "/discard") { if (body.Length == 0) throw new Exception("无效请求"); var q = json.Deserialize<Dictionary<string, string>>(Encoding.UTF8.GetString(body)); string folder; if (!q.ContainsKey("id") || !dirs.TryGetValue(q["id"], out folder)) throw new Exception("文件夹不在本次授权中，请重新读取"); var target = DiscardFolder(root, folder); var prefix = folder + Path.DirectorySeparatorChar; foreach (var id in new List<string>(files.Keys)) if (files[id].StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) files[id] = target + files[id].Substring(folder.Length); foreach (var id in new List<string>(dirs.Keys)) if (dirs[id] == folder || dirs[id].StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) dirs[id] = target + dirs[id].Substring(folder.Length); Reply(s, 200, new { relativePath = Relative(target), accepted = true }, origin); }
        else Reply(s, 404, new { message = "接口不存在" }, origin); } } catch (Exception e) { Reply(s, 400, new { message = e.Message }, origin); } } }
    [STAThread]
    public static void Main(string[] args) {
        // The URL scheme is registered on every start, so its command line always points at the
        // current executable; "--register-only" stops after that.
        Application.EnableVisualStyles(); RegisterLaunchProtocol();
        if (args.Length == 1 && args[0] == "--register-only") return;
        // Exactly one argument is treated as a launch link.
        var launch = args.Length == 1 ? args[0] : "";
        string siteOrigin, nonce;
        if (launch != "") {
            // An invalid link exits without opening a window. A valid one is first handed to a
            // running instance, and a new window starts only if none answers.
            if (!ParseLaunch(launch, out siteOrigin, out nonce)) return;
            if (ForwardLaunch(launch)) return;
        }
        var form = new LocalAssistant();
        // AcceptLaunch runs after Shown because it calls BeginInvoke, which needs the window
        // handle to exist.
        if (launch != "") form.Shown += delegate { try { form.AcceptLaunch(launch); } catch (Exception ex) { MessageBox.Show(ex.Message); } };
        Application.Run(form);
    }
    static bool ParseLaunch(string value, out string siteOrigin, out string nonce) {
        siteOrigin = ""; nonce = "";
        Uri uri;
        if (!Uri.TryCreate(value, UriKind.Absolute, out uri) || uri.Scheme != "ceramic-assistant" || uri.Host != "connect" || value.Length > 1500) return false;
        var query = uri.Query.TrimStart('?');
        foreach (var part in query.Split('&')) {
            var pair = part.Split(new[] {'='}, 2);
            if (pair.Length != 2) continue;
            string decoded;
            try { decoded = Uri.UnescapeDataString(pair[1]); } catch { return false; }
            if (pair[0] == "origin") siteOrigin = decoded; if (pair[0] == "nonce") nonce = decoded;
        }
        // Never accept a session nonce from an unauthenticated page or local proxy.
        Uri sOrigin; if (!Uri.TryCreate(siteOrigin, UriKind.Absolute, out sOrigin) || sOrigin.Scheme != "https" || !sOrigin.IsDefaultPort || (sOrigin.Host != "portal.example" && sOrigin.Host != "www.portal.example") || sOrigin.UserInfo != "" || sOrigin.GetLeftPart(UriPartial.Authority) != siteOrigin) return false;
        // The nonce must be exactly 64 lowercase hex characters.
        return Regex.IsMatch(nonce, "^[a-f0-9]{64}$");
    }
    public static void RegisterLaunchProtocol() {
        // Written under HKEY_CURRENT_USER\Software\Classes, so registration needs no administrator
        // rights and affects only this user.
        using (var classes = Registry.CurrentUser.CreateSubKey(@"Software\Classes\ceramic-assistant")) {
            classes.SetValue("", "URL:Ceramic Local Assistant");
            classes.SetValue("URL Protocol", "");
            // "%1" passes the whole link as the single argument that Main expects.
            using (var command = classes.CreateSubKey(@"shell\open\command")) command.SetValue("", "\"" + Application.ExecutablePath + "\" \"%1\"");
        }
    }
    /// <summary>
    /// Also reached from the listener thread through /launch, so all window changes go through
    /// BeginInvoke.
    /// </summary>
    void AcceptLaunch(string value) {
        string requested, nonce;
        if (!ParseLaunch(value, out requested, out nonce)) throw new Exception("启动参数无效");
        // A link for a different origin is refused while another origin is authorized; the user
        // must re-authorize first.
        if (origin != "" && origin != requested) throw new Exception("网站地址与助手授权不一致，请先在助手中修改授权地址");
        // A new link replaces any pending nonce, and /launch-pair accepts it for two minutes.
        launchOrigin = requested; launchNonce = nonce; launchExpiry = DateTime.UtcNow.AddMinutes(2);
        // The site box is pre-filled only when no origin is authorized, so the next folder choice
        // authorizes the origin from the link.
        BeginInvoke((Action)delegate { if (origin == "") site.Text = requested; Show(); WindowState = FormWindowState.Normal; Activate(); status.Text = root == "" ? "请先选择任务文件夹；网页随后会自动连接。" : "网页正在自动连接此助手…"; });
    }
    static bool ForwardLaunch(string value) {
        string requested, nonce;
        if (!ParseLaunch(value, out requested, out nonce)) return false;
        try {
            using (var client = new WebClient()) {
                // No proxy, so the request goes straight to the loopback listener.
                client.Proxy = null;
                client.Headers["Origin"] = requested; client.Headers["X-Ceramic-Launch"] = "1";
                // The raw link is the body; the receiving instance parses it again in
                // AcceptLaunch.
                client.UploadString("http://127.0.0.1:" + Port + "/launch", "POST", value);
                return true;
            }
        } catch (WebException e) {
            // A running instance that refuses the link answers with its reason, which is shown
            // here; only when none answers does a new window start.
            if (e.Response == null) return false;
            using (var reader = new StreamReader(e.Response.GetResponseStream())) MessageBox.Show(new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(reader.ReadToEnd())["message"]);
            return true;
        } catch { return false; }
    }
}
