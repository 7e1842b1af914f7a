/*
 * Fetches and checks the release manifest for the running platform. GetLatestAsync builds URLs
 * from Raw, which is the environment override or a built-in default, and requests the platform
 * manifest through the shared Http client. On Windows it falls back to the legacy root manifest
 * and package when the platform manifest is missing. Manifest.Parse turns the JSON into a version,
 * an optional platform and path/SHA-1 pairs. Failures reach callers as InstallerException with a
 * localized message, and a success comes back as a RemoteRelease holding the parsed manifest, the
 * raw JSON and the matching package URL.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Dorridex.Installer.Core;

/// <summary>Тонкая обёртка над репозиторием релизов. Один общий HttpClient с таймаутами.</summary>
public static class Sources
{
    // GALLAVAN_UPDATES_URL points the setup at another copy of the release repository.
    private static string Raw => Environment.GetEnvironmentVariable("GALLAVAN_UPDATES_URL") is { Length: > 0 } url
        ? url : "https://updates.example/client/-/raw/main/";

    public static string LegacyManifestUrl => Raw + "Updates/Launcher/manifest.json?ref_type=heads";
    public static string LegacyPackageUrl => Raw + "Download/Launcher/Dorridex.zip?ref_type=heads";

    public static string ManifestUrl(string rid) =>
        $"{Raw}Updates/Launcher/{rid}/manifest.json?ref_type=heads";

    /// <summary>
    /// The case-sensitive prefix picks the archive type: a rid of "win-x64" gets Dorridex.zip,
    /// while "linux-x64" or "Win-x64" gets Dorridex.tar.gz.
    /// </summary>
    public static string PackageUrl(string rid) => rid.StartsWith("win", StringComparison.Ordinal)
        ? $"{Raw}Download/Launcher/{rid}/Dorridex.zip?ref_type=heads"
        : $"{Raw}Download/Launcher/{rid}/Dorridex.tar.gz?ref_type=heads";

    public static readonly HttpClient Http = CreateClient();

    private static HttpClient CreateClient()
    {
        // The overall timeout is infinite, so only connection setup is limited to 20 seconds, and
        // each request otherwise ends only when its caller's token cancels it.
        var c = new HttpClient(new SocketsHttpHandler
        {
            AutomaticDecompression = DecompressionMethods.All,
            ConnectTimeout = TimeSpan.FromSeconds(20)
        }) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
        c.DefaultRequestHeaders.UserAgent.ParseAdd("GallaVan/1.0");
        return c;
    }

    /// <summary>
    /// Пробует платформо-специфичный manifest (Updates/Launcher/&lt;rid&gt;/...); если его нет — падает
    /// на legacy-корень (только для Windows). Таймаут 30 с, пробросит OperationCanceled.
    /// </summary>
    public static async Task<RemoteRelease> GetLatestAsync(CancellationToken ct)
    {
        var rid = Host.Rid;
        // The 30-second limit covers both manifest requests together, and it fires as cancellation
        // just like the caller's own token.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(30));

        var json = await TryGetStringAsync(ManifestUrl(rid), timeout.Token);
        // The package URL is paired with the manifest that was actually found, so the legacy
        // branch replaces both.
        var package = PackageUrl(rid);

        // On other platforms, a missing platform manifest goes straight to the no-release error.
        if (json is null && Host.IsWindows)
        {
            json = await TryGetStringAsync(LegacyManifestUrl, timeout.Token);
            package = LegacyPackageUrl;
        }

        if (json is null)
            throw new InstallerException(Strings.Get("Err.NoRelease", rid));

        Manifest manifest;
        // JSON errors and the FormatException for unsafe paths are both rewrapped here, so callers
        // see only InstallerException.
        try { manifest = Manifest.Parse(json); }
        catch (Exception ex) { throw new InstallerException(Strings.Get("Err.BadManifest", ex.Message)); }
        // This also catches a manifest with no "files" array, or one whose entries were all
        // dropped during parsing.
        if (manifest.Files.Count == 0)
            throw new InstallerException(Strings.Get("Err.BadManifest", "empty file list"));

        return new RemoteRelease(manifest, json, package);
    }

    private static async Task<string?> TryGetStringAsync(string url, CancellationToken ct)
    {
        using var res = await Http.GetAsync(url, ct);
        // Only 404 maps to null; any other error status throws from EnsureSuccessStatusCode and
        // skips the legacy fallback.
        if (res.StatusCode == System.Net.HttpStatusCode.NotFound) return null;
        res.EnsureSuccessStatusCode();
        var s = await res.Content.ReadAsStringAsync(ct);
        return s.TrimStart().StartsWith('{') ? s : null; // не-manifest = ошибка прокси/маршрута
    }
}

public sealed record RemoteRelease(Manifest Manifest, string Json, string PackageUrl);

/// <summary>Манифест релиза: версия, платформа и список файлов.</summary>
public sealed class Manifest
{
    /// <summary>Все файлы приложения с SHA-1; пути через '/'.</summary>
    public List<(string Path, string Sha1)> Files { get; init; } = new();
    /// <summary>Версия пакета.</summary>
    public string Version { get; init; } = "";
    public string? Platform { get; init; }

    public static Manifest Parse(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;

        var files = new List<(string, string)>();
        if (root.TryGetProperty("files", out var f) && f.ValueKind == JsonValueKind.Array)
        {
            foreach (var e in f.EnumerateArray())
            {
                var path = e.TryGetProperty("path", out var p) ? p.GetString() : null;
                var sha1 = e.TryGetProperty("sha1", out var s) ? s.GetString() : null;
                // Entries with a missing or blank path or hash are dropped without error, while
                // duplicate paths are kept.
                if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(sha1)) continue;
                // Normalizing first lets the checks below see Windows-style paths, so "..\\bin"
                // becomes "../bin" and is rejected.
                path = path.Replace('\\', '/');
                // Absolute paths, paths that begin with a drive such as "C:" and any ".." segment
                // are rejected for the whole manifest, not skipped, so no entry can point outside
                // the install folder.
                if (path.StartsWith('/') || (path.Length > 1 && path[1] == ':') || path.Split('/').Any(x => x == ".."))
                    throw new FormatException($"unsafe path '{path}'");
                files.Add((path, sha1));
            }
        }

        // A missing or null version becomes the empty string, and a missing platform stays null.
        return new Manifest {
            Version = root.TryGetProperty("version", out var v) ? v.GetString() ?? "" : "",
            Platform = root.TryGetProperty("platform", out var pl) ? pl.GetString() : null,
            Files = files,
        };
    }

    public static Manifest? TryLoad(string? file)
    {
        // A null path, an absent file, or a read or parse failure all yield null rather than an
        // exception.
        try { return file is { } && File.Exists(file) ? Parse(File.ReadAllText(file)) : null; }
        catch { return null; }
    }
}

public sealed class InstallerException : Exception
{
    public InstallerException(string message) : base(message)
    {
    }
}
