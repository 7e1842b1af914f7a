/*
 * Turns command-line arguments into a mode plus a set of flags, and finds install folders from
 * where the running executable sits. Parse scans the arguments left to right, so a later mode
 * switch overrides an earlier one, and switches that take a value consume the next argument. When
 * there are no arguments at all, a copy named Updater next to the launcher opens in update mode
 * for that folder. OwnLocation returns the executable's own folder only if Core.Host reports an
 * install there.
 */
namespace Dorridex.Installer;

public sealed class Options
{
    public Mode Mode
    {
        get;
        set;
    }

    public string? Dir
    {
        get;
        set;
    }

    public int? WaitPid
    {
        get;
        set;
    }

    public bool NoLaunch
    {
        get;
        set;
    }

    public bool Quiet
    {
        get;
        set;
    }

    public bool Desktop
    {
        get;
        set;
    }

    public bool Menu
    {
        get;
        set;
    }

    public bool Elevated
    {
        get;
        set;
    }

    public string[] Raw
    {
        get;
        set;
    } = [];

    public static Options Parse(string[] args)
    {
        var options = new Options { Raw = args };
        for (var i = 0; i < args.Length; i++)
        {
            // Matching ignores case. Unrecognised arguments are skipped silently, and Mode keeps
            // its default value when no mode switch appears.
            switch (args[i].ToLowerInvariant())
            {
                case "--update": options.Mode = Mode.Update; break;
                case "--maintain": options.Mode = Mode.Maintain; break;
                case "--uninstall": options.Mode = Mode.Uninstall; break;
                case "--install": options.Mode = Mode.Install; break;
                case "--dir": options.Dir = Next(); break;
                // "--wait abc" consumes "abc" but leaves WaitPid null. A trailing "--wait" gets
                // null from Next, so TryParse fails the same way.
                case "--wait": if (int.TryParse(Next(), out var pid)) options.WaitPid = pid; break;
                case "--no-launch": options.NoLaunch = true; break;
                case "--quiet": options.Quiet = true; break;
                case "--desktop": options.Desktop = true; break;
                case "--menu": options.Menu = true; break;
                case "--elevated": options.Elevated = true; break;
            }
            // Next advances the shared loop index, so a value is not read again as a switch. For
            // ["--dir","X","--quiet"], i moves from 0 to 1 inside Next and then to 2 in the loop.
            // At the end of the array it returns null without advancing.
            string? Next() => i + 1 < args.Length ? args[++i] : null;
        }
        // Any argument at all, even an unknown one, turns off this fallback.
        if (args.Length == 0)
        {
            // Eski Updater kopyası: yanındaki Dorridex'ı güncellemeye açıl.
            var legacy = LegacyUpdaterBesideLauncher();
            if (legacy != null)
            {
                options.Mode = Mode.Update;
                options.Dir = legacy;
            }
        }
        return options;
    }

    /// Updater adıyla, kurulu Dorridex'ın yanından çalışıyorsa o klasörü döndürür; böylece
    /// güncelleme modunda açılır.
    private static string? LegacyUpdaterBesideLauncher()
    {
        var exe = Environment.ProcessPath;
        // The comparison ignores both the extension and case, so "Updater.exe" and "updater" both
        // qualify.
        if (exe == null || !Path.GetFileNameWithoutExtension(exe).Equals("Updater", StringComparison.OrdinalIgnoreCase))
            return null;
        var dir = Path.GetDirectoryName(exe)!;
        // The folder counts only if the launcher executable named by Core.Host.LauncherExe sits
        // beside this program.
        return File.Exists(Path.Combine(dir, Core.Host.LauncherExe)) ? dir : null;
    }

    /// Sihirbazın / bakım aracının çalıştığı konum; yalnızca zaten kurulu bir Dorridex'ın
    /// içindeyse döner, değilse null.
    public static string? OwnLocation()
    {
        var exe = Environment.ProcessPath;
        if (exe == null)
            return null;
        // The path is normalized before the check, so the caller gets Host's normalized form
        // rather than the raw process path.
        var dir = Core.Host.NormalizeLocation(Path.GetDirectoryName(exe)!);
        return Core.Host.IsInstalled(dir) ? dir : null;
    }
}
