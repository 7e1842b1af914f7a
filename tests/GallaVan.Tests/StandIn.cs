/*
 * Each instance builds a client folder holding a launcher, data/about.txt and kept.txt, serves a
 * repo under the same home on a free port and points GALLAVAN_UPDATES_URL at it. Publish lays out
 * a release there and InstallAsync installs it into Location. Dispose stops the server, clears the
 * variable and deletes the home, so instances must not overlap.
 */
using System.Net;
using Dorridex.Installer.Core;
using UpdateServer;

namespace Dorridex.Installer.Tests;

/// <summary>
/// A temporary home with a client folder, published to and served by the release-server stand-in
/// that GALLAVAN_UPDATES_URL points the setup at.
/// </summary>
public sealed class StandIn : IDisposable
{
    /// <summary>
    /// As a field initializer this runs before the constructor, so HOME and the XDG folders already
    /// point at the temporary root.
    /// </summary>
    private readonly TempHome _home = new();
    private readonly HttpListener _server;

    public string Root => _home.Root;
    public string Client => Path.Combine(Root, "client");
    public string Repo => Path.Combine(Root, "repo");
    /// <summary>The default install location under this home.</summary>
    public string Location => Path.Combine(Root, "data", "Dorridex");

    public StandIn()
    {
        Directory.CreateDirectory(Path.Combine(Client, "data"));
        File.WriteAllText(Path.Combine(Client, Host.LauncherExe), "#!/bin/sh\n");
        // 0b111_101_101 is rwxr-xr-x.
        File.SetUnixFileMode(Path.Combine(Client, Host.LauncherExe), (UnixFileMode)0b111_101_101);
        File.WriteAllText(Path.Combine(Client, "data", "about.txt"), "first");
        File.WriteAllText(Path.Combine(Client, "kept.txt"), "same");
        (_server, string url) = ReleaseRepository.Serve(Repo, 0);
        Environment.SetEnvironmentVariable("GALLAVAN_UPDATES_URL", url);
    }

    public void Publish(string version) => ReleaseRepository.Publish(Client, version, Repo);

    public Task<string> InstallAsync(Integration.Options? options, bool force = false, CancellationToken ct = default) =>
        new Engine(new Progress<Report>()).InstallAsync(Location, options, null, force, ct);

    public void Dispose()
    {
        _server.Stop();
        Environment.SetEnvironmentVariable("GALLAVAN_UPDATES_URL", null);
        _home.Dispose();
    }
}
