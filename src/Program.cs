/*
 * Entry point. It parses the arguments into the shared Options before starting Avalonia, because
 * App reads Program.Options when it creates the main window, and it returns 0 once the desktop
 * lifetime ends.
 */
using Avalonia;

namespace Dorridex.Installer;

internal static class Program
{
    public static Options Options { get; private set; } = new();

    [STAThread]
    public static int Main(string[] args)
    {
        Options = Options.Parse(args);
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        return 0;
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .With(new Avalonia.MacOSPlatformOptions { ShowInDock = true })
            .LogToTrace();
}
