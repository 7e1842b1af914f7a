/*
 * Runs MainWindow on Avalonia's headless platform against a StandIn server and inspects it only
 * through its logical tree, reading TextBlock texts and finding buttons by their localised
 * caption. The window works asynchronously, so tests poll with Until rather than await a result.
 * They cover the maintenance page offering an update, a repair that keeps its footer when the
 * version lookup answers mid-repair, and a non-empty target folder being refused.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Dorridex.Installer.Core;
using Dorridex.Installer.UI;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(Dorridex.Installer.Tests.WindowTests))]

namespace Dorridex.Installer.Tests;

public class WindowTests
{
    /// <summary>
    /// The AvaloniaTestApplication attribute names this class, so the headless runner builds the
    /// app through this method.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    [AvaloniaFact]
    public async Task TheMaintenancePageOfAnOlderInstallOffersTheUpdate()
    {
        using var s = new StandIn();
        s.Publish("1.0.0");
        await s.InstallAsync(new Integration.Options(false, false));
        s.Publish("1.1.0");

        var window = new MainWindow(Options.Parse(["--maintain", "--dir", s.Location]));
        window.Show();
        // Wait for the version lookup to answer before checking the page.
        await Until(() => Texts(window).Contains(Strings.Get("Maint.UpdateAvailable")));

        Assert.Contains(Strings.Get("Maint.Installed", "1.0.0"), Texts(window));
        Assert.Contains(Strings.Get("Maint.Latest", "1.1.0"), Texts(window));
        Assert.NotNull(ButtonOf(window, "Maint.Update"));
        window.Close();
    }

    [AvaloniaFact]
    public async Task ARepairStartedBeforeTheVersionLookupAnswersKeepsItsFooter()
    {
        using var s = new StandIn();
        s.Publish("1.0.0");
        await s.InstallAsync(new Integration.Options(false, false));
        s.Publish("1.1.0");
        // The repair waits for this process to exit, so it is still on its page when the lookup answers.
        using var running = System.Diagnostics.Process.Start("sleep", "30");

        // --wait gets the pid of the sleep process, which keeps the repair waiting.
        var window = new MainWindow(Options.Parse(["--maintain", "--dir", s.Location, "--wait", running.Id.ToString()]));
        window.Show();
        // Grab the footer TextBlock while it still shows the placeholder, so the same block can be
        // checked once the lookup fills it in.
        var latest = window.GetLogicalDescendants().OfType<TextBlock>().Single(t => t.Text == Strings.Get("Maint.Latest", "…"));
        ButtonOf(window, "Maint.Repair")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Both must hold together: the lookup has answered and the repair is still waiting on its
        // page.
        await Until(() => latest.Text == Strings.Get("Maint.Latest", "1.1.0")
                          && Texts(window).Contains(Strings.Get("Step.WaitingLauncher")));

        // The late answer must not bring back the Update button over the repair's footer, and
        // Cancel must remain.
        Assert.Null(ButtonOf(window, "Maint.Update"));
        Assert.NotNull(ButtonOf(window, "Cancel"));
        // Ending the process lets the repair carry on to its Finish page.
        running.Kill();
        await Until(() => ButtonOf(window, "Finish") != null);
        window.Close();
    }

    [AvaloniaFact]
    public async Task InstallIntoAFolderOfOtherFilesIsRefused()
    {
        using var s = new StandIn();
        s.Publish("1.0.0");
        string folder = Path.Combine(s.Root, "Documents");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "notes.txt"), "mine");

        var window = new MainWindow(Options.Parse([]));
        window.Show();
        // Wait for the welcome page to show the published version before typing a folder.
        await Until(() => Texts(window).Contains(Strings.Get("Welcome.Version", "1.0.0")));
        window.GetLogicalDescendants().OfType<TextBox>().Single().Text = folder;
        ButtonOf(window, "Install")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        // Checked right after the click with no waiting, so the refusal must be shown at once.
        Assert.Contains(Strings.Get("Err.NotEmpty"), Texts(window));
        Assert.False(File.Exists(Path.Combine(folder, Host.LauncherExe)));
        window.Close();
    }

    private static List<string?> Texts(Window window) =>
        window.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();

    /// <summary>
    /// Only buttons whose Content is a string can match.
    /// </summary>
    private static Button? ButtonOf(Window window, string key) =>
        window.GetLogicalDescendants().OfType<Button>().FirstOrDefault(b => b.Content as string == Strings.Get(key));

    /// <summary>Lets the window's own work run until the condition holds, for ten seconds at most.</summary>
    private static async Task Until(Func<bool> condition)
    {
        // 200 tries of 50 ms each give the ten seconds.
        for (var i = 0; i < 200 && !condition(); i++) await Task.Delay(50);
        // Checks once more, so running out of time fails the test.
        Assert.True(condition());
    }
}
