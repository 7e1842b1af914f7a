using System.Runtime.Versioning;
using Microsoft.Win32;

namespace Dorridex.Installer.Core;

/// <summary>
/// Everything outside the install folder that makes the launcher feel installed: the desktop
/// shortcut, the menu entry and, on Windows, the Apps &amp; features registration.
/// </summary>
public static class Integration
{
    /// <summary>What the player chose on the welcome page or with --desktop / --menu.</summary>
    public sealed record Options(bool DesktopShortcut, bool MenuShortcut);

    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Dorridex";

    /// <summary>A file embedded in the setup, so the setup stays a single file.</summary>
    public static byte[] Resource(string name)
    {
        using var stream = typeof(Integration).Assembly.GetManifestResourceStream(name)
                           ?? throw new FileNotFoundException(name);
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        return copy.ToArray();
    }

    public static void MakeExecutable(string path)
    {
        if (OperatingSystem.IsWindows()) return;
        // The execute bits are added to whatever mode the file has; read and write stay as they are.
        File.SetUnixFileMode(path, File.GetUnixFileMode(path)
            | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
    }

    /// <summary>Creates what the player asked for at the end of an install.</summary>
    public static void Apply(string location, string version, Options options)
    {
        // On macOS the .app bundle in Applications is its own entry.
        if (Host.IsMac) return;
        var (desktop, menu) = ShortcutPaths();
        if (options.DesktopShortcut) WriteShortcut(desktop, location);
        if (options.MenuShortcut) WriteShortcut(menu, location);
        if (OperatingSystem.IsWindows()) Register(location, version);
    }

    /// <summary>
    /// After an update or a repair nobody was asked about shortcuts, so only those the player
    /// still has are rewritten.
    /// </summary>
    public static void Refresh(string location, string version)
    {
        if (Host.IsMac) return;
        var (desktop, menu) = ShortcutPaths();
        Apply(location, version, new Options(File.Exists(desktop), File.Exists(menu)));
    }

    public static void Remove(string location)
    {
        if (Host.IsMac) return;
        var (desktop, menu) = ShortcutPaths();
        // A shortcut folder that does not exist throws on Windows; there is nothing to delete then.
        try { File.Delete(desktop); } catch (DirectoryNotFoundException) { }
        try { File.Delete(menu); } catch (DirectoryNotFoundException) { }
        if (OperatingSystem.IsWindows()) Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, throwOnMissingSubKey: false);
    }

    /// <summary>Where Apply last registered the install; only Windows keeps a registration.</summary>
    public static string? RegisteredLocation()
    {
        if (!OperatingSystem.IsWindows()) return null;
        using var key = Registry.CurrentUser.OpenSubKey(UninstallKey);
        return key?.GetValue("InstallLocation") as string;
    }

    private static (string Desktop, string Menu) ShortcutPaths() => Host.IsWindows
        ? (Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Dorridex.lnk"),
           Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Dorridex.lnk"))
        : (Path.Combine(Host.Home, "Desktop", "Dorridex.desktop"),
           Path.Combine(Host.XdgDataHome, "applications", "Dorridex.desktop"));

    private static void WriteShortcut(string path, string location)
    {
        string files = Host.FilesDir(location);
        string exe = Path.Combine(files, Host.LauncherExe);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        if (Host.IsWindows)
        {
            // Windows has no plain file format for .lnk; WScript.Shell is the built-in way to write
            // one. PowerShell reads single-quoted strings literally, with '' for a quote.
            static string Literal(string s) => "'" + s.Replace("'", "''") + "'";
            Host.Run("powershell.exe", "-NoProfile", "-NonInteractive", "-Command",
                     $"$s = (New-Object -ComObject WScript.Shell).CreateShortcut({Literal(path)}); " +
                     $"$s.TargetPath = {Literal(exe)}; $s.WorkingDirectory = {Literal(files)}; $s.Save()");
            return;
        }
        File.WriteAllText(path, $"""
            [Desktop Entry]
            Type=Application
            Name=Dorridex
            Exec="{exe}"
            Path={location}
            Terminal=false
            Categories=Game;

            """);
        // File managers only start a desktop entry that is marked executable.
        MakeExecutable(path);
    }

    [SupportedOSPlatform("windows")]
    private static void Register(string location, string version)
    {
        string files = Host.FilesDir(location);
        // The setup copy that InstallSelf keeps in the folder does the removing and the changing.
        string setup = Host.Quote(Path.Combine(files, Host.SetupExe));
        using var key = Registry.CurrentUser.CreateSubKey(UninstallKey);
        key.SetValue("DisplayName", "Dorridex");
        key.SetValue("DisplayVersion", version);
        key.SetValue("InstallLocation", location);
        key.SetValue("DisplayIcon", Path.Combine(files, Host.LauncherExe));
        key.SetValue("UninstallString", setup + " --uninstall");
        key.SetValue("QuietUninstallString", setup + " --uninstall --quiet");
        key.SetValue("ModifyPath", setup + " --maintain");
    }
}
