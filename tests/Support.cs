/*
 * Test support: AssistantTest gives each test a fresh state folder through an environment
 * variable, runs LocalAssistant on its own STA thread, and blocks until the form is shown. OnUi
 * and Stop then marshal work and shutdown onto that thread. Http sends raw requests and returns
 * status, body and headers even for error statuses; Http.Assistant aims them at the assistant's
 * loopback port with origin and token headers. ServiceStandIn launches the service executable
 * under mono on a free port, waits for its first output line, and only then publishes its origin
 * through CERAMIC_SERVICE_ORIGIN.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

// The programs listen on fixed ports, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test gets its own assistant state folder (CERAMIC_ASSISTANT_TEST_STATE), and a window it
/// starts runs on its own UI thread, as Application.Run runs it in the program.
/// </summary>
public abstract class AssistantTest : IDisposable {
    public const string Site = "https://portal.example";
    /// <summary>
    /// The folder is created by a field initializer, so it already exists when the constructor
    /// publishes it in the environment variable.
    /// </summary>
    protected readonly string State = NewFolder();
    protected LocalAssistant Form;
    Thread ui;
    protected AssistantTest() { Environment.SetEnvironmentVariable("CERAMIC_ASSISTANT_TEST_STATE", State); }
    public static string NewFolder() { var path = Path.Combine(Path.GetTempPath(), "ceramic-test-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(path); return path; }
    protected LocalAssistant Start() {
        Exception error = null; var shown = new ManualResetEventSlim();
        // An exception while building or running the form is captured and still sets the event, so
        // Start cannot wait forever on a form that failed; it is rethrown on the test thread.
        ui = new Thread(() => { try { Form = new LocalAssistant(); Form.Shown += delegate { shown.Set(); }; Application.Run(Form); } catch (Exception e) { error = e; shown.Set(); } });
        // Windows Forms needs a single-threaded apartment. Waiting for Shown guarantees Form is
        // assigned and its handle exists before any Invoke.
        ui.SetApartmentState(ApartmentState.STA); ui.Start(); shown.Wait();
        if (error != null) throw error;
        return Form;
    }
    protected T OnUi<T>(Func<T> action) { return (T)Form.Invoke(action); }
    /// <summary>
    /// Join(0) tests whether the UI thread already ended, and only a live form is closed.
    /// InvalidOperationException from a form whose handle is gone is ignored. Closing ends
    /// Application.Run, so the final Join returns.
    /// </summary>
    protected void Stop() { if (Form == null) return; if (!ui.Join(0)) try { Form.Invoke((Action)Form.Close); } catch (InvalidOperationException) { } ui.Join(); Form = null; }
    /// <summary>Starts the assistant paired with a fresh folder, as the desktop edition pairs it.</summary>
    protected string StartPaired(string folder) { Start(); OnUi(() => { Form.DesktopSelectFolder(folder); return 0; }); return Form.DesktopPair(); }
    public virtual void Dispose() { Stop(); }
}

public static class Private {
    /// <summary>Calls a member that the programs keep private, as their own callers do.</summary>
    public static object Call(Type type, object target, string name, params object[] args) {
        var method = type.GetMethod(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Instance);
        // Unwrapping TargetInvocationException lets tests assert on the exception the private
        // member itself threw.
        try { return method.Invoke(target, args); } catch (System.Reflection.TargetInvocationException e) { throw e.InnerException; }
    }
    public static void WaitUntil(Func<bool> done) {
        // A WebException counts as not yet done, for example while a listener is still starting.
        // The condition is retried every 200 ms until 30 seconds pass.
        for (var end = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < end; Thread.Sleep(200)) try { if (done()) return; } catch (WebException) { }
        throw new TimeoutException();
    }
}

public sealed class Response {
    public int Status; public byte[] Bytes; public WebHeaderCollection Headers;
    public string Text { get { return Encoding.UTF8.GetString(Bytes); } }
    public Dictionary<string, object> Json { get { return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Text); } }
}

public static class Http {
    public static Response Call(string method, string url, string body = null, params string[] headers) {
        var request = (HttpWebRequest)WebRequest.Create(url); request.Method = method; request.Proxy = null; request.AllowAutoRedirect = false; request.KeepAlive = false;
        // Headers arrive as name, value pairs, so an odd count would read past the end.
        for (int i = 0; i < headers.Length; i += 2) {
            // Host, Content-Type and Range are restricted headers that HttpWebRequest accepts only
            // through properties. Range must read "bytes=a-b": Substring(6) drops "bytes=", so
            // "bytes=0-99" becomes AddRange(0, 99).
            if (headers[i] == "Host") request.Host = headers[i + 1];
            else if (headers[i] == "Content-Type") request.ContentType = headers[i + 1];
            else if (headers[i] == "Range") { var r = headers[i + 1].Substring(6).Split('-'); request.AddRange(long.Parse(r[0]), long.Parse(r[1])); }
            else request.Headers[headers[i]] = headers[i + 1];
        }
        if (body != null) { var bytes = Encoding.UTF8.GetBytes(body); request.ContentLength = bytes.Length; using (var s = request.GetRequestStream()) s.Write(bytes, 0, bytes.Length); }
        HttpWebResponse response;
        // Error statuses raise WebException carrying the response, which is returned like a
        // success so tests can check 4xx and 5xx codes. Only failures with no response propagate.
        try { response = (HttpWebResponse)request.GetResponse(); } catch (WebException e) { if (e.Response == null) throw; response = (HttpWebResponse)e.Response; }
        using (response) using (var m = new MemoryStream()) { response.GetResponseStream().CopyTo(m); return new Response { Status = (int)response.StatusCode, Bytes = m.ToArray(), Headers = response.Headers }; }
    }
    /// <summary>A call to the assistant as the paired site makes it.</summary>
    public static Response Assistant(string method, string path, string token, string body = null, string origin = AssistantTest.Site) {
        // The assistant always listens on this fixed port, which is why tests cannot run in
        // parallel.
        return Call(method, "http://127.0.0.1:17866" + path, body, "Origin", origin, "X-Ceramic-Token", token, "Content-Type", "application/json");
    }
}

/// <summary>
/// The service stand-in (stubs/service) on a free port, with its own releases folder; the
/// programs reach it through CERAMIC_SERVICE_ORIGIN.
/// </summary>
public sealed class ServiceStandIn : IDisposable {
    public readonly string Origin, Releases = AssistantTest.NewFolder();
    readonly System.Diagnostics.Process process;
    public ServiceStandIn() {
        var port = FreePort();
        var exe = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/service/bin/Debug/net48/Service.exe"));
        process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mono", "\"" + exe + "\" " + port + " \"" + Releases + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
        // Reading one line blocks until the process writes its first output, which serves as the
        // readiness signal before Origin is published.
        process.StandardOutput.ReadLine();
        Origin = "http://127.0.0.1:" + port;
        Environment.SetEnvironmentVariable("CERAMIC_SERVICE_ORIGIN", Origin);
    }
    /// <summary>
    /// Binding port 0 lets the system choose a free loopback port. The listener is stopped so the
    /// child process can bind it.
    /// </summary>
    public static int FreePort() { var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0); listener.Start(); var port = ((IPEndPoint)listener.LocalEndpoint).Port; listener.Stop(); return port; }
    /// <summary>A bearer token whose payload names the account, as the site's sign-in gives it.</summary>
    public static string Bearer(string sub, bool scheduled = false) {
        // Base64url without padding, the encoding JWT segments use.
        Func<string, string> encode = text => Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        // The header declares alg none and the signature is the literal "x". Bearer("shop-1")
        // carries the payload {"sub":"shop-1","scheduled":false}.
        return "Bearer " + encode("{\"alg\":\"none\"}") + "." + encode("{\"sub\":\"" + sub + "\",\"scheduled\":" + (scheduled ? "true" : "false") + "}") + ".x";
    }
    public Response Get(string path) { return Http.Call("GET", Origin + path, null, "Authorization", Bearer("shop-1")); }
    /// <summary>
    /// Kill throws InvalidOperationException when the process has already exited, which is ignored.
    /// </summary>
    public void Dispose() { try { process.Kill(); } catch (InvalidOperationException) { } }
}
