// Stand-in for the Windows shell's WScript.Shell COM object (stubs/), compiled into the desktop
// executable off Windows, where CreateObject finds it by its ProgId. It holds just what
// SaveDesktopShortcut calls: a shortcut is a small text file of its four fields.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

[ProgId("WScript.Shell")]
public class WScriptShell {
    public WScriptShortcut CreateShortcut(string path) { return new WScriptShortcut(path); }
}

public class WScriptShortcut {
    readonly string path;
    public string TargetPath { get; set; }
    public string WorkingDirectory { get; set; }
    public string IconLocation { get; set; }
    public string Description { get; set; }
    /// <summary>An existing shortcut's fields are read back; a new one starts empty.</summary>
    public WScriptShortcut(string path) {
        this.path = path;
        var fields = File.Exists(path) ? File.ReadAllLines(path, Encoding.UTF8).Where(l => l.Contains("=")).ToDictionary(l => l.Substring(0, l.IndexOf('=')), l => l.Substring(l.IndexOf('=') + 1)) : new Dictionary<string, string>();
        string value;
        TargetPath = fields.TryGetValue("TargetPath", out value) ? value : "";
        WorkingDirectory = fields.TryGetValue("WorkingDirectory", out value) ? value : "";
        IconLocation = fields.TryGetValue("IconLocation", out value) ? value : "";
        Description = fields.TryGetValue("Description", out value) ? value : "";
    }
    public void Save() {
        File.WriteAllText(path, "TargetPath=" + TargetPath + "\nWorkingDirectory=" + WorkingDirectory + "\nIconLocation=" + IconLocation + "\nDescription=" + Description + "\n", new UTF8Encoding(false));
    }
}
