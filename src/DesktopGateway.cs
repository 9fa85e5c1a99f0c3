/*
 * Runs a loopback HTTP gateway for a browser in app mode, installs and updates the desktop
 * executable, and hosts the tray process. Handle checks Host, a per-run secret cookie and Origin.
 * It then either answers /desktop/ routes locally (bridge script, icon, download settings and file
 * writes through the LocalAssistant form) or passes the request to Proxy, which forwards it to the
 * remote service and rewrites HTML and JavaScript. Main installs the running executable into a
 * fixed home folder and relaunches from there, keeps to a single instance through a named mutex,
 * and wires the tray menu, wake event and form events. A timer, a named event and the tray menu
 * all lead to CheckUpdate, which downloads, verifies and launches a newer build that waits for
 * this process to exit. Threads share shuttingDown, updateState and the checkingUpdate flag.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

public class DesktopGateway
{
    /// <summary>
    /// Root for per-user state: update downloads, the browser profile, per-account settings files
    /// and assistant state. It is chosen once at type initialization: a fixed folder on the D:
    /// drive when that drive exists, otherwise a folder under LocalApplicationData.
    /// </summary>
    public readonly static string Data = Directory.Exists(@"D:\") ? @"D:\CodexData\projects\CeramicDesktopData"
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CeramicDesktop");
    /// <summary>
    /// Used as the file name of the installed copy and of staged updates. InstalledDesktopVersion
    /// also requires the assembly name to equal this name without its extension.
    /// </summary>
    private const string DesktopExecutable = "陶瓷AI桌面版.exe";
    private const string DesktopIconName = "app-icon-kiln";
    private const string DesktopPageIcon = "/desktop/app-icon-kiln.png";
    /// <summary>
    /// Session-wide event name. StartUpdates creates or opens it in the running instance, and
    /// SignalDesktopUpdate opens it from another process to ask that instance to check for updates.
    /// </summary>
    private const string DesktopUpdateEvent = "Local\\CeramicDesktopCheckUpdateV1";
    /// <summary>
    /// Serializes InstallDesktop across processes in the same session, so two launches never copy
    /// over the target at once.
    /// </summary>
    private const string DesktopInstallMutex = "Local\\CeramicDesktopInstallV2";
    /// <summary>
    /// Called only after a shortcut has been rewritten, passing the saved shortcut path to the
    /// shell.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern void SHChangeNotify(int eventId, uint flags, string path, IntPtr unused);
    private System.Threading.Timer updater;
    private EventWaitHandle updateRequested;
    private RegisteredWaitHandle updateWait;
    /// <summary>
    /// Set to 1 by Interlocked.Exchange while a check runs. A timer tick, the named event or the
    /// tray menu arriving during a check then returns at once instead of starting a second one.
    /// </summary>
    private int checkingUpdate;
    /// <summary>
    /// Buffers the whole response, copying in chunks of up to 64 KiB, and throws as soon as the
    /// buffered total passes limit. For example, a 65537-byte body with limit 65536 fails. The path
    /// goes through CreateRequest, so even the download url from the metadata must be a path on the
    /// service origin that starts with a single "/".
    /// </summary>
    private byte[] ReadUpdate(string path, long limit) {
        using (WebResponse response = CreateRequest(path).GetResponse())
        using (Stream stream = response.GetResponseStream())
        using (MemoryStream result = new MemoryStream()) {
            byte[] chunk = new byte[65536]; int count;
            while ((count = stream.Read(chunk, 0, chunk.Length)) > 0) {
                result.Write(chunk, 0, count);
                if (result.Length > limit) throw new Exception("Update exceeds limit");
            }
            return result.ToArray();
        }
    }
    /// <summary>
    /// The registered wait has no timeout and is not one-shot, so CheckUpdate runs each time
    /// another process sets the event. The timer first fires after 10 s and then every 15 minutes.
    /// Main calls this from form.Shown, after Start.
    /// </summary>
    public void StartUpdates() {
        updateRequested = new EventWaitHandle(false, EventResetMode.AutoReset, DesktopUpdateEvent);
        updateWait = ThreadPool.RegisterWaitForSingleObject(updateRequested, delegate(object ignored, bool timedOut) { CheckUpdate(); }, null, Timeout.Infinite, false);
        updater = new System.Threading.Timer(delegate(object ignored) { CheckUpdate(); }, null, 10000, 900000);
    }
    /// <summary>
    /// Each piece is disposed only if StartUpdates created it, so this also runs without error when
    /// updates were never started.
    /// </summary>
    private void StopUpdates() {
        if (updater != null) updater.Dispose();
        if (updateWait != null) updateWait.Unregister(null);
        if (updateRequested != null) updateRequested.Dispose();
    }
    public void CheckUpdate() {
        // The finally at the end clears the flag on every path past this check, including the
        // early returns.
        if (shuttingDown || Interlocked.Exchange(ref checkingUpdate, 1) != 0) return;
        try {
            updateState = "正在检查更新";
            // Metadata is capped at 64 KiB. A missing key throws KeyNotFoundException, which the
            // outer catch turns into a retry message in updateState.
            Dictionary<string, object> metadata = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(ReadUpdate("/desktop-update.json", 65536)));
            string version = Convert.ToString(metadata["version"]);
            string url = Convert.ToString(metadata["url"]);
            string sha256 = Convert.ToString(metadata["sha256"]);
            long bytes = Convert.ToInt64(metadata["bytes"]);
            // When Valid rejects the metadata against the running assembly version, the form is
            // told to cancel any update it was preparing.
            if (!AutomationUpdateValidation.Valid(version, url, sha256, bytes, Assembly.GetExecutingAssembly().GetName().Version.ToString())) {
                updateState = "当前已是最新版本";
                form.DesktopCancelUpdate();
                return;
            }
            string folder = Path.Combine(Data, "updates", version); Directory.CreateDirectory(folder);
            string file = Path.Combine(folder, DesktopExecutable);
            // A file already present with a matching hash is reused. A later check after
            // DesktopPrepareUpdate refused therefore skips the download.
            if (!File.Exists(file) || !AutomationUpdateValidation.HashMatches(File.ReadAllBytes(file), sha256)) {
                updateState = "正在下载 " + version;
                byte[] update = ReadUpdate(url, bytes);
                // Length and hash are both checked in memory before anything reaches the disk.
                if (update.LongLength != bytes || !AutomationUpdateValidation.HashMatches(update, sha256)) throw new Exception("更新包校验失败");
                // The bytes go to a .part file first and are then moved, so the final name never
                // holds a partially written file.
                File.WriteAllBytes(file + ".part", update); if (File.Exists(file)) File.Delete(file); File.Move(file + ".part", file);
            }
            // When the form is not ready, the timer is rescheduled to fire in 10 s and then every
            // 15 minutes. updater is null if this runs before StartUpdates, for example from the
            // tray menu.
            if (!form.DesktopPrepareUpdate()) {
                updateState = "新版已下载，等待当前商品结束";
                if (updater != null) updater.Change(10000, 900000);
                return;
            }
            // Runs on the UI thread. checkingUpdate is already cleared by the time this delegate
            // executes. The new process gets this process id after --wait-for-update, so its Main
            // waits until this one has exited. form.Close raises FormClosing, which calls
            // StopGateway and frees the port.
            form.BeginInvoke((Action)(delegate() {
                // Checked again because closing may begin between BeginInvoke queuing this
                // delegate and the delegate running.
                if (shuttingDown) return;
                try {
                    Process.Start(new ProcessStartInfo(file, "--wait-for-update " + Process.GetCurrentProcess().Id) { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden });
                    updateState = "正在安装更新";
                    form.Close();
                } catch (Exception ex) { updateState = "更新未完成，稍后重试：" + ex.Message; form.DesktopCancelUpdate(); }
            }));
        } catch (Exception ex) { updateState = "更新未完成，稍后重试：" + ex.Message; form.DesktopCancelUpdate(); } finally { Interlocked.Exchange(ref checkingUpdate, 0); }
    }
    /// <summary>
    /// Install folder for the executable, kept separate from Data, which holds state.
    /// </summary>
    private static string DesktopHome() {
        return Directory.Exists(@"D:\") ? @"D:\CodexData\projects\CeramicDesktop"
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CeramicDesktopApp");
    }
    /// <summary>
    /// Returns a version only for an existing managed assembly whose name matches
    /// DesktopExecutable. GetAssemblyName throws BadImageFormatException for other files. Callers
    /// treat null as "no valid copy here".
    /// </summary>
    private static Version InstalledDesktopVersion(string file) {
        if (!File.Exists(file)) return null;
        try {
            AssemblyName name = AssemblyName.GetAssemblyName(file);
            return name.Name == Path.GetFileNameWithoutExtension(DesktopExecutable) ? name.Version : null;
        } catch (BadImageFormatException) { return null; }
    }
    /// <summary>
    /// Returns true only if some process has the update event open (see StartUpdates) and Set
    /// succeeds. It returns false when no instance has created the event.
    /// </summary>
    private static bool SignalDesktopUpdate() {
        try {
            using (EventWaitHandle running = EventWaitHandle.OpenExisting(DesktopUpdateEvent)) return running.Set();
        } catch (WaitHandleCannotBeOpenedException) { return false; }
    }
    internal static string InstallDesktopBinary(string source, string home, Func<bool> signalRunningUpdater) {
        return InstallDesktop(source, home, signalRunningUpdater, null);
    }
    /// <summary>
    /// Returns the target path, or null when an older installed copy is running and has been asked
    /// to update itself. The source must be a valid copy before the mutex is even requested.
    /// </summary>
    internal static string InstallDesktop(string source, string home, Func<bool> signalRunningUpdater, string shortcutPath) {
        source = Path.GetFullPath(source); home = Path.GetFullPath(home);
        Directory.CreateDirectory(home);
        string target = Path.Combine(home, DesktopExecutable);
        Version sourceVersion = InstalledDesktopVersion(source);
        if (sourceVersion == null) throw new InvalidDataException("安装文件不是有效的陶瓷AI桌面版。");
        using (Mutex mutex = new Mutex(false, DesktopInstallMutex)) {
            bool locked;
            // An AbandonedMutexException means the previous owner exited while holding the mutex.
            // This thread still owns it, so the install proceeds.
            try { locked = mutex.WaitOne(TimeSpan.FromSeconds(15)); } catch (AbandonedMutexException) { locked = true; }
            if (!locked) throw new IOException("另一个安装程序正在运行，请稍后再试。");
            try {
                Version installed = InstalledDesktopVersion(target);
                // A newer installed copy is returned untouched, and its shortcut is not refreshed.
                // Equal versions skip the copy but still reach the shortcut step.
                if (installed != null && installed > sourceVersion) return target;
                if (installed == null || installed < sourceVersion) {
                    // Example: installed 1.2, source 1.3. If a running 1.2 instance answers the
                    // event, this returns null and Main exits, leaving that instance to fetch the
                    // update itself. With no installed copy, nothing is signalled.
                    if (installed != null && signalRunningUpdater()) return null;
                    // The staging file sits in the target folder under a random name, so Replace
                    // and Move stay on one volume. The finally removes it if the copy or the
                    // replace failed.
                    string staging = Path.Combine(home, ".desktop-update-" + Guid.NewGuid().ToString("N") + ".tmp");
                    try {
                        File.Copy(source, staging);
                        if (File.Exists(target)) File.Replace(staging, target, null, true);
                        else File.Move(staging, target);
                    } finally { if (File.Exists(staging)) File.Delete(staging); }
                }
                if (shortcutPath != null) SaveDesktopShortcut(target, shortcutPath);
                return target;
            } finally { mutex.ReleaseMutex(); }
        }
    }
    /// <summary>
    /// Reads the embedded resource "app-icon." plus the extension. The code uses "ico" for the
    /// window, tray and shortcut icons and "png" for the page icon.
    /// </summary>
    private static byte[] ReadDesktopIconResource(string extension) {
        using (Stream source = Assembly.GetExecutingAssembly().GetManifestResourceStream("app-icon." + extension))
        using (MemoryStream result = new MemoryStream()) { source.CopyTo(result); return result.ToArray(); }
    }
    /// <summary>
    /// Writes the .ico next to the target only when its bytes differ, then rewrites the .lnk only
    /// when a field differs or the icon file was just replaced.
    /// </summary>
    private static void SaveDesktopShortcut(string target, string shortcutPath) {
        string directory = Path.GetDirectoryName(target), icon = Path.Combine(directory, DesktopIconName + ".ico");
        byte[] iconBytes = ReadDesktopIconResource("ico");
        // Comparing lengths first avoids reading a file whose size already shows it differs.
        bool currentIcon = File.Exists(icon) && new FileInfo(icon).Length == iconBytes.Length
            && File.ReadAllBytes(icon).SequenceEqual(iconBytes);
        if (!currentIcon) {
            string staging = Path.Combine(directory, ".desktop-icon-" + Guid.NewGuid().ToString("N") + ".tmp");
            try {
                File.WriteAllBytes(staging, iconBytes);
                if (File.Exists(icon)) File.Replace(staging, icon, null, true); else File.Move(staging, icon);
            } finally { if (File.Exists(staging)) File.Delete(staging); }
        }
        // Late-bound COM call to WScript.Shell. CreateShortcut loads an existing .lnk, or starts a
        // new one that exists only in memory until Save.
        dynamic shell = Microsoft.VisualBasic.Interaction.CreateObject("WScript.Shell");
        dynamic shortcut = shell.CreateShortcut(shortcutPath);
        // In IconLocation, ",0" selects the first icon in the .ico file.
        string expectedIcon = icon + ",0";
        // When currentIcon is false the shortcut is saved even if every field matches, so the
        // shell is notified of the new icon.
        if (!(currentIcon && String.Equals((string)shortcut.TargetPath, target, StringComparison.OrdinalIgnoreCase)
            && String.Equals((string)shortcut.WorkingDirectory, directory, StringComparison.OrdinalIgnoreCase)
            && String.Equals((string)shortcut.IconLocation, expectedIcon, StringComparison.OrdinalIgnoreCase)
            && (string)shortcut.Description == "陶瓷AI · 产品视觉创作工作台")) {
            shortcut.TargetPath = target; shortcut.WorkingDirectory = directory; shortcut.IconLocation = expectedIcon;
            shortcut.Description = "陶瓷AI · 产品视觉创作工作台"; shortcut.Save();
            SHChangeNotify(0x00002000, 0x0005, shortcutPath, IntPtr.Zero);
        }
    }
    /// <summary>
    /// Installs the running executable into DesktopHome with a shortcut on the user's desktop. It
    /// returns what InstallDesktop returns, including null.
    /// </summary>
    public static string InstallDesktopShortcut() {
        string shortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "陶瓷AI.lnk");
        return InstallDesktop(Assembly.GetExecutingAssembly().Location, DesktopHome(), SignalDesktopUpdate, shortcut);
    }
    /// <summary>
    /// Scans only subfolders of the current executable's folder whose names parse as a Version,
    /// skipping reparse points, which are not followed. The file's own version is compared, not the
    /// folder name. Example: with current 1.3, copies at 1.2 and 1.3 are deleted but 1.4 is kept,
    /// and a folder left empty is removed. IO and access errors skip just that folder.
    /// </summary>
    internal static void RetireDesktopCopies(string current) {
        Version currentVersion = InstalledDesktopVersion(current);
        if (currentVersion == null) return;
        string currentDirectory = Path.GetDirectoryName(current);
        foreach (string directory in Directory.EnumerateDirectories(currentDirectory)) {
            try {
                Version folderVersion; if (!Version.TryParse(Path.GetFileName(directory), out folderVersion)
                    || (File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0) continue;
                string exe = Path.Combine(directory, DesktopExecutable);
                if (!File.Exists(exe) || (File.GetAttributes(exe) & FileAttributes.ReparsePoint) != 0) continue;
                Version version = InstalledDesktopVersion(exe);
                if (version == null || version > currentVersion) continue;
                File.Delete(exe);
                if (!Directory.EnumerateFileSystemEntries(directory).Any()) Directory.Delete(directory);
            } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// The Host check in Handle compares against this value's host:port, and the Origin checks
    /// compare against it exactly.
    /// </summary>
    public const string Origin = "http://127.0.0.1:17865";
    /// <summary>
    /// Injected into every proxied HTML head. ceramicDesktopRequest posts JSON to /desktop/ routes
    /// with the localStorage token as a Bearer header, which SettingsPath needs.
    /// ceramicDesktopReady fetches the pair code from /desktop/bridge.
    /// </summary>
    private const string Bridge = "window.ceramicDesktop=true;window.ceramicDesktopRequest=async(path,data={})=>{const r=await fetch('/desktop/'+path,{method:'POST',headers:{'Content-Type':'application/json',Authorization:'Bearer '+localStorage.getItem('ceramic_token')},body:JSON.stringify(data)});const d=await r.json();if(!r.ok)throw Error(d.error||'本地操作失败');return d;};window.ceramicDesktopReady=fetch('/desktop/bridge').then(r=>r.json()).then(d=>window.ceramicDesktopPair=d.pairCode);";
    private readonly LocalAssistant form; private readonly string secret; private TcpListener listener;
    /// <summary>
    /// Read from pool threads, the update callbacks and the wake thread without locks.
    /// </summary>
    private volatile bool shuttingDown;
    /// <summary>
    /// shuttingDown is set first so pending update launches and the wake loop stop. listener.Stop
    /// then makes AcceptTcpClient throw, which ends the accept thread.
    /// </summary>
    private void StopGateway() { shuttingDown = true; StopUpdates(); if (listener != null) listener.Stop(); }
    private string updateState = "尚未检查";
    /// <summary>
    /// MaxJsonLength matches the 72,000,000-byte body cap in Handle.
    /// </summary>
    private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 72000000 };
    /// <summary>
    /// The secret is 32 random bytes written as 64 lowercase hex characters. It is new for each
    /// process, so a cookie from an earlier run is rejected and the browser must come in through
    /// /desktop-start again.
    /// </summary>
    public DesktopGateway(LocalAssistant f) {
        form = f;
        byte[] b = new byte[32];
        using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
        secret = BitConverter.ToString(b).Replace("-", "").ToLowerInvariant();
    }
    /// <summary>
    /// Rejects any path that does not start with a single "/" or that contains a backslash, so the
    /// URL always stays on the service origin (the environment override or the default). Requests
    /// use no proxy and no cache and do not follow redirects. /api/ paths get 15-minute timeouts;
    /// all others get 20 s.
    /// </summary>
    public static HttpWebRequest CreateRequest(string path) {
        if (!path.StartsWith("/") || path.StartsWith("//") || path.Contains("\\")) throw new Exception("Invalid path");
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create((Environment.GetEnvironmentVariable("CERAMIC_SERVICE_ORIGIN") ?? "https://ceramic-service.example") + path);
        request.Headers["X-Ceramic-Desktop-Version"] = Assembly.GetExecutingAssembly().GetName().Version.ToString();
        request.Proxy = null; request.KeepAlive = false;
        request.ServicePoint.Expect100Continue = false;
        request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.BypassCache);
        request.ServicePoint.ConnectionLimit = 32;
        request.Timeout = path.StartsWith("/api/") ? 900000 : 20000; request.ReadWriteTimeout = path.StartsWith("/api/") ? 900000 : 20000; request.AllowAutoRedirect = false;
        request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
        return request;
    }
    /// <summary>
    /// Makes at most three attempts, sleeping 400 ms and then 800 ms between them. A WebException
    /// is retried only when IsTransient says so, an IOException always, and any other exception
    /// propagates at once.
    /// </summary>
    public static T RetryRead<T>(Func<T> read) {
        for (int attempt = 0; ; attempt++) {
            try { return read(); } catch (WebException error) {
                if (attempt >= 2 || !IsTransient(error)) throw;
                Thread.Sleep(400 * (attempt + 1));
            } catch (IOException) {
                if (attempt >= 2) throw;
                Thread.Sleep(400 * (attempt + 1));
            }
        }
    }
    /// <summary>
    /// With an HTTP response, only 502, 503 and 504 count. Without one, connection failures,
    /// dropped connections and timeouts count.
    /// </summary>
    private static bool IsTransient(WebException error) {
        HttpWebResponse response = error.Response as HttpWebResponse;
        if (response != null) {
            int status = (int)response.StatusCode;
            return status == 502 || status == 503 || status == 504;
        }
        return error.Status == WebExceptionStatus.ConnectFailure || error.Status == WebExceptionStatus.ReceiveFailure
            || error.Status == WebExceptionStatus.SendFailure || error.Status == WebExceptionStatus.ConnectionClosed
            || error.Status == WebExceptionStatus.KeepAliveFailure || error.Status == WebExceptionStatus.Timeout;
    }
    /// <summary>
    /// Reads up to LF, drops every CR, and throws beyond 16000 bytes. At end of stream it returns
    /// what it has, possibly "", which the header loop treats as the end of the headers.
    /// </summary>
    private static string Line(Stream s) {
        List<byte> bytes = new List<byte>(); int value;
        while ((value = s.ReadByte()) >= 0) { if (value == 10) break; if (value != 13) bytes.Add((byte)value); if (bytes.Count > 16000) throw new Exception("Header too long"); }
        return Encoding.ASCII.GetString(bytes.ToArray());
    }
    /// <summary>
    /// Connection: close means each connection carries exactly one response. extra must be complete
    /// header lines, each ending in CRLF. The reason phrase is always "Response".
    /// </summary>
    private static void Send(Stream s, int status, string type, byte[] body, string extra = "") {
        byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + " Response\r\nContent-Type: " + type + "\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\nCache-Control: no-store\r\nX-Content-Type-Options: nosniff\r\nX-Frame-Options: DENY\r\n" + extra + "\r\n");
        s.Write(head, 0, head.Length); s.Write(body, 0, body.Length);
    }
    private void Reply(Stream s, int status, object value) { Send(s, status, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(json.Serialize(value)), ""); }
    /// <summary>
    /// SetMinThreads lets the pool start 32 threads without its usual ramp-up delay. The accept
    /// loop ends on any exception, which is how listener.Stop shuts it down, and each connection is
    /// handled on a pool thread.
    /// </summary>
    public void Start() {
        ThreadPool.SetMinThreads(32, 32);
        listener = new TcpListener(IPAddress.Loopback, 17865); LocalAssistant.PreventSocketInheritance(listener.Server); listener.Start();
        new Thread(delegate() {
            while (true) { try {
                TcpClient c = listener.AcceptTcpClient();
                ThreadPool.QueueUserWorkItem(delegate(object _) { Handle(c); });
            } catch { return; } }
        }) { IsBackground = true }.Start();
    }
    private void Handle(TcpClient c) {
        using (c) {
            try { LocalAssistant.PreventSocketInheritance(c.Client); } catch { return; }
            // 30 s to read the headers and body; writes may take up to 15 minutes.
            NetworkStream s = c.GetStream(); s.ReadTimeout = 30000; s.WriteTimeout = 900000;
            try {
                // A request line without exactly three space-separated parts drops the connection
                // with no reply.
                string[] parts = Line(s).Split(' '); if (parts.Length != 3) return;
                Dictionary<string, string> h = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // At most 100 header lines are read. A line with no name before its colon drops
                // the connection, and a repeated header keeps its last value.
                for (int i = 0; i < 100; i++) { string l = Line(s); if (l == "") break; int p = l.IndexOf(':'); if (p < 1) return; h[l.Substring(0, p)] = l.Substring(p + 1).Trim(); }
                // Any other Host value is rejected, including another name that resolves to
                // loopback.
                string host; if (!h.TryGetValue("Host", out host) || host != "127.0.0.1:17865") { Reply(s, 403, new { error = "Invalid host" }); return; }
                // The URL that Open gives the browser. It sets the HttpOnly cookie and redirects
                // to /, and it is checked before the cookie test because the browser has no cookie
                // yet.
                if (parts[0] == "GET" && parts[1] == "/desktop-start?key=" + secret) { Send(s, 302, "text/plain", new byte[0], "Set-Cookie: ceramic_desktop=" + secret + "; HttpOnly; SameSite=Strict; Path=/\r\nLocation: /\r\n"); return; }
                // Any Transfer-Encoding drops the connection, so chunked bodies are refused.
                // Content-Length must parse within 0 to 72,000,000, and an absent one means an
                // empty body.
                int length = 0; string rawLength; if (h.ContainsKey("Transfer-Encoding") || (h.TryGetValue("Content-Length", out rawLength)
                    && (!int.TryParse(rawLength, out length) || length < 0 || length > 72000000))) return; byte[] body = new byte[length];
                // Reads exactly length bytes; an early end of stream drops the connection.
                for (int read = 0; read < length; ) { int x = s.Read(body, read, length - read); if (x == 0) return; read += x; }
                // Every route below needs this cookie, matched as an exact name=value pair among
                // the ';'-separated cookies.
                string cookie; if (!(h.TryGetValue("Cookie", out cookie) && Array.Exists(cookie.Split(';'), v => v.Trim() == "ceramic_desktop=" + secret))) { Reply(s, 403, new { error = "请通过桌面客户端打开" }); return; }
                string origin; if (h.TryGetValue("Origin", out origin) && origin != Origin) { Reply(s, 403, new { error = "Invalid origin" }); return; }
                // A non-GET/HEAD request must carry an Origin header, and the previous line has
                // already required it to equal Origin.
                if (parts[0] != "GET" && parts[0] != "HEAD" && (!h.TryGetValue("Origin", out origin) || origin != Origin)) { Reply(s, 403, new { error = "Missing origin" }); return; }
                if (parts[1] == DesktopPageIcon || parts[1] == "/desktop/app-icon.png") { Send(s, 200, "image/png", ReadDesktopIconResource("png"), ""); return; }
                // Reports the pair code, the assistant port, the running version and the latest
                // updateState.
                if (parts[1] == "/desktop/bridge") { Reply(s, 200, new { pairCode = form.DesktopPair(), pairPort = LocalAssistant.Port, version = Assembly.GetExecutingAssembly().GetName().Version.ToString(), update = updateState }); return; }
                if (parts[1] == "/desktop/bridge.js") { Send(s, 200, "text/javascript; charset=utf-8", Encoding.UTF8.GetBytes(Bridge), ""); return; }
                if (parts[1].StartsWith("/desktop/")) { Native(parts[0], parts[1], h, body, s); return; }
                string method = parts[0], path = parts[1];
                // Only GET and HEAD are retried, so a failing write request is sent upstream just
                // once.
                if (method == "GET" || method == "HEAD") RetryRead(delegate() { Proxy(method, path, h, body, s); return true; }); else Proxy(method, path, h, body, s);
            } catch (Exception ex) { try { Reply(s, 502, new { error = "连接未完成：" + ex.Message }); } catch {} }
        }
    }
    /// <summary>
    /// Forwards only Authorization, Content-Type and Accept, plus the ceramic_work_media cookie.
    /// The ceramic_desktop cookie never leaves this machine. HTTP error statuses come back through
    /// WebException.Response and are relayed with their code; only failures with no response throw.
    /// </summary>
    private void Proxy(string method, string path, Dictionary<string, string> h, byte[] body, Stream s) {
        HttpWebRequest r = CreateRequest(path); r.Method = method; string v;
        if (h.TryGetValue("Authorization", out v)) r.Headers["Authorization"] = v;
        if (h.TryGetValue("Content-Type", out v)) r.ContentType = v;
        if (h.TryGetValue("Accept", out v)) r.Accept = v;
        if (h.TryGetValue("Cookie", out v)) { string[] cookies = v.Split(';'); string cookie = Array.Find(cookies, x => x.Trim().StartsWith("ceramic_work_media=")); if (cookie != null) r.Headers["Cookie"] = cookie.Trim(); }
        if (body.Length > 0) { r.ContentLength = body.Length; using (Stream req = r.GetRequestStream()) req.Write(body, 0, body.Length); }
        HttpWebResponse resp; try { resp = (HttpWebResponse)r.GetResponse(); } catch (WebException ex) { if (ex.Response == null) throw; resp = (HttpWebResponse)ex.Response; }
        // The body is fully buffered so it can be rewritten and sent with an exact Content-Length.
        using (resp) { using (MemoryStream m = new MemoryStream()) {
            resp.GetResponseStream().CopyTo(m); byte[] data = m.ToArray(); string ct = resp.ContentType ?? "application/octet-stream";
            // string.Replace affects every occurrence: the bridge script goes after each "<head>"
            // and the icon link before each "</head>". In JavaScript, one loopback host:port
            // literal is swapped for another.
            if (ct.Contains("text/html")) data = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(data).Replace("<head>", "<head><script src=\"/desktop/bridge.js\"></script>").Replace("</head>", "<link rel=\"icon\" type=\"image/png\" sizes=\"256x256\" href=\"" + DesktopPageIcon + "\"></head>"));
            else if (ct.Contains("javascript")) data = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(data).Replace("127.0.0.1:17863", "127.0.0.1:17866"));
            // Only ceramic_work_media Set-Cookie headers are relayed. Secure and Domain attributes
            // are removed so the cookie is scoped to the plain-HTTP loopback origin.
            string extra = ""; string[] sc = resp.Headers.GetValues("Set-Cookie"); if (sc != null) foreach (string x in sc) if (x.StartsWith("ceramic_work_media=")) extra += "Set-Cookie: " + Regex.Replace(x, ";\\s*(Secure|Domain=[^;]+)", "", RegexOptions.IgnoreCase) + "\r\n";
            // A redirect keeps its Location, and a reply the browser no longer takes is not
            // retried, so the request is not sent upstream again.
            if (resp.Headers["Location"] != null) extra += "Location: " + resp.Headers["Location"] + "\r\n";
            try { Send(s, (int)resp.StatusCode, ct, data, extra); } catch (IOException) { } }
        }
    }
    /// <summary>
    /// Prefers Edge under Program Files (x86), otherwise Chrome under Program Files. The app window
    /// opens at /desktop-start with the secret and uses its own profile under Data\browser, so its
    /// cookies stay separate from the user's normal browser.
    /// </summary>
    public void Open() {
        if (shuttingDown || form.IsDisposed) return;
        string browser = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"Microsoft\Edge\Application\msedge.exe");
        if (!File.Exists(browser)) browser = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Google\Chrome\Application\chrome.exe");
        if (!File.Exists(browser)) throw new Exception("请先安装 Microsoft Edge 或 Chrome");
        ProcessStartInfo psi = new ProcessStartInfo(browser, "--app=\"" + Origin + "/desktop-start?key=" + secret + "\" --user-data-dir=\"" + Path.Combine(Data, "browser") + "\" --no-first-run --start-maximized");
        psi.UseShellExecute = false;
        Process.Start(psi);
    }
    [STAThread] public static void Main() {
        // Both --background and --wait-for-update suppress the browser window and message boxes.
        string[] args = Environment.GetCommandLineArgs(); bool background = args.Length > 1 && (args[1] == "--background" || args[1] == "--wait-for-update");
        if (args.Length == 3 && args[1] == "--wait-for-update") { int waitedProcess; if (!int.TryParse(args[2], out waitedProcess)) return;
            // Waits up to 30 s for the old process, looking it up every 100 ms (Mono cannot wait on
            // a process it did not start); if it is still alive this run gives up. An
            // ArgumentException means it already exited. The extra 1.5 s lets its handles and port
            // close.
            try { for (int i = 0; i < 300; i++) { Process.GetProcessById(waitedProcess).Dispose(); Thread.Sleep(100); } return; } catch (ArgumentException) { } Thread.Sleep(1500); }
        Application.EnableVisualStyles();
        try {
            // The return value is the installed path. null means a running older instance was
            // signalled, so this process exits. If this process is not that installed copy, it
            // starts the installed copy, passing --background through, and exits.
            string shortcut = InstallDesktopShortcut();
            if (shortcut == null) return;
            if (!String.Equals(Assembly.GetExecutingAssembly().Location, shortcut, StringComparison.OrdinalIgnoreCase)) {
                Process.Start(new ProcessStartInfo(shortcut, background ? "--background": "") { UseShellExecute = true });
                return;
            }
        } catch (Exception ex) { if (!background) MessageBox.Show("无法更新桌面版：" + ex.Message); return; }
        ServicePointManager.DefaultConnectionLimit = 32;
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        // The variable is set for this process, and every later child process it starts inherits
        // it.
        Directory.CreateDirectory(Data); Environment.SetEnvironmentVariable("CERAMIC_ASSISTANT_TEST_STATE", Path.Combine(Data, "assistant"));
        // Only the first instance continues. A later interactive launch sets the activate event so
        // the running instance opens its window, a background launch simply exits, and a missing
        // event shows a message.
        bool first; using (Mutex m = new Mutex(true, "Local\\CeramicDesktopV1", out first)) {
            if (!first) {
                if (background) return;
                try {
                    using (EventWaitHandle wake = EventWaitHandle.OpenExisting("Local\\CeramicDesktopActivateV1")) wake.Set();
                } catch { MessageBox.Show("旧版本仍在运行，请退出旧版本及助手后再打开新版。账号和路径设置会保留。"); }
                return;
            }
            LocalAssistant form;
            // A SocketException while constructing the form ends startup; a message is shown
            // unless running in the background.
            try { form = new LocalAssistant(); } catch (SocketException) {
                if (!background) MessageBox.Show("内置助手端口仍被占用。请关闭旧桌面版窗口后再打开。", "无法启动"); return;
            }
            DesktopGateway gateway = new DesktopGateway(form);
            // The form stays invisible and out of the taskbar; the tray icon is the only visible
            // UI.
            form.ShowInTaskbar = false; form.Opacity = 0;
            EventWaitHandle wakeEvent = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\CeramicDesktopActivateV1");
            // Each Set of the activate event opens the browser on the UI thread. The loop stops
            // once shuttingDown is set, and an InvalidOperationException ends the thread quietly.
            new Thread(delegate() { try { while (wakeEvent.WaitOne()) { if (gateway.shuttingDown) break; form.BeginInvoke((Action)delegate() { gateway.Open(); }); } } catch (InvalidOperationException) { } }) { IsBackground = true }.Start();
            byte[] iconBytes = ReadDesktopIconResource("ico");
            using (MemoryStream iconBuffer = new MemoryStream(iconBytes))
            using (Icon icon = new Icon(iconBuffer))
            using (Icon trayIcon = new Icon(icon, SystemInformation.SmallIconSize)) {
                form.Icon = icon;
                NotifyIcon tray = new NotifyIcon { Icon = trayIcon, Text = "陶瓷AI桌面版", Visible = true };
                ContextMenuStrip menu = new ContextMenuStrip(); menu.Items.Add("打开陶瓷AI", null, delegate(object a, EventArgs e) { gateway.Open(); });
                // Runs on a pool thread so the network calls never block the UI thread.
                menu.Items.Add("检查更新", null, delegate(object a, EventArgs e) { ThreadPool.QueueUserWorkItem(delegate(object _) { gateway.CheckUpdate(); }); });
                menu.Items.Add("退出（停止本地任务）", null, delegate(object a, EventArgs e) { form.Close(); }); tray.ContextMenuStrip = menu; tray.DoubleClick += delegate(object a, EventArgs e) { gateway.Open(); };
                // The gateway stops before the form goes away, so no new request reaches a closing
                // form.
                form.FormClosing += delegate(object sender, FormClosingEventArgs closing) { gateway.StopGateway(); };
                form.FormClosed += delegate(object sender, FormClosedEventArgs closed) { tray.Dispose(); wakeEvent.Dispose(); };
                // Order on first show: initialize the form, open the listener, start update
                // checks, remove older copies, open the browser unless in background mode, then
                // hide. Any failure in this sequence closes the form.
                form.Shown += delegate(object sender, EventArgs e) { try { form.DesktopInitialize(); gateway.Start(); gateway.StartUpdates(); try { RetireDesktopCopies(Assembly.GetExecutingAssembly().Location); } catch (IOException) { } catch (UnauthorizedAccessException) { } if (!background) gateway.Open(); form.Hide(); } catch (Exception ex) { form.Close(); if (!background) MessageBox.Show(ex.Message); } };
                Application.Run(form);
            }
        }
    }
    /// <summary>
    /// Turns the token's base64url middle segment into base64 and pads it to a multiple of 4; for
    /// example, 22 characters become 24 with two '='. The file name is the SHA-256 hex of "sub", so
    /// each account gets its own settings file without its id appearing in the name.
    /// </summary>
    private string SettingsPath(Dictionary<string, string> h) {
        string authorization; if (!h.TryGetValue("Authorization", out authorization) || !authorization.StartsWith("Bearer ")) throw new Exception("请先登录账号");
        string payload = authorization.Substring(7).Split('.')[1].Replace('-', '+').Replace('_', '/');
        payload = payload.PadRight((payload.Length + 3) / 4 * 4, '=');
        Dictionary<string, object> p = json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(Convert.FromBase64String(payload)));
        string id = Convert.ToString(p["sub"]); if (id == "") throw new Exception("账号无效");
        using (SHA256 fingerprint = SHA256.Create()) return Path.Combine(Data, "download-" + BitConverter.ToString(fingerprint.ComputeHash(Encoding.UTF8.GetBytes(id))).Replace("-", "") + ".json");
    }
    /// <summary>
    /// Returns an empty dictionary when the account has no settings file yet.
    /// </summary>
    private Dictionary<string, object> Settings(Dictionary<string, string> h) {
        string file = SettingsPath(h); return File.Exists(file) ? json.Deserialize<Dictionary<string, object>>(File.ReadAllText(file)) : new Dictionary<string, object>();
    }
    /// <summary>
    /// Only POST is accepted. Settings are loaded first, so every route here requires a Bearer
    /// token that SettingsPath can read.
    /// </summary>
    private void Native(string method, string path, Dictionary<string, string> h, byte[] body, Stream s) {
        if (method != "POST") { Reply(s, 405, new { error = "POST required" }); return; }
        Dictionary<string, object> settings = Settings(h), data = json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(body));
        if (path == "/desktop/task-folder") {
            string selected = Convert.ToString(data["path"]);
            // Invoke blocks this pool thread until the UI thread has handled the folder.
            form.Invoke((Action)delegate() { form.DesktopSelectFolder(selected); });
            Reply(s, 200, new { ok = true });
        } else if (path == "/desktop/download-settings") { Reply(s, 200, settings); }
        else if (path == "/desktop/download-pick") {
            string selected = "";
            form.Invoke((Action)(delegate() {
                // The dialog starts at the saved path, or at Data. The form is made TopMost only
                // while the dialog is open so the dialog appears above the browser, then it is
                // hidden again.
                using (FolderBrowserDialog dialog = new FolderBrowserDialog { Description = "选择默认下载文件夹", SelectedPath = settings.ContainsKey("path") ? Convert.ToString(settings["path"]) : Data })
                try { form.TopMost = true; if (dialog.ShowDialog(form) == DialogResult.OK) selected = dialog.SelectedPath; } finally { form.TopMost = false; form.Hide(); }
            }));
            // Settings are saved only when a folder was chosen; the reply reports cancellation
            // otherwise.
            if (selected != "") { settings["path"] = selected; File.WriteAllText(SettingsPath(h), json.Serialize(settings)); }
            Reply(s, 200, new { cancelled = selected == "", settings });
        } else if (path == "/desktop/download-settings-save") {
            // "reset" clears everything. Otherwise only organize changes, keeping the saved path,
            // and it becomes false when the key is absent.
            if (data.ContainsKey("reset")) settings.Clear(); else { settings["organize"] = data.ContainsKey("organize") && Convert.ToBoolean(data["organize"]); }
            File.WriteAllText(SettingsPath(h), json.Serialize(settings)); Reply(s, 200, settings);
        } else if (path == "/desktop/download-write") {
            // Without a saved download folder, the write fails before touching the disk.
            if (!settings.ContainsKey("path")) throw new Exception("请先选择下载目录"); string folder = Path.GetFullPath(Convert.ToString(settings["path"]));
            if (settings.ContainsKey("organize") && Convert.ToBoolean(settings["organize"])) { string day = Convert.ToString(data["date"]);
                // The date must match the four-digit-year pattern, so the subfolder name cannot
                // carry path separators.
                if (!Regex.IsMatch(day, @"^\d{4}-\d{2}-\d{2}$")) throw new Exception("日期无效"); folder = Path.Combine(folder, day); }
            // Only the file-name part of the client name is kept; invalid characters then become
            // '_', and empty, "." and ".." are refused.
            Directory.CreateDirectory(folder); string name = Path.GetFileName(Convert.ToString(data["name"]));
            foreach (char invalid in Path.GetInvalidFileNameChars()) name = name.Replace(invalid, '_'); if (String.IsNullOrWhiteSpace(name) || name == "." || name == "..") throw new Exception("文件名无效");
            // The size cap is checked after decoding, against the actual image bytes.
            byte[] image = Convert.FromBase64String(Convert.ToString(data["base64"])); if (image.Length > 50000000) throw new Exception("图片过大");
            // Tries the plain name, then name-1 up to name-9999 before the extension; for example,
            // "a.png" then "a-1.png". CreateNew ensures an existing file is never overwritten.
            for (int counter = 0; counter < 10000; counter++) { string output = Path.Combine(folder, counter == 0 ? name : Path.GetFileNameWithoutExtension(name) + "-" + counter + Path.GetExtension(name));
                // An IOException is treated as a name clash only if the file now exists; any other
                // IO failure is rethrown. The reply is sent outside, so a failed reply never writes
                // the image again.
                try { using (FileStream file = new FileStream(output, FileMode.CreateNew, FileAccess.Write)) file.Write(image, 0, image.Length); } catch (IOException) { if (!File.Exists(output)) throw; continue; } Reply(s, 200, new { ok = true }); return; }
            // Reached only after all 10000 names exist; Handle reports it as a 502.
            throw new Exception("同名文件过多");
        } else Reply(s, 404, new { error = "Unknown operation" });
    }
}
