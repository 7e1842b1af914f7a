using System.Diagnostics;
using System.IO.Compression;
using System.Formats.Tar;
using System.Security.Cryptography;

namespace Dorridex.Installer.Core;

/// <summary>
/// Value is a fraction of the whole job; Report clamps it to 0..1 before it reaches the listener.
/// </summary>
public readonly record struct Report(double Value, string Status, string? Detail = null);

/// <summary>
/// Installs, updates and removes the client. It replaces files one by one and never clears out
/// the folder: the launcher and the updater live in it and may still be in use.
/// </summary>
public sealed class Engine(IProgress<Report> progress)
{
    private const string ManifestFile = "manifest.json";

    private void Report(double v, string key, string? detail = null) =>
        progress.Report(new Report(Math.Clamp(v, 0, 1), Strings.Get(key), detail));

    public async Task<string> InstallAsync(string location, Integration.Options? integration,
                                           int? waitPid, bool force, CancellationToken ct)
    {
        string files  = Host.FilesDir(location);
        // The process id keeps two setups running at once from sharing or deleting each other's
        // temp folder.
        string temp   = Path.Combine(Path.GetTempPath(), $"gallavan-{Environment.ProcessId}");
        try
        {
            Report(0.01, "Step.Checking");
            var release = await Sources.GetLatestAsync(ct);
            var remote  = release.Manifest;

            Manifest? local = Manifest.TryLoad(Path.Combine(files, ManifestFile));

            Report(0.04, "Step.Comparing");
            // Only what changed or is missing or broken gets replaced.
            var needed = await Task.Run(() => remote.Files
                   .Where(f => !IsSetup(f.Path) && IsWithin(files, f.Path))
                   .Where(f =>
                    {
                       ct.ThrowIfCancellationRequested();
                       string path = Path.Combine(files, f.Path);
                       // A file that cannot be hashed because it is missing counts as needed, and
                       // so does every file when force is set.
                       return force || !File.Exists(path) || !Sha1(path).Equals(f.Sha1, StringComparison.OrdinalIgnoreCase);
                   })
                   .ToList(), ct);

            string extracted = Path.Combine(temp, "pkg");
            if (needed.Count > 0)
            {
                Directory.CreateDirectory(temp);
                // The archive name must keep the extension, because Extract picks zip or tar.gz by
                // how the name ends.
                string archive = Path.Combine(temp, release.PackageUrl.Contains(".tar.gz") ? "Dorridex.tar.gz" : "Dorridex.zip");
                await DownloadAsync(release.PackageUrl, archive, 0.05, 0.75, ct);

                Report(0.76, "Step.Extracting");
                await Task.Run(() => Extract(archive, extracted), ct);

                // The manifest says what the archive must contain; anything else means the
                // server handed over a package that contradicts the manifest.
                foreach (var (p, sha) in needed)
                {
                    ct.ThrowIfCancellationRequested();
                    string src = Path.Combine(extracted, p);
                    if (!File.Exists(src)) throw new InstallerException(Strings.Get("Err.Missing", p));
                    if (!Sha1(src).Equals(sha, StringComparison.OrdinalIgnoreCase))
                        throw new InstallerException(Strings.Get("Err.Hash", p));
                }
            }

            // Download and verification come before the wait, so the launcher is only asked to
            // close once a complete package is ready.
            await WaitForLauncherAsync(location, waitPid, ct);
            ct.ThrowIfCancellationRequested();
            EnsureWritable(files);

            Directory.CreateDirectory(files);
            // Leftover .old and .new files from an earlier run are removed before new ones are
            // made; a .old that is still locked stays until a later run.
            CleanupOld(files);

            for (int i = 0; i < needed.Count; i++)
            {
                var (rel, _) = needed[i];
                // Copying fills 0.82 to 0.94; with 10 files the fifth reports 0.82 + 0.12 * 4 / 10
                // = 0.868. The Max guards an empty list.
                Report(0.82 + 0.12 * i / Math.Max(1, needed.Count), "Step.Copying", rel);
                await ReplaceFileAsync(Path.Combine(extracted, rel), Path.Combine(files, rel));
            }

            // Only on a plain upgrade: an uninstall had already removed a reinstall's manifest.
            if (local is not null)
            {
                // Comparison follows the file system: case-insensitive on Windows, exact
                // elsewhere.
                var keep = new HashSet<string>(remote.Files.Select(f => f.Path),
                                               Host.IsWindows ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
                foreach (var (old, _) in local.Files.Where(f => !keep.Contains(f.Path) && !IsSetup(f.Path)
                                                                 && IsWithin(files, f.Path)))
                {
                    // A stale file that cannot be deleted is left behind rather than failing an
                    // install whose new files are already in place.
                    try { File.Delete(Path.Combine(files, old)); } catch { }
                }
            }

            Report(0.95, "Step.Shortcuts");
            InstallSelf(files);
            // The manifest is written last, so a failed run leaves the old manifest and the next
            // run compares against real files again.
            await File.WriteAllTextAsync(Path.Combine(files, ManifestFile), release.Json);

            if (integration is not null) Integration.Apply(location, remote.Version, integration);
            else Integration.Refresh(location, remote.Version);

            Report(1, needed.Count == 0 ? "Step.UpToDate" : "Step.Finishing");
            return remote.Version;
        }
        catch (HttpRequestException ex) { throw new InstallerException(Strings.Get("Err.Network", ex.Message)); }
        finally
        {
            // Cleanup failure is ignored so it never hides the result or the exception of the
            // install itself.
            try { if (Directory.Exists(temp)) Directory.Delete(temp, true); } catch { }
        }
    }

    /// <summary>
    /// The setup's own files are never replaced by the package; InstallSelf handles the setup copy
    /// instead.
    /// </summary>
    private static bool IsSetup(string path) =>
        path.Equals("Updater.exe", StringComparison.OrdinalIgnoreCase)
        || path.Equals("GallaVan", StringComparison.Ordinal);

    /// <summary>Whether a manifest path resolves to a location below the given folder.</summary>
    private static bool IsWithin(string root, string rel)
    {
        string baseDir = Path.GetFullPath(root);
        // The trailing separator stops a sibling such as "Dorridex2" from passing as inside
        // "Dorridex".
        if (!Path.EndsInDirectorySeparator(baseDir)) baseDir += Path.DirectorySeparatorChar;
        // GetFullPath resolves ".." segments, so a manifest path that climbs out of the folder
        // fails the prefix check.
        string full = Path.GetFullPath(Path.Combine(baseDir, rel));
        return full.StartsWith(baseDir, Host.IsWindows ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
    }

    /// <summary>
    /// Waits for the launcher of this installation to exit: first for the given process,
    /// then by watching the process table, for up to 30 seconds.
    /// </summary>
    private async Task WaitForLauncherAsync(string location, int? pid, CancellationToken ct)
    {
        // The deadline starts before the pid wait, so both stages together stay within about 30
        // seconds.
        var deadline = DateTime.UtcNow.AddSeconds(30);
        if (pid is { } p)
        {
            try
            {
                using var proc = Process.GetProcessById(p);
                Report(0.8, "Step.WaitingLauncher");
                using var waitCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                waitCts.CancelAfter(TimeSpan.FromSeconds(30));
                await proc.WaitForExitAsync(waitCts.Token);
            }
            catch (ArgumentException) { }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { }
        }

        while (true)
        {
            var running = Host.RunningLaunchers(location);
            if (running.Count == 0) return;
            // The found processes are only counted, so they are released straight away.
            foreach (var x in running) x.Dispose();
            if (DateTime.UtcNow > deadline) throw new InstallerException(Strings.Get("Err.Running"));
            Report(0.8, "Step.WaitingLauncher");
            await Task.Delay(500, ct);
        }
    }

    private static void EnsureWritable(string dir)
    {
        if (Host.CanWrite(dir)) return;
        throw new NoAccessException(dir);
    }

    /// <summary>
    /// Copies over a file that may be in use: into a temp file in the same folder first
    /// (a move within one volume is atomic), then over the target. On Windows a file that is
    /// still running refuses to be overwritten but can be renamed, so that is the fallback.
    /// For anything else we simply wait for it to be released.
    /// </summary>
    private static async Task ReplaceFileAsync(string src, string dst)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
        // Staging beside the target keeps the final move on one volume.
        string staged = dst + ".new";
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                File.Copy(src, staged, true);
                try { File.Move(staged, dst, true); }
                catch (Exception e) when ((e is IOException or UnauthorizedAccessException) && Host.IsWindows
                    && File.Exists(dst))
                {
                    string old = dst + ".old";
                    // Only one .old is kept per file; a previous one is deleted first, which fails
                    // and retries if it is still locked.
                    if (File.Exists(old)) File.Delete(old);
                    File.Move(dst, old);
                    File.Move(staged, dst);
                }
                // Keep whatever mode the file had (the launchers need the executable bit).
                if (!Host.IsWindows)
                {
                    try { File.SetUnixFileMode(dst, File.GetUnixFileMode(src)); } catch { }
                }
                return;
            }
            catch (Exception e) when ((e is IOException or UnauthorizedAccessException) && attempt < 20)
            {
                // No token here: a file half replaced is worse than a late cancellation.
                await Task.Delay(250);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                try { File.Delete(staged); } catch { }
                throw new InstallerException(Strings.Get("Err.Locked", Path.GetFileName(dst)));
            }
        }
    }

    private static void CleanupOld(string dir)
    {
        try
        {
            foreach (string old in Directory.EnumerateFiles(dir, "*.old", SearchOption.AllDirectories))
                try { File.Delete(old); } catch { }
            foreach (string staged in Directory.EnumerateFiles(dir, "*.new", SearchOption.AllDirectories))
                try { File.Delete(staged); } catch { }
        }
        catch { }
    }

    /// <summary>Keeps a copy of the setup inside the install folder, so Settings → Apps can remove the program.</summary>
    private static void InstallSelf(string files)
    {
        string? self = Environment.ProcessPath;
        // Under "dotnet" the process path is the host, not the setup, so there is nothing to copy.
        if (self is null || Path.GetFileNameWithoutExtension(self)
                              .Equals("dotnet", StringComparison.OrdinalIgnoreCase)) return;
        string dest = Path.Combine(files, Host.SetupExe);
        if (Path.GetFullPath(self).Equals(Path.GetFullPath(dest),
                                          Host.IsWindows ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)) return;
        try
        {
            // An identical copy is left alone, which also avoids touching it while it may be
            // running.
            if (File.Exists(dest) && Sha1(dest) == Sha1(self)) return;
            File.Copy(self, dest + ".new", true);
            File.Move(dest + ".new", dest, true);
            Integration.MakeExecutable(dest);
        }
        catch { }
    }

    private async Task DownloadAsync(string url, string dest, double from, double to, CancellationToken ct)
    {
        Report(from, "Step.Downloading");
        using var res = await Sources.Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        res.EnsureSuccessStatusCode();
        long total = res.Content.Headers.ContentLength ?? -1;
        await using var input  = await res.Content.ReadAsStreamAsync(ct);
        await using var output = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024,
                                                useAsync: true);

        var buf = new byte[64 * 1024];
        long read = 0;
        var sw = Stopwatch.StartNew();
        // A stalled download is a broken connection rather than a user cancellation,
        // so it gets its own error.
        using var idle = CancellationTokenSource.CreateLinkedTokenSource(ct);
        while (true)
        {
            // The idle timer is reset before every read, so the 60 seconds measure one stalled
            // read, not the whole download.
            idle.CancelAfter(TimeSpan.FromSeconds(60));
            int n;
            try { n = await input.ReadAsync(buf, idle.Token); }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            { throw new HttpRequestException("timeout"); }
            if (n == 0) break;
            await output.WriteAsync(buf.AsMemory(0, n), ct);
            read += n;
            // Progress is throttled to about ten reports per second.
            if (sw.ElapsedMilliseconds > 100)
            {
                sw.Restart();
                string detail = total > 0 ? Strings.Get("Bytes", Size(read), Size(total)) : Size(read);
                // Without a length the bar sits at the middle of its range.
                double f = total > 0 ? (double)read / total : 0.5;
                progress.Report(new Report(from + (to - from) * f, Strings.Get("Step.Downloading"), detail));
            }
        }
    }

    private static string Size(long bytes) => bytes < 1 << 20
        ? $"{bytes / 1024.0:0} KB"
        : $"{bytes / 1048576.0:0.0} MB";

    private static void Extract(string archive, string dir)
    {
        // Leftovers from an earlier extraction could otherwise pass the check against the
        // manifest.
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
        Directory.CreateDirectory(dir);
        if (archive.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
        {
            ZipFile.ExtractToDirectory(archive, dir);
            return;
        }
        using var fs = File.OpenRead(archive);
        using var gz = new GZipStream(fs, CompressionMode.Decompress);
        TarFile.ExtractToDirectory(gz, dir, overwriteFiles: true);
    }

    public static string Sha1(string file)
    {
        // Sharing read, write and delete lets files in use by a running launcher still be hashed.
        using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return Convert.ToHexString(SHA1.HashData(fs));
    }

    /// <summary>
    /// Removes the client. Game data under the user profile is kept unless the caller asked
    /// otherwise — it is the player's progress, not part of the install.
    /// </summary>
    public async Task UninstallAsync(string location, bool removeData, CancellationToken ct)
    {
        await WaitForLauncherAsync(location, null, ct);
        if (!Host.CanWrite(location)) throw new NoAccessException(location);

        Report(0.1, "Step.Removing");
        Integration.Remove(location);

        string? self = Environment.ProcessPath;
        // This check ignores case on every system, unlike the other path comparisons here.
        bool selfInside = self is not null
                       && Path.GetFullPath(self).StartsWith(Path.GetFullPath(location), StringComparison.OrdinalIgnoreCase);

        await Task.Run(() =>
        {
            var files = Directory.Exists(location)
                      ? Directory.GetFiles(location, "*", SearchOption.AllDirectories)
                      : [];
            for (int i = 0; i < files.Length; i++)
            {
                if (Host.IsWindows && selfInside
                 && string.Equals(files[i], self, StringComparison.OrdinalIgnoreCase)) continue;
                try { File.Delete(files[i]); } catch { }
                // Progress is reported every 20 files to keep the UI from flooding.
                if (i % 20 == 0)
                    progress.Report(new Report(0.1 + 0.6 * i / Math.Max(1, files.Length),
                                               Strings.Get("Step.Removing"), Path.GetFileName(files[i])));
            }

            if (removeData && Directory.Exists(Host.DorridexData))
            {
                progress.Report(new Report(0.75, Strings.Get("Step.Removing"), Host.DorridexData));
                try { Directory.Delete(Host.DorridexData, true); } catch { }
            }

            // We are the ones inside the folder: a process cannot delete the file it is running
            // from, so the rest is left to a command that outlives this process.
            if (Host.IsWindows && selfInside) ScheduleWindowsCleanup(location);
            else try { Directory.Delete(location, true); } catch { }
        }, CancellationToken.None);

        Report(1, "Step.Finishing");
    }

    private static void ScheduleWindowsCleanup(string location)
    {
        // A quote in the path would break out of the quoted rmdir argument, so no cleanup is
        // scheduled then.
        if (location.Contains('"')) return;
        // The ping to localhost gives this process about three seconds to exit before the folder
        // is removed; the working directory is the temp folder so cmd does not hold the folder
        // open.
        var psi = new ProcessStartInfo("cmd.exe")
        {
            Arguments = "/c ping 127.0.0.1 -n 4 >nul & rmdir /s /q \"" + location + "\"",
            CreateNoWindow = true, UseShellExecute = false,
            WorkingDirectory = Path.GetTempPath(),
        };
        Process.Start(psi);
    }
}

public sealed class NoAccessException(string dir) : Exception(Strings.Get("Err.NoAccess", dir)) { public string Directory { get; } = dir; }
