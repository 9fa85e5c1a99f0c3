/*
 * Checks AutomationUpdateValidation against an installed version of 3.0.0. An update passes only
 * when its version is strictly newer, its path repeats that version exactly, and its hash and size
 * are in bounds; HashMatches compares digests ignoring case.
 */
using Xunit;

public class UpdateValidationTests {
    /// <summary>
    /// Mixing upper and lower case shows that Valid accepts hex in either case.
    /// </summary>
    const string Hash = "0123456789abcdef0123456789abcdef0123456789ABCDEF0123456789abcdef";
    /// <summary>
    /// Defaults are a valid hash and 1000 bytes, so each assertion varies one input.
    /// </summary>
    static bool Valid(string version, string path, string hash = Hash, long bytes = 1000) { return AutomationUpdateValidation.Valid(version, path, hash, bytes, "3.0.0"); }

    [Fact]
    public void OnlyAStrictlyNewerVersionAtItsExactPathIsOffered() {
        Assert.True(Valid("3.0.1", "/desktop-releases/ceramic-desktop-3.0.1.exe"));
        Assert.False(Valid("3.0.0", "/desktop-releases/ceramic-desktop-3.0.0.exe"));
        Assert.False(Valid("2.9", "/desktop-releases/ceramic-desktop-2.9.exe"));
        // 3.1 is newer, but the path names 3.1.0, so the path text must match the version string
        // exactly.
        Assert.False(Valid("3.1", "/desktop-releases/ceramic-desktop-3.1.0.exe"));
        Assert.False(Valid("x", "/desktop-releases/ceramic-desktop-x.exe"));
    }

    [Fact]
    public void TheHashAndSizeMustBeInBounds() {
        const string path = "/desktop-releases/ceramic-desktop-4.0.exe";
        // Dropping one character leaves 63, which is rejected.
        Assert.False(Valid("4.0", path, Hash.Substring(1)));
        Assert.False(Valid("4.0", path, null));
        Assert.False(Valid("4.0", path, Hash, 0));
        // Size bounds traced: 0 fails, 99999999 passes, 100000000 fails.
        Assert.False(Valid("4.0", path, Hash, 100000000));
        Assert.True(Valid("4.0", path, Hash, 99999999));
    }

    [Fact]
    public void HashMatchesIgnoresCase() {
        const string empty = "e3b0c44298fc1c149afbf4c8996fb92427ae41e4649b934ca495991b7852b855";
        Assert.True(AutomationUpdateValidation.HashMatches(new byte[0], empty));
        Assert.True(AutomationUpdateValidation.HashMatches(new byte[0], empty.ToUpperInvariant()));
        Assert.False(AutomationUpdateValidation.HashMatches(new byte[] { 0 }, empty));
    }
}
