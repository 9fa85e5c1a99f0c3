/*
 * Drives the local assistant end to end: LocalAssistant.Main with command-line arguments, its
 * window through OnUi on the UI thread, and its HTTP interface through Http.Assistant. The tests
 * cover the link-handler registry entry, pairing a typed folder and getting it back after a
 * restart, a second start handing a launch link to the running window, origin, host and token
 * checks, and scanning, reading and discarding a product folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

public class AssistantTests : AssistantTest {
    [Fact]
    public void RegisterOnlyLeavesTheLinkHandlerInTheRegistry() {
        // The open command must end in a quoted %1 so the whole link reaches the program as one
        // argument, and the empty URL Protocol value is what marks the key as a URL scheme handler
        // for Windows.
        LocalAssistant.Main(new[] { "--register-only" });
        using (var command = Registry.CurrentUser.OpenSubKey(@"Software\Classes\ceramic-assistant\shell\open\command"))
            Assert.EndsWith("\" \"%1\"", (string)command.GetValue(""));
        using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Classes\ceramic-assistant")) Assert.Equal("", key.GetValue("URL Protocol"));
    }

    [Fact]
    public void TypedPathPairingIsRestoredAtTheNextStart() {
        var folder = NewFolder();
        Start();
        var token = OnUi(() => {
            // The folder text box is taken to be the control just before the 使用路径 button in
            // Form.Controls; a trailing separator is typed so that the later LastFolder check
            // proves the stored folder drops it.
            var use = Form.Controls.OfType<Button>().First(b => b.Text == "使用路径");
            Form.Controls[Form.Controls.IndexOf(use) - 1].Text = folder + Path.DirectorySeparatorChar; use.PerformClick(); return Form.DesktopPair();
        });
        // The pair token is 48 lowercase hex characters, that is 24 bytes.
        Assert.Matches("^[a-f0-9]{48}$", token);
        // A full stop and start must bring back the same token and folder, not a new pairing.
        Stop(); Start();
        Assert.Equal(token, Form.DesktopPair());
        Assert.Equal(folder, LocalAssistant.LastFolder());
        Assert.Equal(true, Http.Assistant("GET", "/health", null).Json["authorized"]);
    }

    [Fact]
    public void SecondStartForwardsTheLaunchAndTheTokenIsHandedOnce() {
        var token = StartPaired(NewFolder());
        var nonce = new string('a', 64);
        // The nonce is 64 characters; this Main call finds the first window running and hands it
        // the link, after which /launch-pair gives the token once for that nonce and answers 403
        // when asked again.
        LocalAssistant.Main(new[] { "ceramic-assistant://connect?origin=https%3A%2F%2Fportal.example&nonce=" + nonce });
        var pair = Http.Assistant("GET", "/launch-pair?nonce=" + nonce, null);
        Assert.Equal(200, pair.Status);
        Assert.Equal(token, pair.Json["token"]);
        Assert.Equal(403, Http.Assistant("GET", "/launch-pair?nonce=" + nonce, null).Status);
        // A link for another site is refused by the running window, and the second start shows why.
        Exception failed = null; Form dialog = null;
        var second = new Thread(() => { try { LocalAssistant.Main(new[] { "ceramic-assistant://connect?origin=https%3A%2F%2Fwww.portal.example&nonce=" + nonce }); } catch (Exception e) { failed = e; } });
        second.SetApartmentState(ApartmentState.STA); second.Start();
        // Waits until the thread has ended or a form other than the main window is open; a thread
        // that ends without a dialog leaves dialog null and fails the next assert.
        Private.WaitUntil(() => !second.IsAlive || (dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != Form)) != null);
        Assert.NotNull(dialog);
        // Mono's message box keeps its text in this field.
        Assert.Equal("网站地址与助手授权不一致，请先在助手中修改授权地址", dialog.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(dialog));
        // The dialog is closed through Invoke on its own thread, and failed staying null shows
        // that Main returned normally after the refusal.
        dialog.Invoke((Action)dialog.Close); second.Join();
        Assert.Null(failed);
    }

    [Fact]
    public void HealthAnswersASiteAndOtherOriginsOrTokensAreRefused() {
        var token = StartPaired(NewFolder());
        Assert.Equal(true, Http.Assistant("GET", "/health", null).Json["authorized"]);
        // Another Origin is told it is not authorized, and even the right token is refused from
        // it.
        Assert.Equal(false, Http.Assistant("GET", "/health", null, null, "https://other.example").Json["authorized"]);
        Assert.Equal(403, Http.Assistant("POST", "/scan", token, "", "https://other.example").Status);
        // A token whose first character is replaced by 0 is refused.
        Assert.Equal(403, Http.Assistant("POST", "/scan", "0" + token.Substring(1), "").Status);
        Assert.Equal(403, Http.Call("POST", "http://127.0.0.1:17866/scan", "", "Origin", Site, "X-Ceramic-Token", token, "Host", "localhost:17866").Status);
        Assert.Equal(200, Http.Assistant("POST", "/scan", token, "").Status);
    }

    [Fact]
    public void ScanReadAndDiscardAFolder() {
        var root = NewFolder(); var product = Directory.CreateDirectory(Path.Combine(root, "商品A")).FullName;
        // skip.exe must not be listed: Single fails if the scan returns it next to a.png.
        File.WriteAllBytes(Path.Combine(product, "a.png"), new byte[] { 1, 2, 3 }); File.WriteAllText(Path.Combine(product, "skip.exe"), "x");
        var token = StartPaired(root);
        var scan = Http.Assistant("POST", "/scan", token, "").Json;
        var file = ((System.Collections.ArrayList)scan["files"]).Cast<System.Collections.Generic.Dictionary<string, object>>().Single();
        // Relative paths under the root use forward slashes.
        Assert.Equal("商品A/a.png", file["relativePath"]);
        Assert.Equal(new byte[] { 1, 2, 3 }, Http.Assistant("GET", "/file?id=" + file["id"], token).Bytes);
        var folder = ((System.Collections.ArrayList)scan["folders"]).Cast<System.Collections.Generic.Dictionary<string, object>>().Single();
        // Discard renames the product folder with the 【未自动执行】 prefix and keeps its files; the file
        // id from the earlier scan still reads the same bytes afterwards.
        var discard = Http.Assistant("POST", "/discard", token, "{\"id\":\"" + folder["id"] + "\"}").Json;
        Assert.Equal("【未自动执行】商品A", discard["relativePath"]);
        Assert.True(File.Exists(Path.Combine(root, "【未自动执行】商品A", "a.png")));
        Assert.Equal(new byte[] { 1, 2, 3 }, Http.Assistant("GET", "/file?id=" + file["id"], token).Bytes);
    }
}
