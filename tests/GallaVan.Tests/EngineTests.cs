using Dorridex.Installer.Core;
using Xunit;

namespace Dorridex.Installer.Tests;

public class EngineTests
{
    /// <summary>
    /// Where the tests expect the Linux entries: the desktop one under the temporary HOME, the menu
    /// one under Root/data, which TempHome makes XDG_DATA_HOME.
    /// </summary>
    private static string Desktop(StandIn s) => Path.Combine(s.Root, "Desktop", "Dorridex.desktop");
    private static string Menu(StandIn s) => Path.Combine(s.Root, "data", "applications", "Dorridex.desktop");

    [Fact]
    public async Task InstallPutsTheReleaseInPlaceWithTheChosenEntries()
    {
        using var s = new StandIn();
        s.Publish("1.0.0");

        // Desktop only, so the asserts below expect one entry and not the other.
        string version = await s.InstallAsync(new Integration.Options(DesktopShortcut: true, MenuShortcut: false));

        Assert.Equal("1.0.0", version);
        Assert.Equal("first", File.ReadAllText(Path.Combine(s.Location, "data", "about.txt")));
        // StandIn gave the client launcher mode 755; it arrives executable because the Linux
        // package is a tar, which keeps each file's mode.
        Assert.True(File.GetUnixFileMode(Path.Combine(s.Location, Host.LauncherExe)).HasFlag(UnixFileMode.UserExecute));
        Assert.Equal("1.0.0", Manifest.TryLoad(Path.Combine(s.Location, "manifest.json"))?.Version);
        Assert.True(File.Exists(Desktop(s)));
        Assert.False(File.Exists(Menu(s)));
    }

    [Fact]
    public async Task UpdateReplacesOnlyWhatChangedAndDropsWhatTheReleaseDropped()
    {
        using var s = new StandIn();
        // A file that only the 1.0.0 release carries.
        File.WriteAllText(Path.Combine(s.Client, "dropped.txt"), "old");
        s.Publish("1.0.0");
        await s.InstallAsync(new Integration.Options(false, false));
        // kept.txt is the same in both releases, so an update that skips unchanged files leaves
        // this backdated time as it is.
        var untouched = MarkOld(Path.Combine(s.Location, "kept.txt"));

        File.Delete(Path.Combine(s.Client, "dropped.txt"));
        File.WriteAllText(Path.Combine(s.Client, "data", "about.txt"), "second");
        s.Publish("1.1.0");
        // Null options: the update asks about no entries, and since the first install made none,
        // none may appear afterwards.
        string version = await s.InstallAsync(null);

        Assert.Equal("1.1.0", version);
        Assert.Equal("second", File.ReadAllText(Path.Combine(s.Location, "data", "about.txt")));
        Assert.False(File.Exists(Path.Combine(s.Location, "dropped.txt")));
        Assert.Equal(untouched, File.GetLastWriteTimeUtc(Path.Combine(s.Location, "kept.txt")));
        Assert.False(File.Exists(Desktop(s)));
        Assert.False(File.Exists(Menu(s)));
    }

    [Fact]
    public async Task RepairFetchesEveryFileAgain()
    {
        using var s = new StandIn();
        s.Publish("1.0.0");
        await s.InstallAsync(new Integration.Options(false, false));
        // Damage a file while the installed manifest still claims the release's hash for it.
        File.WriteAllText(Path.Combine(s.Location, "data", "about.txt"), "damaged");
        var old = MarkOld(Path.Combine(s.Location, "kept.txt"));

        // force: true makes this a repair, so even the untouched kept.txt is written again and
        // loses its backdated time.
        await s.InstallAsync(null, force: true);

        Assert.Equal("first", File.ReadAllText(Path.Combine(s.Location, "data", "about.txt")));
        Assert.NotEqual(old, File.GetLastWriteTimeUtc(Path.Combine(s.Location, "kept.txt")));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task UninstallRemovesTheInstallAndItsEntriesAndTheDataOnlyWhenAsked(bool removeData)
    {
        using var s = new StandIn();
        s.Publish("1.0.0");
        await s.InstallAsync(new Integration.Options(true, true));
        // Player data in the data folder; whether it survives shows if removeData was honoured.
        Directory.CreateDirectory(Host.DorridexData);
        File.WriteAllText(Path.Combine(Host.DorridexData, "accounts.json"), "{}");

        await new Engine(new Progress<Report>()).UninstallAsync(s.Location, removeData, CancellationToken.None);

        Assert.False(Directory.Exists(s.Location));
        Assert.False(File.Exists(Desktop(s)));
        Assert.False(File.Exists(Menu(s)));
        // The data folder stays exactly when removeData is false.
        Assert.Equal(!removeData, Directory.Exists(Host.DorridexData));
    }

    [Fact]
    public async Task FailuresEndInTheirOwnErrors()
    {
        // Nothing is published yet, so the repo has no manifest for this platform.
        using var s = new StandIn();

        // Nothing published for this platform.
        var ex = await Assert.ThrowsAsync<InstallerException>(() => s.InstallAsync(null));
        Assert.Equal(Strings.Get("Err.NoRelease", Host.Rid), ex.Message);

        // A package that contradicts its manifest.
        s.Publish("1.0.0");
        string manifest = Path.Combine(s.Repo, "Updates", "Launcher", Host.Rid, "manifest.json");
        string sha1 = Engine.Sha1(Path.Combine(s.Client, "kept.txt"));
        // Swap kept.txt's real hash for a different 40-digit one, so the downloaded file no longer
        // matches and the error names that file.
        File.WriteAllText(manifest, File.ReadAllText(manifest).Replace(sha1, new string('0', 40)));
        ex = await Assert.ThrowsAsync<InstallerException>(() => s.InstallAsync(null));
        Assert.Equal(Strings.Get("Err.Hash", "kept.txt"), ex.Message);

        // A manifest path that climbs out of the install folder.
        File.WriteAllText(manifest, """{ "version": "1.0.0", "files": [ { "path": "../evil", "sha1": "00" } ] }""");
        ex = await Assert.ThrowsAsync<InstallerException>(() => s.InstallAsync(null));
        Assert.Equal(Strings.Get("Err.BadManifest", "unsafe path '../evil'"), ex.Message);

        // A token cancelled before the start must end in a cancellation, not an
        // InstallerException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => s.InstallAsync(null, ct: new CancellationToken(true)));
        // None of the four failed attempts left an install folder behind.
        Assert.False(Directory.Exists(s.Location));
    }

    /// <summary>
    /// Sets a fixed UTC write time far in the past and returns it for later comparison.
    /// </summary>
    private static DateTime MarkOld(string file)
    {
        var old = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        File.SetLastWriteTimeUtc(file, old);
        return old;
    }
}
