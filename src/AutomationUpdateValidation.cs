using System;
using System.Security.Cryptography;

public class AutomationUpdateValidation {
    public static bool Valid(string version, string path, string hash, long bytes, string current) {
        Version v; Version c;
        // Requires both versions to parse, with the new one strictly greater by numeric parts
        // (1.10 beats 1.9), the path built from that version, a 64-hex-digit hash (null fails),
        // and 1 to 99,999,999 bytes.
        return Version.TryParse(version, out v) && Version.TryParse(current, out c) && v > c && path == "/desktop-releases/ceramic-desktop-" + version + ".exe" && System.Text.RegularExpressions.Regex.IsMatch(hash ?? "", "^[a-fA-F0-9]{64}$") && bytes > 0 && bytes < 100000000;
    }
    public static bool HashMatches(byte[] bytes, string hash) {
        // Dashes are stripped from the digest hex, and case is ignored, so an uppercase or
        // lowercase expected hash matches.
        using (SHA256 sha = SHA256.Create()) { return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").Equals(hash, StringComparison.OrdinalIgnoreCase); }
    }
}
