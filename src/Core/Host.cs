using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace Dorridex.Installer.Core;

public static class Host
{
    public static bool IsWindows => OperatingSystem.IsWindows();
    public static bool IsMac     => OperatingSystem.IsMacOS();
    public static bool IsLinux   => OperatingSystem.IsLinux();

    /// <summary>The identifier that the manifest lists the clients with.</summary>
    public static string Rid => (IsWindows ? "win" : IsMac ? "osx" : "linux") + "-" +
        (IsWindows || RuntimeInformation.OSArchitecture != Architecture.Arm64 ? "x64" : "arm64");

    public static string LauncherExe => IsWindows ? "Dorridex.exe" : "Dorridex";
    public static string SetupExe    => IsWindows ? "Updater.exe" : "GallaVan";

    /// <summary>The player's home.</summary>
    public static string Home =>
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    /// <summary>Where the client keeps its data on every system.</summary>
    public static string DorridexData =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                     "Microsoft", "Game", "Dorridex");

    /// <summary>Where a fresh install goes when nothing else has been chosen.</summary>
    public static string DefaultLocation => IsWindows
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                       "Programs", "Dorridex")
        : IsMac
        ? Path.Combine(CanWrite("/Applications") ? "/Applications" : Path.Combine(Home, "Applications"), "Dorridex.app")
        : Path.Combine(XdgDataHome, "Dorridex");

    public static string XdgDataHome =>
        Environment.GetEnvironmentVariable("XDG_DATA_HOME") is { } s && !string.IsNullOrWhiteSpace(s) ? s
                                                                                : Path.Combine(Home, ".local", "share");

    /// <summary>The folder where the manifest and the files of the client live.</summary>
    public static string FilesDir(string location) => IsMac
        ? Path.Combine(location, "Contents", "MacOS")
        : location;

    /// <summary>
    /// The installation folder as shown to the player, full and without a trailing separator.
    /// On macOS the player may pick either the .app bundle or the folder that contains it.
    /// </summary>
    public static string NormalizeLocation(string path)
    {
        // Surrounding quotes and spaces from pasted paths are removed, and trailing separators are
        // dropped so paths compare equal.
        path = Path.GetFullPath(path.Trim().Trim('"')).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (IsMac)
        {
            if (path.EndsWith("/Contents/MacOS", StringComparison.Ordinal))
                return Path.GetDirectoryName(Path.GetDirectoryName(path))!;
            if (!path.EndsWith(".app", StringComparison.OrdinalIgnoreCase))
                return Path.Combine(path, "Dorridex.app");
        }
        return path;
    }

    public static bool IsInstalled(string location) =>
        File.Exists(Path.Combine(FilesDir(location), LauncherExe));

    /// <summary>An existing installation, looking first where this setup registered it.</summary>
    public static string? FindExisting()
    {
        var candidates = new List<string>();
        if (IsWindows)
        {
            var reg = Integration.RegisteredLocation();
            if (reg is not null) candidates.Add(reg);
        }
        candidates.Add(DefaultLocation);
        if (IsWindows)
            candidates.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Dorridex"));
        if (IsMac)
        {
            candidates.Add("/Applications/Dorridex.app");
            candidates.Add(Path.Combine(Home, "Applications", "Dorridex.app"));
        }
        // Order matters: the registered location wins over the defaults.
        return candidates.FirstOrDefault(IsInstalled);
    }

    public static bool CanWrite(string dir)
    {
        try
        {
            string probe = dir;
            // For a folder that does not exist yet, the nearest existing parent is tested, since
            // that is where it would be created.
            while (!Directory.Exists(probe))
            {
                string? up = Path.GetDirectoryName(probe);
                if (up is null || up == probe) return false;
                probe = up;
            }
            // The process id keeps parallel probes from colliding on the same file name.
            string file = Path.Combine(probe, $".dorridex-write-{Environment.ProcessId}");
            File.WriteAllText(file, "");
            File.Delete(file);
            return true;
        }
        catch { return false; }
    }

    public static bool IsElevated
    {
        get
        {
            // Outside Windows only the root user name counts as elevated.
            if (!IsWindows) return Environment.UserName == "root";
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }

    /// <summary>Starts this program again asking for rights.</summary>
    public static bool RelaunchElevated(IEnumerable<string> args)
    {
        if (!IsWindows) return false;
        string? exe = Environment.ProcessPath;
        if (exe is null) return false;
        try
        {
            var psi = new ProcessStartInfo(exe)
            {
                UseShellExecute = true,
                Verb = "runas",
                Arguments = string.Join(' ', args.Select(Quote))
            };
            Process.Start(psi);
            return true;
        }
        catch { return false; }
    }

    // Backslashes are doubled where they precede a quote or the closing quote, so they stay
    // literal and do not escape it.
    public static string Quote(string a) =>
        a.Length > 0 && !a.Any(c => char.IsWhiteSpace(c) || c == '"') ? a
            : "\"" + System.Text.RegularExpressions.Regex.Replace(a, @"(\\*)(""|\z)",
                m => m.Groups[1].Value + m.Groups[1].Value + (m.Groups[2].Length > 0 ? "\\\"" : "")) + "\"";

    /// <summary>Opens the launcher of an installation as the player would open it from among other programs.</summary>
    public static void StartLauncher(string location)
    {
        string exe = Path.Combine(FilesDir(location), LauncherExe);
        if (IsWindows)
        {
            if (IsElevated)
            {
                // A program started from here would inherit the admin rights; handing it over
                // to explorer starts it as the player, without them.
                Process.Start(new ProcessStartInfo("explorer.exe") { ArgumentList = { exe }, UseShellExecute = false });
            }
            else Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = FilesDir(location) });
        }
        else if (IsMac)
        {
            // open starts the .app bundle, not the binary inside.
            Process.Start(new ProcessStartInfo("open") { ArgumentList = { location }, UseShellExecute = false });
        }
        else
        {
            Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = location });
        }
    }

    /// <summary>Runs a program and returns its exit code; -1 on error instead of throwing.</summary>
    public static int Run(string file, params string[] args)
    {
        try
        {
            var psi = new ProcessStartInfo(file)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
            };
            foreach (string arg in args) psi.ArgumentList.Add(arg);
            using var p = Process.Start(psi);
            if (p is null) return -1;
            // Both streams are drained at the same time, in the background, so a full pipe cannot
            // block the child and the wait below keeps its limit.
            _ = p.StandardOutput.ReadToEndAsync();
            _ = p.StandardError.ReadToEndAsync();
            p.WaitForExit(60000);
            // After 60 seconds a process still running reports -1.
            return p.HasExited ? p.ExitCode : -1;
        }
        catch { return -1; }
    }

    /// <summary>
    /// The processes that belong to this installation's launcher and not to another folder.
    /// The caller has to dispose what it gets.
    /// </summary>
    public static List<Process> RunningLaunchers(string location)
    {
        string wanted = Path.GetFullPath(Path.Combine(FilesDir(location), LauncherExe));
        var found = new List<Process>();
        foreach (var p in Process.GetProcessesByName("Dorridex"))
        {
            try
            {
                // MainModule can throw for processes of other users; those are skipped.
                string? exe = p.MainModule?.FileName;
                if (exe is not null && string.Equals(Path.GetFullPath(exe), wanted,
                                                     IsWindows ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
                { found.Add(p); continue; }
            }
            catch { }
            p.Dispose();
        }
        return found;
    }
}
