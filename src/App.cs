/*
 * Sets up the Avalonia application and its main window. Initialize registers the Fluent theme,
 * makes it follow the system light/dark setting, and adds shared brushes whose values change with
 * that variant. OnFrameworkInitializationCompleted runs after Initialize. It builds the main
 * window from the command-line options that Program has already parsed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;

namespace Dorridex.Installer;

public sealed class App : Application
{
    public override void Initialize()
    {
        Name = "GallaVan";
        // ThemeVariant.Default defers to the operating system, so lookups into the
        // ThemeDictionaries below switch between the light and dark sets when the system theme
        // changes.
        RequestedThemeVariant = ThemeVariant.Default; // sistem teması
        Styles.Add(new FluentTheme());

        // Color.Parse accepts both #RRGGBB and #AARRGGBB. For example "#99000000" is black with
        // alpha 0x99, which is 153 of 255 or about 60% opacity.
        static SolidColorBrush Brush(string hex) => new(Color.Parse(hex));

        // Açık/koyu temaya (sistem temasına) göre değişen ortak fırçalar; tüm pencere aynı
        // anahtarları kullanıyor.
        var light = new ResourceDictionary
        {
            ["SecondaryText"] = Brush("#99000000"),
            ["FooterBrush"] = Brush("#0A000000"),
            ["FooterLine"] = Brush("#14000000"),
            ["CardBrush"] = Brush("#B3FFFFFF"),
            ["CardLine"] = Brush("#0F000000"),
            ["DangerBrush"] = Brush("#C42B1C"),
            ["WarningText"] = Brush("#9D5D00"),
            ["SuccessBrush"] = Brush("#0F7B0F"),
            ["SolidBackground"] = Brush("#F3F3F3"),
        };

        var dark = new ResourceDictionary
        {
            ["SecondaryText"] = Brush("#C5FFFFFF"),
            ["FooterBrush"] = Brush("#26000000"),
            ["FooterLine"] = Brush("#19FFFFFF"),
            ["CardBrush"] = Brush("#0DFFFFFF"),
            ["CardLine"] = Brush("#19FFFFFF"),
            ["DangerBrush"] = Brush("#E5484D"),
            ["WarningText"] = Brush("#FCE100"),
            ["SuccessBrush"] = Brush("#6CCB5F"),
            ["SolidBackground"] = Brush("#202020"),
        };

        // Both variant dictionaries define the same keys, so a brush lookup resolves under either
        // theme. Merging them into the application resources makes them visible to every window.
        var themed = new ResourceDictionary();
        themed.ThemeDictionaries[ThemeVariant.Light] = light;
        themed.ThemeDictionaries[ThemeVariant.Dark] = dark;
        Resources.MergedDictionaries.Add(themed);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
        {
            // Closing the main window ends the process, even if other windows are still open.
            lifetime.ShutdownMode = ShutdownMode.OnMainWindowClose;
            // Program.Main assigns Program.Options before starting the lifetime, so the parsed
            // arguments are already in place here.
            lifetime.MainWindow = new UI.MainWindow(Program.Options);
        }
        base.OnFrameworkInitializationCompleted();
    }
}
