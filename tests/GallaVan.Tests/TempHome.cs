using Xunit;

// Several tests point HOME and the XDG folders elsewhere; process-wide variables rule out running
// them side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
// The tests run the Linux branches: file modes, .desktop entries, /proc.
[assembly: System.Runtime.Versioning.SupportedOSPlatform("linux")]

namespace Dorridex.Installer.Tests;

/// <summary>Points HOME and the XDG folders at a fresh temporary folder, and back on Dispose.</summary>
public sealed class TempHome : IDisposable
{
    private static readonly string[] Vars = ["HOME", "XDG_DATA_HOME", "XDG_CONFIG_HOME"];
    private readonly Dictionary<string, string?> _saved = Vars.ToDictionary(v => v, Environment.GetEnvironmentVariable);

    public string Root { get; } = Directory.CreateTempSubdirectory("gallavan-test-").FullName;

    public TempHome()
    {
        Environment.SetEnvironmentVariable("HOME", Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
    }

    public void Dispose()
    {
        foreach (var (name, value) in _saved) Environment.SetEnvironmentVariable(name, value);
        Directory.Delete(Root, true);
    }
}
