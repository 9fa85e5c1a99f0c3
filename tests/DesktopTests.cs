/*
 * Tests the desktop edition: installing the built executable and its shortcut, retiring older
 * copies, the gateway on port 17865 in front of the test service, and update checks. StartDesktop
 * joins the assistant window and a DesktopGateway, then reads the gateway's private secret so Page
 * can send it as the ceramic_desktop cookie; Native adds the gateway's own Origin and a bearer for
 * an account. Private members of DesktopGateway are reached through Call, and Dispose stops the
 * gateway before base.Dispose runs.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

/// <summary>The desktop edition: its install, its gateway in front of the service stand-in, and its updates.</summary>
public class DesktopTests : AssistantTest, IClassFixture<ServiceStandIn> {
    /// <summary>
    /// The gateway's port; the assistant itself answers on 17866.
    /// </summary>
    const string Gateway = "http://127.0.0.1:17865";
    /// <summary>
    /// The desktop executable built with the tests; the install test expects its version to be
    /// 3.0.0.0.
    /// </summary>
    static readonly string DesktopExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "陶瓷AI桌面版.exe");
    readonly ServiceStandIn service;
    DesktopGateway gateway; string secret;
    public DesktopTests(ServiceStandIn service) { this.service = service; }

    /// <summary>A build of the desktop edition at another version, which records how it was started.</summary>
    static string Desktop(string folder, string version) {
        var file = Path.Combine(folder, "陶瓷AI桌面版.exe"); Directory.CreateDirectory(folder);
        var result = new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(new CompilerParameters { OutputAssembly = file, GenerateExecutable = true },
            "[assembly: System.Reflection.AssemblyVersion(\"" + version + "\")] class Program { static void Main(string[] a) { System.IO.File.WriteAllText(System.AppDomain.CurrentDomain.BaseDirectory + \"started.txt\", string.Join(\" \", a)); } }");
        Assert.Empty(result.Errors);
        return file;
    }
    /// <summary>
    /// Reads the version from the assembly's metadata without loading it.
    /// </summary>
    static Version VersionOf(string file) { return AssemblyName.GetAssemblyName(file).Version; }
    /// <summary>
    /// A null target reaches a static member.
    /// </summary>
    static object Call(object target, string name, params object[] args) { return Private.Call(typeof(DesktopGateway), target, name, args); }
    /// <summary>The assistant in desktop mode with the gateway in front of it, as Main joins them.</summary>
    void StartDesktop() {
        // The gateway is created on the UI thread after DesktopInitialize, and its secret is read
        // by reflection because tests need it both as the start key and as the cookie.
        Start(); OnUi(() => { Form.DesktopInitialize(); gateway = new DesktopGateway(Form); gateway.Start(); return 0; });
        secret = (string)typeof(DesktopGateway).GetField("secret", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(gateway);
    }
    public override void Dispose() { if (gateway != null) Call(gateway, "StopGateway"); base.Dispose(); }
    /// <summary>
    /// Extra headers follow the cookie as name, value pairs; ceramic_work_media=m is sent with
    /// every request.
    /// </summary>
    Response Page(string method, string path, string body = null, params string[] headers) { return Http.Call(method, Gateway + path, body, new[] { "Cookie", "ceramic_work_media=m; ceramic_desktop=" + secret }.Concat(headers).ToArray()); }
    Response Native(string operation, object body, string account = "shop-1") { return Page("POST", "/desktop/" + operation, new JavaScriptSerializer().Serialize(body), "Origin", Gateway, "Authorization", ServiceStandIn.Bearer(account), "Content-Type", "application/json"); }

    [Fact]
    public void StartInstallsItselfStartsTheInstalledCopyAndRetiresOlderOnes() {
        // HOME points at a fresh folder and XDG_DATA_HOME is removed so the install lands in
        // HOME/.local/share/CeramicDesktopApp, where an older 2.0.0 copy is placed first.
        var home = NewFolder(); var app = Path.Combine(home, ".local", "share", "CeramicDesktopApp");
        Directory.CreateDirectory(Path.Combine(home, "Desktop")); Desktop(Path.Combine(app, "2.0.0"), "2.0.0");
        var start = new ProcessStartInfo("mono", "\"" + DesktopExe + "\" --background") { UseShellExecute = false };
        start.EnvironmentVariables["HOME"] = home; start.EnvironmentVariables.Remove("XDG_DATA_HOME");
        try {
            // The launched process must exit within 30 seconds while a gateway keeps answering
            // afterwards; the checks then cover the copied bytes, the shortcut's TargetPath, the
            // page shown without the cookie and removal of the 2.0.0 folder.
            Assert.True(Process.Start(start).WaitForExit(30000));
            Assert.Equal(File.ReadAllBytes(DesktopExe), File.ReadAllBytes(Path.Combine(app, "陶瓷AI桌面版.exe")));
            Assert.Contains("TargetPath=" + Path.Combine(app, "陶瓷AI桌面版.exe"), File.ReadAllText(Path.Combine(home, "Desktop", "陶瓷AI.lnk")));
            Private.WaitUntil(() => Http.Call("GET", Gateway + "/").Text.Contains("请通过桌面客户端打开"));
            Private.WaitUntil(() => !Directory.Exists(Path.Combine(app, "2.0.0")));
        } finally {
            // pkill -f matches every process whose command line contains the temporary HOME path,
            // and the wait lasts until the gateway port refuses connections so later tests can use
            // it.
            Process.Start("pkill", "-f " + home).WaitForExit();
            Private.WaitUntil(() => { try { Http.Call("GET", Gateway + "/"); return false; } catch (System.Net.WebException) { return true; } });
        }
    }

    [Fact]
    public void InstallCopiesKeepsAnEqualVersionNeverDowngradesAndDefersToARunningCopy() {
        var home = NewFolder(); var target = Path.Combine(home, "陶瓷AI桌面版.exe"); var shortcut = Path.Combine(home, "陶瓷AI.lnk");
        // InstallDesktop takes the source, the target folder, a signal and the shortcut path, and
        // returns the target path or null.
        Func<Func<bool>, string> install = signal => (string)Call(null, "InstallDesktop", DesktopExe, home, signal, shortcut);
        // A first install copies the 3.0.0 build and writes a shortcut whose icon is
        // app-icon-kiln.ico, index 0, in the same folder.
        Assert.Equal(target, install(() => true));
        Assert.Equal(new Version(3, 0, 0, 0), VersionOf(target));
        Assert.Contains("IconLocation=" + Path.Combine(home, "app-icon-kiln.ico") + ",0", File.ReadAllText(shortcut));
        // Dating both files to 2000 shows that installing an equal version rewrites neither.
        File.SetLastWriteTimeUtc(target, new DateTime(2000, 1, 1)); File.SetLastWriteTimeUtc(shortcut, new DateTime(2000, 1, 1));
        Assert.Equal(target, install(() => true));
        Assert.Equal(2000, File.GetLastWriteTimeUtc(target).Year); Assert.Equal(2000, File.GetLastWriteTimeUtc(shortcut).Year);
        // A newer 9.0.0 copy is kept and still reported as installed.
        Desktop(home, "9.0.0");
        Assert.Equal(target, install(() => true)); Assert.Equal(new Version(9, 0, 0, 0), VersionOf(target));
        // With an older 2.0.0 copy, a signal returning true makes the install return null and keep
        // 2.0.0; one returning false lets it replace the copy with 3.0.0.
        Desktop(home, "2.0.0");
        Assert.Null(install(() => true)); Assert.Equal(new Version(2, 0, 0, 0), VersionOf(target));
        Assert.Equal(target, install(() => false)); Assert.Equal(new Version(3, 0, 0, 0), VersionOf(target));
        // A source that is not an assembly, here the text shortcut, throws InvalidDataException.
        Assert.Throws<InvalidDataException>(() => Call(null, "InstallDesktop", shortcut, home, (Func<bool>)(() => false), null));
    }

    [Fact]
    public void RetireRemovesOlderVersionFoldersOnly() {
        // The current copy is 5.0.0 in the folder itself; beside it are version-named folders
        // 3.0.0 to 6.0.0 and one named old holding a 1.0.0 build.
        var home = NewFolder(); var current = Desktop(home, "5.0.0");
        Desktop(Path.Combine(home, "4.0.0"), "4.0.0"); Desktop(Path.Combine(home, "5.0.0"), "5.0.0"); Desktop(Path.Combine(home, "6.0.0"), "6.0.0"); Desktop(Path.Combine(home, "old"), "1.0.0");
        Desktop(Path.Combine(home, "3.0.0"), "3.0.0"); File.WriteAllText(Path.Combine(home, "3.0.0", "notes.txt"), "");
        // Expected: 4.0.0 and 5.0.0 go as older or equal to the current, 6.0.0 stays as newer, old
        // stays because its name is no version whatever its executable says, and 3.0.0 loses its
        // executable but stays because notes.txt is still in it.
        Call(null, "RetireDesktopCopies", current);
        Assert.Equal(new[] { "3.0.0", "6.0.0", "old" }, Directory.GetDirectories(home).Select(Path.GetFileName).OrderBy(x => x, StringComparer.Ordinal));
        Assert.False(File.Exists(Path.Combine(home, "3.0.0", "陶瓷AI桌面版.exe")));
        Assert.True(File.Exists(current));
    }

    [Fact]
    public void GatewayTradesTheKeyForACookieAndGuardsEveryRequest() {
        StartDesktop();
        // The start key is traded for a 302 to / that sets the secret as an HttpOnly,
        // SameSite=Strict cookie; the same request under Host localhost is refused.
        var start = Http.Call("GET", Gateway + "/desktop-start?key=" + secret);
        Assert.Equal(302, start.Status); Assert.Equal("/", start.Headers["Location"]);
        Assert.Equal("ceramic_desktop=" + secret + "; HttpOnly; SameSite=Strict; Path=/", start.Headers["Set-Cookie"]);
        Assert.Equal(403, Http.Call("GET", Gateway + "/desktop-start?key=" + secret, null, "Host", "localhost:17865").Status);
        // Bridge calls need the cookie and, when an Origin is sent, the gateway's own; a POST with
        // the cookie but no Origin is rejected as Missing origin.
        Assert.Equal(403, Http.Call("GET", Gateway + "/desktop/bridge").Status);
        Assert.Equal(403, Page("GET", "/desktop/bridge", null, "Origin", "https://portal.example").Status);
        Assert.Equal("Missing origin", Page("POST", "/desktop/download-settings", "{}").Json["error"]);
        // With both, the bridge reports the window's pair code, and bridge.js and the icon,
        // checked by its four PNG signature bytes, are served.
        Assert.Equal(Form.DesktopPair(), Page("GET", "/desktop/bridge", null, "Origin", Gateway).Json["pairCode"]);
        Assert.Contains("window.ceramicDesktopRequest", Page("GET", "/desktop/bridge.js").Text);
        Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, Page("GET", "/desktop/app-icon-kiln.png").Bytes.Take(4));
    }

    [Fact]
    public void ProxyInjectsTheBridgeAndRewritesTheAssistantPort() {
        StartDesktop();
        // Pages fetched from the test service's site get the bridge script at the start of head
        // and the icon link just before its end.
        var page = Page("GET", "/").Text;
        Assert.Contains("<head><script src=\"/desktop/bridge.js\"></script>", page);
        Assert.Contains("<link rel=\"icon\" type=\"image/png\" sizes=\"256x256\" href=\"/desktop/app-icon-kiln.png\"></head>", page);
        // Script text has port 17863 rewritten to the assistant's 17866, and a missing upstream
        // file keeps its 404.
        var script = Page("GET", "/app.js").Text;
        Assert.Contains("127.0.0.1:17866", script); Assert.DoesNotContain("17863", script);
        Assert.Equal(404, Page("GET", "/missing.css").Status);
        // A redirect of the site is passed on with its Location.
        var upstream = new HttpListener(); var origin = "http://127.0.0.1:" + ServiceStandIn.FreePort(); upstream.Prefixes.Add(origin + "/"); upstream.Start();
        ThreadPool.QueueUserWorkItem(_ => { var c = upstream.GetContext(); c.Response.StatusCode = 302; c.Response.RedirectLocation = "/login"; c.Response.Close(); });
        Environment.SetEnvironmentVariable("CERAMIC_SERVICE_ORIGIN", origin);
        // The finally puts back the service origin so later tests in the class reach it again.
        try { var moved = Page("GET", "/account"); Assert.Equal(302, moved.Status); Assert.Equal("/login", moved.Headers["Location"]); }
        finally { Environment.SetEnvironmentVariable("CERAMIC_SERVICE_ORIGIN", service.Origin); upstream.Close(); }
    }
    /// <summary>A browser connection that is gone by the time the reply is written.</summary>
    sealed class ClosedConnection : MemoryStream { public override void Write(byte[] buffer, int offset, int count) { throw new IOException("closed"); } }

    [Fact]
    public void DownloadSettingsAreKeptPerAccountAndWritesStayInTheirFolder() {
        StartDesktop(); var folder = NewFolder();
        // Settings are kept per account: shop-1's organize flag is saved and shop-2 gets an empty
        // object.
        Assert.Equal(true, Native("download-settings-save", new { organize = true }).Json["organize"]);
        Assert.Empty(Native("download-settings", new { }, "shop-2").Json);
        // Until a download folder is chosen every write is refused.
        Func<string, string, Response> write = (name, date) => Native("download-write", new { name, date, base64 = "AQID" });
        Assert.Contains("请先选择下载目录", write("图.jpg", "2026-12-13").Text);
        // What a pick of the folder stores for the account.
        var headers = new Dictionary<string, string> { { "Authorization", ServiceStandIn.Bearer("shop-1") } };
        // SettingsPath gets the same Authorization header as shop-1's requests, so writing that
        // file has the effect of shop-1 picking the folder with organize on.
        File.WriteAllText((string)Call(gateway, "SettingsPath", headers), "{\"path\":\"" + folder + "\",\"organize\":true}");
        // Both writes land in the 2026-12-13 date folder: the ../ does not climb out of it, and
        // the clash of two 图.jpg names gives one a -1 suffix.
        write("../图.jpg", "2026-12-13"); write("图.jpg", "2026-12-13");
        Assert.Equal(new[] { "图-1.jpg", "图.jpg" }, Directory.GetFiles(Path.Combine(folder, "2026-12-13")).Select(Path.GetFileName).OrderBy(x => x, StringComparer.Ordinal));
        // A date with slashes is refused, and so is a bare .. name.
        Assert.Contains("日期无效", write("a.jpg", "2026/12/13").Text);
        Assert.Contains("文件名无效", write("..", "2026-12-13").Text);
        // A browser gone before the reply: the image is still written once.
        Assert.Throws<IOException>(() => Call(gateway, "Native", "POST", "/desktop/download-write", headers, Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new { name = "瓶.jpg", date = "2026-12-13", base64 = "AQID" })), new ClosedConnection()));
        Assert.Single(Directory.GetFiles(Path.Combine(folder, "2026-12-13"), "瓶*"));
        // task-folder hands the folder to the assistant, whose LastFolder then reports it.
        Native("task-folder", new { path = folder });
        Assert.Equal(folder, LocalAssistant.LastFolder());
    }

    [Fact]
    public void UpdateCheckDownloadsVerifiesAndStartsANewerRelease() {
        StartDesktop();
        // Release files are named ceramic-desktop-<version>.exe and the service's manifest offers
        // the highest parseable version; the finally deletes both so other tests see no update.
        var same = Path.Combine(service.Releases, "ceramic-desktop-3.0.0.exe"); var release = Path.Combine(service.Releases, "ceramic-desktop-3.0.1.exe");
        try {
            // A one-byte 3.0.0 release is no newer than the running 3.0.0 build, so the bridge
            // reports it is up to date.
            File.WriteAllBytes(same, new byte[] { 1 });
            gateway.CheckUpdate();
            Assert.Equal("当前已是最新版本", Page("GET", "/desktop/bridge").Json["update"]);
            File.Copy(Desktop(NewFolder(), "3.0.1"), release);
            // An altered earlier download is fetched again.
            var update = Path.Combine(DesktopGateway.Data, "updates", "3.0.1", "陶瓷AI桌面版.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(update)); File.WriteAllText(update, "altered");
            // Installing the update closes the assistant window, and the new build is started with
            // --wait-for-update and this process's id, which the compiled program writes to
            // started.txt.
            var closed = new ManualResetEventSlim(); Form.FormClosed += delegate { closed.Set(); };
            gateway.CheckUpdate();
            Assert.Equal(File.ReadAllBytes(release), File.ReadAllBytes(update));
            Assert.True(closed.Wait(10000));
            var started = Path.Combine(Path.GetDirectoryName(update), "started.txt");
            Private.WaitUntil(() => File.Exists(started) && File.ReadAllText(started) == "--wait-for-update " + Process.GetCurrentProcess().Id);
        } finally { File.Delete(same); File.Delete(release); }
    }
}
