/*
 * Runs the installer's whole interface inside one fixed-size window, swapping the middle page and
 * the two footer halves as the flow moves on. Start picks the first page from the options, and
 * each page's buttons call the next step. RunInstall and RunUninstall hand the work to an Engine
 * on a background task, feed its Report values to a progress page, and return to the UI thread to
 * show a finished page or an error page whose Retry re-enters the step that failed. The _locked
 * flag and the _cts token are shared by these steps, and the Closing handler reads both.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Dorridex.Installer.Core;

namespace Dorridex.Installer.UI;

/// <summary>
/// The installer's single window. It changes its content as the user moves through the
/// small state machine: welcome -> progress -> done, or maintenance -> uninstall.
///
/// Closing it is blocked while an uninstall runs, and once an install has gone past the point
/// where it can still be cancelled.
/// </summary>
public sealed class MainWindow : Avalonia.Controls.Window
{
    /// <summary>
    /// The options the window was opened with. They are read throughout to pick the mode, quiet and
    /// no-launch behaviour, the process id to wait for, and whether the process already runs
    /// elevated.
    /// </summary>
    private readonly Options _opt;
    /// <summary>
    /// Decoded once from the embedded resource bytes and reused by every Header call, so each
    /// page's logo shares this one bitmap.
    /// </summary>
    private readonly Bitmap _logo;

    /// <summary>
    /// Token source for the install that is running. RunInstall replaces it on every run, and the
    /// Cancel button and the Closing handler cancel through it. Uninstall never sets it.
    /// </summary>
    private CancellationTokenSource _cts;
    /// <summary>
    /// True while closing must be refused. It is set for the whole of an uninstall, and for an
    /// install once reported progress reaches 0.8. Every finish or error path clears it again on
    /// the UI thread.
    /// </summary>
    private bool _locked;

    // The page in the middle and the two halves of the footer. Pages swap the middle; the
    // footer belongs to the window, because its buttons outlive the pages they act on.
    private readonly ContentControl _page = new();
    /// <summary>
    /// Both halves are horizontal rows with 8 units of spacing. The grid below pins the left half
    /// to the left edge and the right half to the right edge.
    /// </summary>
    private readonly StackPanel _footerLeft = Row();
    private readonly StackPanel _footerRight = Row();

    public MainWindow(Options options)
    {
        _opt = options;
        // The resource bytes are wrapped in a MemoryStream because the Bitmap and WindowIcon
        // constructors read from a stream.
        _logo = new Bitmap(new MemoryStream(Integration.Resource("logo.png")));

        Title = Strings.Get("Title");
        Icon = new Avalonia.Controls.WindowIcon(new MemoryStream(Integration.Resource("icon.ico")));
        // The size is fixed and resizing is off, so every page only has to fit this one 620 by 450
        // area.
        Width = 620;
        Height = 450;
        CanResize = false;
        WindowStartupLocation = Avalonia.Controls.WindowStartupLocation.CenterScreen;

        // On Windows 11 ask for Mica behind the window, falling back to no transparency.
        if (OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000))
        {
            // The hints are tried in order, so the platform grants Mica where it can and otherwise
            // settles on None.
            TransparencyLevelHint = new[]
            {
                Avalonia.Controls.WindowTransparencyLevel.Mica,
                Avalonia.Controls.WindowTransparencyLevel.None,
            };
        }

        // Paint the theme's own background behind everything. Without this the window's white
        // surface shows around and under the footer, which reads as the theme failing to load.
        Bind(BackgroundProperty, this.GetResourceObservable("SolidBackground"));
        // Follows the level the platform actually granted. Under Mica the background is cleared so
        // the material shows through. Any other level rebinds the solid theme background, so the
        // window is never transparent without Mica behind it.
        this.GetObservable(ActualTransparencyLevelProperty).Subscribe(new Avalonia.Reactive.AnonymousObserver<Avalonia.Controls.WindowTransparencyLevel>(level =>
        {
            if (level == Avalonia.Controls.WindowTransparencyLevel.Mica)
                Background = Avalonia.Media.Brushes.Transparent;
            else
                Bind(BackgroundProperty, this.GetResourceObservable("SolidBackground"));
        }));

        // A 1-unit border on the top edge only draws the divider line above the footer. The
        // Auto,*,Auto columns push the two button rows to opposite edges with the free space
        // between them.
        var footer = new Border
        {
            Padding = new Avalonia.Thickness(24, 16),
            BorderThickness = new Avalonia.Thickness(0, 1, 0, 0),
            Child = new Grid
            {
                ColumnDefinitions = new Avalonia.Controls.ColumnDefinitions("Auto,*,Auto"),
                Children = { _footerLeft, At(_footerRight, 2) },
            }
        };
        // Bound as resource observables rather than set once, so the footer colours follow the
        // theme resources if they change.
        footer.Bind(Border.BackgroundProperty, footer.GetResourceObservable("FooterBrush"));
        footer.Bind(Border.BorderBrushProperty, footer.GetResourceObservable("FooterLine"));

        // The page row is star-sized and the footer row is Auto, so the footer keeps its natural
        // height at the bottom and the page fills the rest.
        Content = new Grid
        {
            RowDefinitions = new Avalonia.Controls.RowDefinitions("*,Auto"),
            Children =
            {
                new Border { Padding = new Avalonia.Thickness(32, 28, 32, 20), Child = _page },
                footer,
            }
        };
        // The footer is placed in row 1 after construction. The page border stays in the default
        // row 0.
        Grid.SetRow(footer, 1);

        // When the window is not locked, closing goes ahead, and any running install is asked to
        // cancel first. _cts is still null if no install has started, hence the null-conditional
        // call.
        Closing += (_, e) =>
        {
            if (_locked) { e.Cancel = true; return; }
            _cts?.Cancel();
        };
        // The first page is chosen only once the window is open, so the page area is empty until
        // Opened fires.
        Opened += (_, _) => Start();
    }

    // -------- which mode we were opened in --------

    private void Start()
    {
        // location stays null when no directory option was given. Each mode below then falls back
        // along its own chain of candidates.
        string location;
        // A "--dir" that cannot be normalised is shown as an error; Retry leads to the welcome page.
        try { location = _opt.Dir != null ? Host.NormalizeLocation(_opt.Dir) : null; }
        catch (Exception ex) { ShowError(ex.Message, ShowWelcome); return; }
        switch (_opt.Mode)
        {
            // Update tries, in order: the given folder, the folder this installer runs from, an
            // existing install found on the machine, and finally the default location. Integration
            // is null because an update leaves shortcuts as they are.
            case Mode.Update:
                RunInstall(location ?? Options.OwnLocation() ?? Host.FindExisting() ?? Host.DefaultLocation,
                           null, update: true);
                break;
            case Mode.Install:
                // A fresh install uses the given folder or the default one, with the desktop and
                // menu shortcut choices taken straight from the options.
                RunInstall(location ?? Host.DefaultLocation,
                           new Integration.Options(_opt.Desktop, _opt.Menu), update: false);
                break;
            case Mode.Uninstall:
                // With no folder to remove, the window falls back to the welcome page. Quiet mode
                // starts removing at once and keeps user data. Otherwise the confirmation page is
                // shown.
                string existing = location ?? Options.OwnLocation() ?? Host.FindExisting();
                if (existing == null) ShowWelcome();
                else if (_opt.Quiet) RunUninstall(existing, removeData: false);
                else ShowUninstall(existing);
                break;
            default:
                // The maintenance page appears only when the found folder really holds an install.
                // A folder that exists but fails Host.IsInstalled leads to the welcome page.
                string found = location ?? Options.OwnLocation() ?? Host.FindExisting();
                if (found != null && Host.IsInstalled(found)) ShowMaintenance(found);
                else ShowWelcome();
                break;
        }
    }

    // -------- pages --------

    private void ShowWelcome()
    {
        // Starts as a loading placeholder. The LoadVersionAsync callback at the end of this method
        // replaces its text with either the version or a failure message.
        var version = Secondary(Strings.Get("Welcome.VersionLoading"));

        // Prefilled with the default location and freely editable. Whatever is typed is normalised
        // only when Install is clicked.
        var location = new TextBox
        {
            Text = Host.DefaultLocation,
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        var browse = new Button
        {
            Content = Strings.Get("Welcome.Browse"),
            Margin = new Avalonia.Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Stretch,
        };
        var elevation = Small(Strings.Get("Welcome.NoAdmin"));
        elevation.Margin = new Avalonia.Thickness(0, 6, 0, 0);
        var desktop = new CheckBox
        {
            Content = Strings.Get("Welcome.Desktop"),
            IsChecked = true,
        };
        // The same checkbox is labelled as a Start menu entry on Windows and as an application
        // menu entry elsewhere.
        var menu = new CheckBox
        {
            Content = Strings.Get(Host.IsWindows ? "Welcome.StartMenu" : "Welcome.AppMenu"),
            IsChecked = true,
        };

        // The picker result is null when the dialog is cancelled or the chosen folder has no local
        // path, and then the text box is left untouched.
        browse.Click += async (_, _) =>
        {
            var picked = (await StorageProvider.OpenFolderPickerAsync(new Avalonia.Platform.Storage.FolderPickerOpenOptions
            {
                Title = Strings.Get("Welcome.PickFolder"),
                AllowMultiple = false,
            })).FirstOrDefault()?.TryGetLocalPath();
            if (picked == null) return;

            // The chosen folder names the *container*, so the app itself lands one level in;
            // that way the result does not depend on what the person happened to name it.
            if (Host.IsMac)
                picked = System.IO.Path.Combine(picked, "Dorridex.app");
            else if (!System.IO.Path.GetFileName(picked.TrimEnd('/', '\\'))
                                     .Equals("Dorridex", StringComparison.OrdinalIgnoreCase))
                picked = System.IO.Path.Combine(picked, "Dorridex");
            // For example, picking C:\Apps gives C:\Apps\Dorridex. Picking C:\Apps\dorridex\ is
            // kept as it is, because the trailing separator is trimmed and the name comparison
            // ignores case. On a Mac, /Applications becomes /Applications/Dorridex.app.
            location.Text = picked;
        };

        var goRow = new StackPanel { Spacing = 10, Margin = new Avalonia.Thickness(0, 22, 0, 0) };
        // On a Mac the checkboxes are never shown, but they still exist and stay checked, so an
        // install there passes true for both integration options.
        if (Host.IsMac) goRow.Children.Add(Secondary(Strings.Get("Welcome.MacNote")));
        else
        {
            goRow.Children.Add(desktop);
            goRow.Children.Add(menu);
        }

        SetPage(new StackPanel
        {
            Children =
            {
                Header(Strings.Get("Welcome.Title"), Strings.Get("Welcome.Subtitle"), version),
                Label(Strings.Get("Welcome.Location"), new Avalonia.Thickness(0, 28, 0, 8)),
                new Grid
                {
                    ColumnDefinitions = new Avalonia.Controls.ColumnDefinitions("*,Auto"),
                    Children = { location, At(browse, 1) },
                },
                elevation,
                goRow,
            }
        });

        // Accent buttons are default buttons, so pressing Enter on this page starts the install.
        var install = Accent(Strings.Get("Install"));
        install.Click += (_, _) =>
        {
            string dir;
            // A location that cannot be normalised makes the click do nothing, and the page stays
            // as it is.
            try { dir = Host.NormalizeLocation(location.Text ?? ""); }
            catch { return; }

            // Installing *over* something that is not one of ours would clobber it, so that is
            // refused; a folder of ours is simply installed over.
            var others = !Host.IsInstalled(dir) && Directory.Exists(dir)
                         && Directory.EnumerateFileSystemEntries(dir).Any();
            // This is a non-empty folder that is not one of our installs. The error page's Retry
            // rebuilds the welcome page from scratch, with the default location back in the box.
            if (others)
            {
                ShowError(Strings.Get("Err.NotEmpty"), ShowWelcome);
                return;
            }

            // IsChecked is a nullable bool; comparing with true turns an indeterminate null state
            // into false.
            RunInstall(dir, new Integration.Options(
                desktop.IsChecked == true, menu.IsChecked == true), update: false);
        };
        // The left footer half is empty on this page. Cancel simply closes the window, since
        // nothing has started yet.
        SetFooter(new Avalonia.Controls.Control[0], new Avalonia.Controls.Control[] { Plain(Strings.Get("Cancel"), Close), install });
        install.Focus();

        // The task is not awaited, so the page is usable at once and the text changes whenever the
        // lookup ends.
        LoadVersionAsync(v => version.Text = v == null
            ? Strings.Get("Welcome.VersionFailed")
            : Strings.Get("Welcome.Version", v));
    }

    /// <summary>
    /// Never throws. Any failure, including the 20-second timeout, leaves version null, and done is
    /// called once either way. The await resumes on the calling context, so when started from the
    /// UI thread, done runs there and may touch controls.
    /// </summary>
    private async Task LoadVersionAsync(Action<string> done)
    {
        string version = null;
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            version = (await Sources.GetLatestAsync(cts.Token)).Manifest.Version;
        }
        catch { }
        done(version);
    }

    private void ShowMaintenance(string existing)
    {
        // Reads the manifest inside the install's files folder. A missing manifest and an empty
        // version both show the Unknown text.
        string manifestVersion = Manifest.TryLoad(System.IO.Path.Combine(Host.FilesDir(existing), "manifest.json"))?.Version;
        string installed = string.IsNullOrEmpty(manifestVersion) ? Strings.Get("Unknown") : manifestVersion;

        // Shows an ellipsis until the latest version is known.
        var latest = Secondary(Strings.Get("Maint.Latest", "…"));
        // Hidden until a latest version has been fetched. A failed lookup leaves it hidden.
        var status = new TextBlock
        {
            Margin = new Avalonia.Thickness(0, 10, 0, 0),
            FontWeight = Avalonia.Media.FontWeight.SemiBold,
            IsVisible = false,
        };

        // Typed as Control and kept in a variable so that the callback below can test, through its
        // parent, whether this page is still the one shown.
        Avalonia.Controls.Control card = Card(new StackPanel
        {
            Spacing = 4,
            Children =
            {
                Secondary(Strings.Get("Maint.Installed", installed)),
                latest,
                new TextBlock
                {
                    Text = Strings.Get("Maint.Location", existing),
                    TextTrimming = Avalonia.Media.TextTrimming.PathSegmentEllipsis,
                    FontSize = 12,
                    Margin = new Avalonia.Thickness(0, 6, 0, 0),
                }.WithSecondary(),
                status,
            }
        });
        card.Margin = new Avalonia.Thickness(0, 26, 0, 0);

        SetPage(new StackPanel
        {
            Children =
            {
                Header(Strings.Get("Maint.Title"), Strings.Get("Welcome.Subtitle")),
                card,
            }
        });

        // Uninstall leads to the confirmation page first. Repair reinstalls over the same folder
        // with force set, and it does not launch the app afterwards.
        var uninstall = Plain(Strings.Get("Maint.Uninstall"), () => ShowUninstall(existing));
        var repair = Plain(Strings.Get("Maint.Repair"),
            () => RunInstall(existing, null, update: true, force: true, launchAfter: false));
        var open = Accent(Strings.Get("Maint.Open"));
        // A failure to start the launcher is ignored, and the window closes either way.
        open.Click += (_, _) => { try { Host.StartLauncher(existing); } catch { } Close(); };
        SetFooter(new[] { uninstall }, new Avalonia.Controls.Control[] { repair, open });

        LoadVersionAsync(v =>
        {
            latest.Text = Strings.Get("Maint.Latest", v ?? Strings.Get("Unknown"));
            if (v == null) return;

            // Any difference between the two strings counts as an update; the versions are not
            // ordered. For example, installed 1.4.0 with latest 1.3.9 still shows an update, and
            // an Unknown installed version always differs from a real one.
            bool hasUpdate = !string.Equals(v, installed, StringComparison.OrdinalIgnoreCase);
            status.IsVisible = true;
            status.Text = Strings.Get(hasUpdate ? "Maint.UpdateAvailable" : "Maint.UpToDate");
            // ToBrush converts the resource as it arrives, because SystemAccentColor can be a
            // Color rather than a brush and a foreground needs a brush.
            status.Bind(TextBlock.ForegroundProperty, status.GetResourceObservable(
                hasUpdate ? "SystemAccentColor" : "SuccessBrush", ToBrush));

            // When an update exists, the footer is rebuilt with Update as the default button and
            // Open demoted to a plain button, but only while this page is still shown: after
            // Repair or Uninstall the footer belongs to the page that took over.
            if (hasUpdate && card.Parent == _page.Content)
            {
                // Unlike Repair, Update runs without force.
                var update = Accent(Strings.Get("Maint.Update"));
                update.Click += (_, _) => RunInstall(existing, null, update: true, launchAfter: false);
                SetFooter(new[] { uninstall },
                          new Avalonia.Controls.Control[]
                          {
                              Plain(Strings.Get("Maint.Open"), () =>
                              {
                                  try { Host.StartLauncher(existing); } catch { }
                                  Close();
                              }),
                              update,
                          });
            }
        });
    }

    // ---- install/update, and the work it runs ----

    private void RunInstall(string location, Integration.Options integration,
                            bool update, bool force = false, bool launchAfter = true)
    {
        // Replaces the current page with a progress page and keeps its three controls, so the
        // progress handler below can update them.
        var (status, bar, detail) = ShowProgress(Strings.Get(update ? "Progress.Updating" : "Progress.Installing"));

        // A fresh token source for each run, so a Retry after a cancelled run is not cancelled
        // from the start.
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;

        // Once the files are in place the installation stands; from then on the window cannot be
        // closed and cancelling is switched off, so the only way out is to finish.
        var cancel = Plain(Strings.Get("Cancel"), () => _cts?.Cancel());
        // While the install runs, the footer holds only the Cancel button.
        SetFooter(new Avalonia.Controls.Control[0], new Avalonia.Controls.Control[] { cancel });

        // Progress<T> created here posts each report to the UI thread's context, so the handler
        // may touch controls. Value is a fraction scaled to the 0 to 100 bar; for example, 0.8
        // shows 80 and also locks the window. The _locked check makes the lock happen only once.
        var progress = new Progress<Report>(r =>
        {
            status.Text = r.Status;
            detail.Text = r.Detail ?? "";
            bar.Value = r.Value * 100;
            if (r.Value >= 0.8 && !_locked)
            {
                _locked = true;
                cancel.IsEnabled = false;
            }
        });

        var engine = new Engine(progress);
        // Fire-and-forget: the engine runs on the thread pool, and every outcome is marshalled
        // back through the dispatcher before any control is touched.
        _ = Task.Run(async () =>
        {
            try
            {
                // WaitPid is passed through, so the engine can take the process id to wait for
                // into account.
                var version = await engine.InstallAsync(location, integration,
                    _opt.WaitPid, force, ct);
                await Dispatcher.UIThread.InvokeAsync(() => OnInstalled(location, version,
                    update, launchAfter));
            }
            catch (NoAccessException ex)
            {
                // This catch must stay ahead of the general one, or missing access would be shown
                // as a plain error instead of offering elevation.
                await Dispatcher.UIThread.InvokeAsync(() => OnNoAccess(ex, location,
                    integration, update, force, launchAfter));
            }
            catch (Exception ex)
            {
                // The cancelled text is shown only when this run's token was actually cancelled.
                // Any other OperationCanceledException shows its own message.
                string message = ex is OperationCanceledException && ct.IsCancellationRequested
                    ? Strings.Get("Err.Canceled")
                    : ex.Message;
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // Unlocks first, so the error page can be closed. Retry calls RunInstall again
                    // with the same arguments, which starts a new token source and a new Engine.
                    _locked = false;
                    ShowError(message, () => RunInstall(location, integration, update, force, launchAfter));
                });
            }
        });
    }

    private void OnInstalled(string location, string version, bool update, bool launchAfter)
    {
        // Cleared on every successful finish, so the done page and the launcher path can both
        // close the window.
        _locked = false;

        // Updating from the launcher's menu is the one time being quiet is right: the person
        // asked for it, the window is closing anyway, and reopening the launcher is the
        // confirmation they would want.
        if (_opt.Mode == Mode.Update && launchAfter)
        {
            // With NoLaunch the launcher is not started, but the window still closes on its own.
            if (!_opt.NoLaunch)
                try { Host.StartLauncher(location); } catch { }
            // Closes half a second after the install finishes, on the UI thread, instead of
            // showing a done page.
            DispatcherTimer.RunOnce(Close, TimeSpan.FromMilliseconds(500));
            return;
        }

        // Checked by default, so Finish starts the app unless the person unticks this box.
        var launch = new CheckBox { Content = Strings.Get("Done.Launch"), IsChecked = true,
                                    Margin = new Avalonia.Thickness(0, 26, 0, 0) };
        SetPage(new StackPanel
        {
            Children =
            {
                Header(Strings.Get(update ? "Done.Updated" : "Done.Installed"),
                       Strings.Get(update ? "Done.UpdatedText" : "Done.InstalledText", version)),
                launch,
            }
        });
        var finish = Accent(Strings.Get("Finish"));
        finish.Click += (_, _) =>
        {
            // A failure to start the app is ignored, and Finish closes the window in every case.
            if (launch.IsChecked == true)
                try { Host.StartLauncher(location); } catch { }
            Close();
        };
        SetFooter(new Avalonia.Controls.Control[0], new Avalonia.Controls.Control[] { finish });
        finish.Focus();
    }

    /// <summary>
    /// Installing into a machine-wide folder without having it is not an error to report, it is
    /// a question to answer: on Windows, offer to run the same step again with administrator
    /// rights; elsewhere, show the error and let it be retried.
    /// </summary>
    private void OnNoAccess(NoAccessException ex, string location, Integration.Options integration,
                            bool update, bool force, bool launchAfter)
    {
        // Unlocked before asking, so the person can still close the window from the error page.
        _locked = false;

        // Offering elevation only makes sense on Windows, and only when this process is not
        // already the elevated copy, which keeps an elevated run from relaunching itself again.
        if (Host.IsWindows && !_opt.Elevated)
        {
            var args = new List<string>();
            // The relaunch mode mirrors this run. An update started in Update mode passes
            // --update, an update or repair from the maintenance page passes --maintain, and a
            // fresh install passes --install. The --elevated flag tells the new process not to
            // offer elevation again.
            if (update) args.Add(_opt.Mode == Mode.Update ? "--update" : "--maintain");
            else args.Add("--install");
            args.AddRange(new[] { "--dir", location, "--elevated" });
            // The wait argument is added only when a process id was given.
            if (_opt.WaitPid is int pid) args.AddRange(new[] { "--wait", pid.ToString() });
            if (_opt.NoLaunch) args.Add("--no-launch");
            // Updates pass null integration, so the null-conditional test adds neither shortcut
            // flag for them.
            if (integration?.DesktopShortcut == true) args.Add("--desktop");
            if (integration?.MenuShortcut == true) args.Add("--menu");

            // In Update mode the elevated copy is launched straight away without asking, and this
            // window closes if the launch succeeds. If it fails, the code falls through to the
            // error page with a Run-as-admin button.
            if (_opt.Mode == Mode.Update && Host.RelaunchElevated(args))
            {
                Close();
                return;
            }

            // The extra button sits between Close and Retry and closes this window only when the
            // elevated copy was launched.
            ShowError(ex.Message, () => RunInstall(location, integration, update, force, launchAfter),
                extra: Plain(Strings.Get("RunAsAdmin"),
                             () => { if (Host.RelaunchElevated(args)) Close(); }));
            return;
        }

        // Reached off Windows or when already elevated: a plain error whose Retry repeats the same
        // step.
        ShowError(ex.Message, () => RunInstall(location, integration, update, force, launchAfter));
    }

    // ---- uninstall ----

    private void ShowUninstall(string location)
    {
        // Unchecked by default, so user data is kept unless the person opts in.
        var removeData = new CheckBox
        {
            Content = Strings.Get("Uninstall.Data"),
            Margin = new Avalonia.Thickness(0, 24, 0, 0),
        };
        var note = new TextBlock
        {
            Text = Strings.Get("Uninstall.DataNote"),
            FontSize = 12,
            Margin = new Avalonia.Thickness(28, 4, 0, 0),
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            IsVisible = false,
        };
        note.Bind(TextBlock.ForegroundProperty, note.GetResourceObservable("WarningText"));
        // The warning note is visible only while the box is ticked.
        removeData.IsCheckedChanged += (_, _) => note.IsVisible = removeData.IsChecked == true;

        SetPage(new StackPanel
        {
            Children =
            {
                Header(Strings.Get("Uninstall.Title"), Strings.Get("Uninstall.Text")),
                removeData,
                note,
            }
        });

        // Not a default button, so pressing Enter cannot start an uninstall by accident; it has to
        // be clicked.
        var go = new Button
        {
            Content = Strings.Get("Uninstall.Confirm"),
            Foreground = Avalonia.Media.Brushes.White,
            MinWidth = 96,
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        // Filled from the DangerBrush theme resource, with white text on top.
        go.Bind(BackgroundProperty, go.GetResourceObservable("DangerBrush"));
        go.Click += (_, _) => RunUninstall(location, removeData.IsChecked == true);
        // In Uninstall mode, Cancel closes the window. Otherwise it returns to the maintenance
        // page for the same folder.
        Action close = _opt.Mode == Mode.Uninstall ? Close : () => ShowMaintenance(location);
        SetFooter(new Avalonia.Controls.Control[0], new Avalonia.Controls.Control[] { Plain(Strings.Get("Cancel"), close), go });
    }

    private void RunUninstall(string location, bool removeData)
    {
        // Both footer halves are emptied and the window is locked from the start, because an
        // uninstall offers no way to cancel and closing is refused until it ends.
        var (status, bar, detail) = ShowProgress(Strings.Get("Progress.Uninstalling"));
        SetFooter(new Avalonia.Controls.Control[0], new Avalonia.Controls.Control[0]);
        _locked = true;

        var progress = new Progress<Report>(r =>
        {
            status.Text = r.Status;
            detail.Text = r.Detail ?? "";
            bar.Value = r.Value * 100;
        });

        _ = Task.Run(async () =>
        {
            try
            {
                // Runs with CancellationToken.None; together with _locked, nothing can stop an
                // uninstall once it has begun.
                await new Engine(progress).UninstallAsync(location, removeData, CancellationToken.None);
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    _locked = false;
                    // Quiet mode closes straight away instead of showing the done page.
                    if (_opt.Quiet) { Close(); return; }
                    SetPage(Header(Strings.Get("Done.Uninstalled"), Strings.Get("Done.UninstalledText")));
                    var close = Accent(Strings.Get("Close"));
                    close.Click += (_, _) => Close();
                    SetFooter(new Avalonia.Controls.Control[0], new Avalonia.Controls.Control[] { close });
                });
            }
            catch (NoAccessException ex)
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    _locked = false;
                    // The relaunch starts the elevated copy in Uninstall mode for the same folder.
                    string[] args =
                    {
                        "--uninstall", "--dir", location, "--elevated",
                    };
                    // Retry goes back to the confirmation page rather than rerunning at once, so
                    // the data choice can be made again.
                    ShowError(ex.Message, () => ShowUninstall(location),
                              extra: Plain(Strings.Get("RunAsAdmin"),
                                           () => { if (Host.RelaunchElevated(args)) Close(); }));
                });
            }
            catch (Exception ex)
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    _locked = false;
                    ShowError(ex.Message, () => ShowUninstall(location));
                });
            }
        });
    }

    // ---- shared pieces ----

    private (TextBlock status, ProgressBar bar, TextBlock detail) ShowProgress(string title)
    {
        // Builds the progress page and hands its parts back to the caller, whose progress handler
        // writes reports into them. The bar runs from 0 to 100.
        var status = new TextBlock { Text = "", Margin = new Avalonia.Thickness(0, 36, 0, 10) };
        var bar = new ProgressBar { Minimum = 0, Maximum = 100, Height = 4, MinHeight = 4 };
        var detail = Small("");
        detail.Margin = new Avalonia.Thickness(0, 8, 0, 0);
        // Long detail lines are cut with an ellipsis instead of wrapping, so the layout does not
        // jump as the detail text changes.
        detail.TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis;

        SetPage(new StackPanel { Children = { Header(title, null), status, bar, detail } });
        return (status, bar, detail);
    }

    /// <summary>
    /// The message is selectable, so it can be copied, and it scrolls once it grows taller than 200
    /// units.
    /// </summary>
    private void ShowError(string message, Action retry, Avalonia.Controls.Control extra = null)
    {
        var text = new Avalonia.Controls.SelectableTextBlock
        {
            Text = message,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Margin = new Avalonia.Thickness(0, 24, 0, 0),
        };
        SetPage(new StackPanel
        {
            Children = { Header(Strings.Get("Error.Title"), null), new ScrollViewer
            {
                MaxHeight = 200,
                Content = text,
            } }
        });
        // The footer reads Close, then the optional extra button, then Retry. Retry is the default
        // button.
        var end = Plain(Strings.Get("Close"), Close);
        var retryButton = Accent(Strings.Get("Retry"));
        retryButton.Click += (_, _) => retry();
        var footer = new List<Avalonia.Controls.Control> { end };
        if (extra != null) footer.Add(extra);
        footer.Add(retryButton);
        SetFooter(new Avalonia.Controls.Control[0], footer.ToArray());
    }

    /// <summary>
    /// Replacing the content drops the previous page, and with it the controls that pending
    /// callbacks may still hold.
    /// </summary>
    private void SetPage(Avalonia.Controls.Control content) => _page.Content = content;

    /// <summary>
    /// Both halves are cleared before filling, so the buttons and handlers of the previous page
    /// stop being reachable. Empty arrays leave a half blank.
    /// </summary>
    private void SetFooter(Avalonia.Controls.Control[] left, Avalonia.Controls.Control[] right)
    {
        _footerLeft.Children.Clear();
        _footerRight.Children.Clear();
        _footerLeft.Children.AddRange(left);
        _footerRight.Children.AddRange(right);
    }

    /// <summary>
    /// Builds the logo on the left and a text column on the right. The title is always present; the
    /// subtitle and the extra line are added only when given, such as the version line on the
    /// welcome page.
    /// </summary>
    private Avalonia.Controls.Control Header(string title, string subtitle, TextBlock extra = null)
    {
        var mark = new Image
        {
            Source = _logo,
            Width = 64, Height = 64,
            Margin = new Avalonia.Thickness(0, 0, 18, 0),
            VerticalAlignment = VerticalAlignment.Top,
        };
        // Draws the logo without interpolation, so it is scaled with hard pixel edges.
        Avalonia.Media.RenderOptions.SetBitmapInterpolationMode(mark, Avalonia.Media.Imaging.BitmapInterpolationMode.None);

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 4 };
        text.Children.Add(new TextBlock
        {
            Text = title, FontSize = 24, FontWeight = Avalonia.Media.FontWeight.SemiBold,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
        });
        if (subtitle != null) text.Children.Add(Secondary(subtitle));
        if (extra != null) text.Children.Add(extra);

        // The logo is docked left, and the text, as the last child, fills the remaining width.
        var row = new DockPanel();
        DockPanel.SetDock(mark, Dock.Left);
        row.Children.Add(mark);
        row.Children.Add(text);
        return row;
    }

    private static StackPanel Row() => new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8 };

    /// <summary>
    /// Sets the attached Grid column and returns the same control, so it can be used inside a
    /// collection initializer.
    /// </summary>
    private static T At<T>(T c, int column) where T : Avalonia.Controls.Control
    {
        Grid.SetColumn(c, column);
        return c;
    }

    private static TextBlock Label(string text, Avalonia.Thickness margin) =>
        new TextBlock { Text = text, FontWeight = Avalonia.Media.FontWeight.SemiBold, Margin = margin };

    private static TextBlock Secondary(string text) =>
        new TextBlock { Text = text, TextWrapping = Avalonia.Media.TextWrapping.Wrap }.WithSecondary();

    private static TextBlock Small(string text) =>
        new TextBlock { Text = text, FontSize = 12, TextWrapping = Avalonia.Media.TextWrapping.Wrap }.WithSecondary();

    /// <summary>
    /// A rounded, padded box whose fill and edge come from theme resources, used for the status
    /// card on the maintenance page.
    /// </summary>
    private static Border Card(Avalonia.Controls.Control child)
    {
        var border = new Border
        {
            CornerRadius = new Avalonia.CornerRadius(8),
            Padding = new Avalonia.Thickness(16, 14),
            BorderThickness = new Avalonia.Thickness(1),
            Child = child,
        };
        border.Bind(Border.BackgroundProperty, border.GetResourceObservable("CardBrush"));
        border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("CardLine"));
        return border;
    }

    /// <summary>
    /// IsDefault makes Enter press this button. Each footer shown holds at most one Accent button.
    /// </summary>
    private static Button Accent(string text)
    {
        var b = new Button { Content = text, MinWidth = 96, HorizontalContentAlignment = HorizontalAlignment.Center, IsDefault = true };
        b.Classes.Add("accent");
        return b;
    }

    /// <summary>
    /// Wraps an Action as the click handler, so callers can pass methods like Close directly.
    /// </summary>
    private static Button Plain(string text, Action click)
    {
        var b = new Button { Content = text, MinWidth = 96, HorizontalContentAlignment = HorizontalAlignment.Center };
        b.Click += (_, _) => click();
        return b;
    }

    // A theme resource may be a colour rather than a brush; wrap it so it can paint text.
    private static object ToBrush(object value) =>
        value is Avalonia.Media.Color color ? new Avalonia.Media.SolidColorBrush(color) : value;
}
