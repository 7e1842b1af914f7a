/*
 * Calls Integration directly inside a TempHome, with nothing installed, to check the Linux
 * .desktop entries: Apply writes only the ones asked for, Refresh rewrites an entry it finds and
 * creates none it does not, and Remove deletes both.
 */
using Dorridex.Installer.Core;
using Xunit;

namespace Dorridex.Installer.Tests;

public class IntegrationTests
{
    [Fact]
    public void LinuxEntriesAreMadeAsAskedRefreshedInPlaceAndRemoved()
    {
        using var home = new TempHome();
        string location = Path.Combine(home.Root, "Dorridex");
        string desktop = Path.Combine(home.Root, "Desktop", "Dorridex.desktop");
        string menu = Path.Combine(home.Root, "data", "applications", "Dorridex.desktop");

        Integration.Apply(location, "1.0.0", new Integration.Options(DesktopShortcut: false, MenuShortcut: true));

        Assert.False(File.Exists(desktop));
        string entry = File.ReadAllText(menu);
        Assert.Contains($"Exec=\"{Path.Combine(location, Host.LauncherExe)}\"", entry);
        Assert.Contains($"Path={location}", entry);

        // Spoil the menu entry so that Refresh's rewrite is visible; the desktop entry is still
        // absent and must stay so.
        File.WriteAllText(menu, "stale");
        Integration.Refresh(location, "1.1.0");

        Assert.False(File.Exists(desktop));
        Assert.Equal(entry, File.ReadAllText(menu));

        Integration.Apply(location, "1.1.0", new Integration.Options(DesktopShortcut: true, MenuShortcut: false));
        // File managers only start an executable entry.
        Assert.True(File.GetUnixFileMode(desktop).HasFlag(UnixFileMode.UserExecute));

        Integration.Remove(location);

        Assert.False(File.Exists(desktop));
        Assert.False(File.Exists(menu));
    }
}
