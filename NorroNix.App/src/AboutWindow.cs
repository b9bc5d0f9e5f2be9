/*
 * Builds the About window entirely in code: product text, version rows, a licence line that a
 * supplied callback can refresh, buttons that open the installed licence files, and an updates
 * panel. The updates panel first runs Updater.CheckAsync and keeps the result in _update. Only a
 * check that finds an available release lets InstallAsync download, with progress and a
 * cancellation source held in _cancel. A finished download closes the window with the installer
 * path as its result, for whoever opened it. Closing the window by any route cancels a running
 * download through the same _cancel source.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using NorroNix.App.Updates;
using NorroNix.Licensing;

namespace NorroNix.App;

/// <summary>The About window: version, licence, and the update check and install.</summary>
internal sealed class AboutWindow : Window
{
    private readonly TextBlock _licenceLine;
    private readonly TextBlock _updateStatus;
    private readonly TextBlock _updateNotes;
    private readonly ScrollViewer _notesScroller;
    private readonly ProgressBar _progress;
    private readonly Button _check;
    private readonly Button _install;
    private readonly Button _cancelDownload;
    /// <summary>
    /// Result of the last check that completed without throwing; null before the first one.
    /// InstallAsync reads it, so a failed check leaves any earlier result in place.
    /// </summary>
    private UpdateCheck? _update;
    /// <summary>
    /// Non-null only while a download runs. The Cancel button and the Closed handler both cancel
    /// through it, and InstallAsync disposes and clears it when the download ends.
    /// </summary>
    private CancellationTokenSource? _cancel;

    /// <summary>
    /// The enterLicence callback gets this window as its owner and returns the new status, which
    /// replaces the licence line.
    /// </summary>
    public AboutWindow(LicenseStatus licence, Func<Window, Task<LicenseStatus>> enterLicence)
    {
        _licenceLine = new TextBlock { TextWrapping = TextWrapping.Wrap };
        _updateStatus = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 15 };
        _updateNotes = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 14 };
        _updateNotes.Classes.Add("secondary");
        // Hidden until a check returns notes. The height cap keeps long notes scrolling instead of
        // stretching a window that sizes its height to content.
        _notesScroller = new ScrollViewer { MaxHeight = 140, IsVisible = false };
        _progress = new ProgressBar { Minimum = 0, Maximum = 100, Height = 10, IsVisible = false };
        _check = new Button { Content = "Check for updates" };
        _install = new Button { Content = "Download and install", IsVisible = false };
        _install.Classes.Add("primary");
        _cancelDownload = new Button { Content = "Cancel", IsVisible = false };

        Title = "About NorroNix";
        Width = 560;
        // Width is fixed and height follows content, so the window grows and shrinks as the notes,
        // progress bar and buttons are shown or hidden.
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var close = new Button { Content = "Close" };
        close.Classes.Add("primary");
        close.Click += (_, _) => Close();

        // The Licence button opens the installed copy of the agreement.
        var licenceButton = new Button { Content = "Licence agreement", IsVisible = File.Exists(Path.Combine(AppContext.BaseDirectory, "LICENSE.txt")) };
        // Each link button is shown only if its file existed when the window was built;
        // OpenInstalledFile checks again when clicked.
        licenceButton.Click += (_, _) => OpenInstalledFile("LICENSE.txt");
        var noticeButton = new Button { Content = "Third-party notices", IsVisible = File.Exists(Path.Combine(AppContext.BaseDirectory, "NOTICE.txt")) };
        noticeButton.Click += (_, _) => OpenInstalledFile("NOTICE.txt");

        var footer = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        // Close is docked right, and the link bar, added last, fills the rest of the footer.
        DockPanel.SetDock(close, Dock.Right);
        footer.Children.Add(close);
        var linkBar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        linkBar.Children.Add(licenceButton);
        linkBar.Children.Add(noticeButton);
        footer.Children.Add(linkBar);

        var page = new StackPanel { Margin = new Thickness(32, 28), Spacing = 10 };
        page.Children.Add(new TextBlock { Text = "NorroNix", Classes = { "h1" } });
        page.Children.Add(new TextBlock
        {
            Text = "Read, edit, fill and sign PDFs. Free for personal use, affordable for business, and private.",
            TextWrapping = TextWrapping.Wrap,
            FontSize = 17,
            Classes = { "secondary" },
        });
        page.Children.Add(Row("Version", AppInfo.Version));
        page.Children.Add(Row("PDF engine", NorroNix.Engine.PdfEngineInfo.Version));
        page.Children.Add(Row("Runs on", $"Avalonia, {AppInfo.Runtime}"));
        _licenceLine.Text = LicenceText(licence);
        var enter = new Button { Content = "Enter licence key", Margin = new Thickness(0, 6, 0, 0) };
        // The await runs on the UI thread, so the line is updated with the returned status once
        // the callback finishes.
        enter.Click += async (_, _) => _licenceLine.Text = LicenceText(await enterLicence(this));
        page.Children.Add(Row("Licence", new StackPanel { Children = { _licenceLine, enter } }));
        page.Children.Add(new TextBlock
        {
            Text = "NorroNix is free for personal use. Using it for a business, paid work or an "
                + "organization needs a NorroNix Business License (support@vendor.example). See the licence "
                + "agreement for the details. NorroNix uses PDFium, Avalonia, SkiaSharp, .NET, Lucide "
                + "icons and open fonts, each under its own licence.",
            TextWrapping = TextWrapping.Wrap,
            FontSize = 14,
            Margin = new Thickness(0, 10, 0, 0),
            Classes = { "secondary" },
        });
        page.Children.Add(new TextBlock
        {
            Text = "NorroNix works offline. No account, no tracking, and your documents never leave "
                + "this computer. It only goes online when you press Check for updates.",
            TextWrapping = TextWrapping.Wrap,
            FontSize = 14,
            Classes = { "secondary" },
        });
        page.Children.Add(new TextBlock
        {
            Text = "© 2026 Weltevik Logics LLC. NorroNix and its logo are trademarks of Weltevik Logics LLC.",
            TextWrapping = TextWrapping.Wrap,
            FontSize = 14,
            Classes = { "secondary" },
        });
        page.Children.Add(BuildUpdates());
        page.Children.Add(footer);

        Content = page;
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                Close();
            }
        };
        // A download running when the window closes is cancelled, so InstallAsync ends through its
        // cancellation branch.
        Closed += (_, _) => _cancel?.Cancel();
        Opened += (_, _) => App.NameButtons(this);
    }

    /// <summary>The licence line, with the key's own problem when it has one.</summary>
    private static string LicenceText(LicenseStatus licence) =>
        licence.KeyProblem is { } problem ? $"{licence.Summary} ({problem})" : licence.Summary;

    /// <summary>Opens a text file installed alongside the program, in its registered
    /// viewer. Does nothing when the file is not there, which the caller checks first.</summary>
    private static void OpenInstalledFile(string name)
    {
        var path = Path.Combine(AppContext.BaseDirectory, name);
        if (!File.Exists(path))
        {
            return;
        }
        try
        {
            // UseShellExecute makes the system open the text file in its associated program
            // instead of trying to run it as an executable.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // No viewer registered for .txt on this machine. Nothing to do about it here.
        }
    }

    /// <summary>The updates panel: check against GitHub, then download and install.</summary>
    private Border BuildUpdates()
    {
        _notesScroller.Content = _updateNotes;
        AutomationProperties.SetName(_progress, "Download progress");
        // A polite live region lets screen readers announce each new status text without
        // interrupting what they are reading.
        AutomationProperties.SetLiveSetting(_updateStatus, Avalonia.Automation.AutomationLiveSetting.Polite);

        _check.Click += async (_, _) => await CheckAsync();
        _install.Click += async (_, _) => await InstallAsync();
        _cancelDownload.Click += (_, _) => _cancel?.Cancel();

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        buttons.Children.Add(_check);
        buttons.Children.Add(_install);
        buttons.Children.Add(_cancelDownload);

        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(new TextBlock { Text = "UPDATES", FontSize = 12, FontWeight = FontWeight.ExtraBold, LetterSpacing = 1, Classes = { "secondary" } });
        panel.Children.Add(_updateStatus);
        panel.Children.Add(_notesScroller);
        panel.Children.Add(_progress);
        panel.Children.Add(buttons);
        // Until the first check, the status shows the running version as formatted by
        // Updater.Show.
        _updateStatus.Text = $"You have NorroNix {Updater.Show(Updater.CurrentVersion)}.";
        return new Border
        {
            Padding = new Thickness(16, 14),
            Margin = new Thickness(0, 10, 0, 0),
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
            BorderBrush = Avalonia.Application.Current is { } app
                && app.TryFindResource("LineBrush", out var line) && line is IBrush brush
                    ? brush
                    : Brushes.LightGray,
            Child = panel,
        };
    }

    /// <summary>Asks GitHub whether a newer release exists, without downloading anything.</summary>
    private async Task CheckAsync()
    {
        // Disabling Check stops overlapping checks; the finally block enables it again even when
        // the check throws.
        _check.IsEnabled = false;
        // Any earlier result's install button and notes are hidden until this check decides again.
        _install.IsVisible = false;
        _notesScroller.IsVisible = false;
        _updateStatus.Text = "Checking NorroNix's releases page on GitHub…";
        try
        {
            _update = await Updater.CheckAsync();
            _updateStatus.Text = _update.Message;
            if (_update.Available)
            {
                _updateNotes.Text = _update.Notes ?? "";
                // Null notes give empty text and a hidden scroller; empty but non-null notes still
                // show the scroller.
                _notesScroller.IsVisible = _update.Notes is not null;
                _install.IsVisible = true;
                // A size of 52,428,800 bytes gives the label "Download and install (50.0 MB)";
                // with no size the plain label stays.
                var size = _update.Size is { } bytes ? $" ({Megabytes(bytes)} MB)" : "";
                _install.Content = "Download and install" + size;
            }
        }
        finally
        {
            _check.IsEnabled = true;
        }
    }

    /// <summary>Downloads the update, then closes the window with the installer's path
    /// as its result.</summary>
    private async Task InstallAsync()
    {
        // Installing needs a stored check that reported an available release with a non-null
        // Latest, which is bound here for the status text.
        if (_update is not { Available: true, Latest: { } latest })
        {
            return;
        }
        // A fresh source for every download, since a cancelled one cannot be reused.
        _cancel = new CancellationTokenSource();
        _check.IsEnabled = false;
        _install.IsVisible = false;
        _cancelDownload.IsVisible = true;
        _progress.IsVisible = true;
        _progress.IsIndeterminate = false;
        _progress.Value = 0;
        var started = DateTime.UtcNow;
        // Progress created here posts its callback to the UI thread's context, which is why the
        // callback can set control properties directly.
        var progress = new Progress<(long Received, long? Total)>(p =>
        {
            var seconds = (int)(DateTime.UtcNow - started).TotalSeconds;
            // With a known positive total, 26,214,400 of 52,428,800 bytes shows 50% and "25.0 of
            // 50.0 MB". Clamping keeps the bar within 0 to 100 if more bytes arrive than the
            // total. Without a total the bar switches to indeterminate and only the received
            // amount is shown.
            if (p.Total is { } total and > 0)
            {
                var percent = Math.Clamp(p.Received * 100.0 / total, 0, 100);
                _progress.IsIndeterminate = false;
                _progress.Value = percent;
                _updateStatus.Text =
                    $"Downloading NorroNix {Updater.Show(latest)}: {Megabytes(p.Received)} of {Megabytes(total)} MB ({percent:0}%) · {seconds} s";
            }
            else
            {
                _progress.IsIndeterminate = true;
                _updateStatus.Text = $"Downloading NorroNix {Updater.Show(latest)}: {Megabytes(p.Received)} MB so far · {seconds} s";
            }
        });
        try
        {
            var installer = await Updater.DownloadAsync(_update, progress, cancel: _cancel.Token);
            _progress.Value = 100;
            _cancelDownload.IsVisible = false;
            _updateStatus.Text = "Downloaded, and confirmed it's the genuine installer signed by Weltevik Logics LLC. NorroNix will close, update, and open again.";
            // A short pause so the confirmation can be read before the window closes.
            await Task.Delay(1200);
            // The installer path becomes the window's result, returned to the code awaiting this
            // dialog.
            Close(installer);
        }
        catch (OperationCanceledException)
        {
            _updateStatus.Text = "Download cancelled. Nothing was changed.";
            ResetAfterDownload();
        }
        catch (IOException e)
        {
            _updateStatus.Text = $"{e.Message} Nothing was changed.";
            ResetAfterDownload();
        }
        finally
        {
            // Clearing the field after disposing means later Cancel clicks or a later close find
            // no source and do nothing.
            _cancel?.Dispose();
            _cancel = null;
        }
    }

    /// <summary>
    /// Restores the panel after a cancelled or failed download. The install button comes back with
    /// the same stored check result, so the download can be retried without checking again.
    /// </summary>
    private void ResetAfterDownload()
    {
        _progress.IsVisible = false;
        _cancelDownload.IsVisible = false;
        _install.IsVisible = true;
        _check.IsEnabled = true;
    }

    /// <summary>Megabytes, to one decimal, in the current culture.</summary>
    private static string Megabytes(long bytes) =>
        (bytes / 1_048_576.0).ToString("0.0", CultureInfo.CurrentCulture);

    /// <summary>A label-value row for the list on the page.</summary>
    private static Grid Row(string label, string value) => Row(label, new TextBlock { Text = value, TextWrapping = TextWrapping.Wrap });

    /// <summary>Like <see cref="Row(string, string)"/>, but with an already-built value
    /// control, for when the value itself has a button in it.</summary>
    private static Grid Row(string label, Control value)
    {
        // Labels get a fixed 140-pixel column and values take the remaining width.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("140,*") };
        grid.Children.Add(new TextBlock { Text = label, FontWeight = FontWeight.SemiBold });
        Grid.SetColumn(value, 1);
        grid.Children.Add(value);
        return grid;
    }
}
