/*
 * Checks Manifest.Parse on inline JSON: backslashes become slashes, entries lacking a path or a
 * hash are dropped, and a path that leaves the install folder fails the whole parse with
 * FormatException.
 */
using Dorridex.Installer.Core;
using Xunit;

namespace Dorridex.Installer.Tests;

public class ManifestTests
{
    [Fact]
    public void ParseNormalisesPathsAndSkipsIncompleteEntries()
    {
        var manifest = Manifest.Parse("""
            { "version": "1.2.0", "platform": "linux-x64", "files": [
                { "path": "lib\\core.dll", "sha1": "AA" },
                { "path": "", "sha1": "BB" },
                { "path": "no-hash.txt" } ] }
            """);

        Assert.Equal("1.2.0", manifest.Version);
        Assert.Equal([("lib/core.dll", "AA")], manifest.Files);
    }

    [Theory]
    [InlineData("..\\\\outside.txt")]
    [InlineData("/etc/passwd")]
    [InlineData("C:/Windows/win.ini")]
    public void AnUnsafePathRefusesTheWholeManifest(string path)
    {
        // The first entry is valid, so the throw shows that one bad path refuses everything. The
        // InlineData "\\\\" is two backslashes in the JSON text, which Parse reads as one.
        string json = $$"""{ "version": "1", "files": [ { "path": "ok.txt", "sha1": "AA" }, { "path": "{{path}}", "sha1": "BB" } ] }""";

        Assert.Throws<FormatException>(() => Manifest.Parse(json));
    }
}
