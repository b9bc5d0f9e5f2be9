/*
 * Shows the result of comparing two versions of a PDF, makes a new PDF from pictures, the scanner
 * or an Office file, and saves a smaller copy of the loaded PDF. BuildComparePanel redraws the
 * Compare panel from the stored _comparison, with _currentChange marking the selected difference;
 * the Previous and Next buttons and every difference row hand an index to SelectChange.
 * CreatePdfAsync checks the licence, confirms discarding the open work, asks which source to use
 * and passes the choice on. The picture and Office paths both end in SaveNewPdfAsync.
 * CompressAsync makes the smaller copy in the background with progress and cancellation, then
 * writes it to a new file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using NorroNix.App.Dialogs;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using NorroNix.Engine;
using NorroNix.Licensing;

namespace NorroNix.App;

public partial class MainWindow
{
    // --- Compare two versions -------------------------------------------------------

    private static string Describe(Engine.Compare.CompareChange change) => change.Kind switch
    {
        Engine.Compare.ChangeKind.Reworded =>
            $"“{Trimmed(change.OldText)}” became “{Trimmed(change.NewText)}”",
        Engine.Compare.ChangeKind.Added => "added “" + Trimmed(change.NewText) + "”",
        Engine.Compare.ChangeKind.Removed => "removed “" + Trimmed(change.OldText) + "”",
        Engine.Compare.ChangeKind.LooksDifferent =>
            "this part of the page looks different (a picture, drawing, signature or layout)",
        Engine.Compare.ChangeKind.PageAdded => change.NewText.Length == 0
            ? "a new page"
            : "a new page, starting “" + Trimmed(change.NewText) + "”",
        _ => $"page {change.OldPage + 1} of the older version was taken out"
            + (change.OldText.Length == 0 ? "" : " (it started “" + Trimmed(change.OldText) + "”)"),
    };

    /// <summary>
    /// Quotes of up to 90 characters pass through unchanged. A longer one is cut to its first 90
    /// characters, trailing whitespace is removed, and an ellipsis is added. For example, a
    /// 120-character sentence whose 90th character is a space comes back as 89 characters plus "…".
    /// Describe runs every quoted passage through this, so rows stay short.
    /// </summary>
    private static string Trimmed(string text) => text.Length <= 90 ? text : text[..90].TrimEnd() + "…";

    /// <summary>The Compare panel: a summary, a way to step through the differences, and the
    /// differences themselves, grouped by page. Each one is a button that jumps to it.</summary>
    private void BuildComparePanel()
    {
        // Clearing first means each call rebuilds the whole panel instead of adding a second copy
        // beneath the first. With no comparison loaded, the panel is left empty.
        CompareContent.Children.Clear();
        var result = _comparison;
        if (result is null) return;

        CompareContent.Children.Add(SectionHeading("COMPARE"));
        CompareContent.Children.Add(PanelText(
            $"Showing {Path.GetFileName(_documentPath)} (newer) with what changed since {Path.GetFileName(_comparedOlder)} (older)."));
        CompareContent.Children.Add(new TextBlock
        {
            Text = result.Summary,
            FontSize = 15,
            FontWeight = FontWeight.SemiBold,
            Foreground = Brush("InkBrush"),
            TextWrapping = TextWrapping.Wrap,
        });

        // TooManyChanges is only reported for a word-by-word comparison. When the versions
        // couldn't be lined up, the look-only note is shown instead.
        if (!result.WordByWord)
            CompareContent.Children.Add(Note("These versions are too different to line up word by word, "
                                             + "so only how the pages look was compared.", important: true));
        else if (result.TooManyChanges)
            CompareContent.Children.Add(Note($"There are more than {Engine.Compare.Comparer.MaxChanges:N0} differences; the "
                                             + $"first {Engine.Compare.Comparer.MaxChanges:N0} are shown. These may not be two "
                                             + "versions of the same document.", important: true));

        if (result.Changes.Count > 0)
        {
            // The legend shows one chip for each kind of change that actually occurs, ordered by
            // the enum's values. Kinds with no changes get no chip.
            var legend = new WrapPanel();
            foreach (var kind in result.Changes.Select(c => c.Kind).Distinct().OrderBy(k => k))
                legend.Children.Add(Chip(kind));
            CompareContent.Children.Add(legend);

            var stepper = new Grid { ColumnDefinitions = new ColumnDefinitions("*,10,*") };
            // Previous and Next wrap around. With 5 changes and nothing selected (-1), Previous
            // goes to 4 and Next goes to 0. From 4, Next goes back to 0. PanelButton expects an
            // async action, so these synchronous handlers return a completed task.
            var previous = PanelButton("chevron-up", "Previous", false,
                () => { SelectChange(_currentChange <= 0 ? result.Changes.Count - 1 : _currentChange - 1);
                        return Task.CompletedTask; });
            var next = PanelButton("chevron-down", "Next", true,
                () => { SelectChange(_currentChange >= result.Changes.Count - 1 ? 0 : _currentChange + 1);
                        return Task.CompletedTask; });
            // Previous stays in column 0 and Next goes to column 2, leaving a 10-pixel gap between
            // the two buttons.
            Grid.SetColumn(next, 2);
            stepper.Children.Add(previous);
            stepper.Children.Add(next);
            CompareContent.Children.Add(stepper);

            // The "Difference n of m" counter appears only once a difference has been selected. A
            // negative _currentChange means none has been selected yet.
            if (_currentChange >= 0)
                CompareContent.Children.Add(PanelText(
                    $"Difference {_currentChange + 1:N0} of {result.Changes.Count:N0}"));
        }

        CompareContent.Children.Add(SectionHeading("DIFFERENCES"));

        // Starting at -1 makes sure the first change always gets a page heading. After that, a
        // heading is added whenever NewPage differs from the previous row's page, so a page that
        // comes up again after another page gets a second heading.
        var lastPage = -1;
        // The list stops at MaxListedChanges rows. The stepper above still covers every change,
        // because it uses result.Changes.Count.
        for (var i = 0; i < result.Changes.Count && i < MaxListedChanges; i++)
        {
            var change = result.Changes[i];
            if (change.NewPage != lastPage)
            {
                lastPage = change.NewPage;
                CompareContent.Children.Add(new TextBlock
                {
                    Text = $"Page {lastPage + 1}",
                    FontSize = 14,
                    FontWeight = FontWeight.Bold,
                    Margin = new Thickness(0, 6, 0, 0),
                });
            }

            // Each row gets its position in result.Changes, so clicking a row selects the same
            // index that Previous and Next step through.
            CompareContent.Children.Add(ChangeRow(change, i));
        }

        // Example: with 1,250 changes and a cap of 1,000, this reads "…and 250 more".
        if (result.Changes.Count > MaxListedChanges)
            CompareContent.Children.Add(PanelText(
                $"…and {result.Changes.Count - MaxListedChanges:N0} more, highlighted on the pages. "
                + "Use Next to step through all of them."));

        CompareContent.Children.Add(PanelButton("check", "Done comparing", false, () =>
        {
            ExitCompare();
            StatusText.Text = "Comparison closed.";
            return Task.CompletedTask;
        }));
    }

    /// <summary>A small coloured tag saying what kind of difference went with it.</summary>
    private Border Chip(Engine.Compare.ChangeKind kind)
    {
        // Look gives the kind's colour, whether it is drawn solid, and its label. Solid kinds get
        // a 1-pixel border and the others a 2-pixel one. The fill is the same colour at alpha 48
        // out of 255.
        var (colour, isSolid, label) = Look(kind);
        return new Border
        {
            Child = new TextBlock { Text = label, FontSize = 13, FontWeight = FontWeight.SemiBold,
                                    Foreground = Brush("InkBrush") },
            Background = new SolidColorBrush(Color.FromArgb(48, colour.R, colour.G, colour.B)),
            BorderBrush = new SolidColorBrush(colour),
            BorderThickness = new Thickness(isSolid ? 1 : 2),
            CornerRadius = new CornerRadius(6), Padding = new Thickness(8, 3),
            Margin = new Thickness(0, 0, 6, 6),
        };
    }

    /// <summary>A note under the summary. An important one stands in an amber box, so it isn't
    /// read past.</summary>
    private Control Note(string text, bool important)
    {
        var words = PanelText(text);
        // An ordinary note is returned as plain panel text. Only an important note is recoloured
        // amber and wrapped in a bordered box with a faint fill at alpha 16.
        if (!important) return words;
        var amber = Color.Parse("#8a4b00");
        words.Foreground = new SolidColorBrush(amber);
        return new Border
        {
            Child = words,
            Background = new SolidColorBrush(Color.FromArgb(16, amber.R, amber.G, amber.B)),
            BorderBrush = new SolidColorBrush(amber),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8), Padding = new Thickness(10, 8),
            Margin = new Thickness(0, 4, 0, 4),
        };
    }

    /// <summary>One difference, as a button: what changed, in words and with the text in quotes.
    /// Choosing it jumps to it.</summary>
    private Button ChangeRow(Engine.Compare.CompareChange change, int index)
    {
        var (colour, _, label) = Look(change.Kind);
        // The first, 6-pixel column holds a rounded strip in the kind's colour. The label and
        // description sit in the second column.
        var content = new Grid { ColumnDefinitions = new ColumnDefinitions("6,*") };
        content.Children.Add(new Border { Background = new SolidColorBrush(colour),
                                          CornerRadius = new CornerRadius(3) });

        var text = new StackPanel { Spacing = 1, Margin = new Thickness(10, 0, 0, 0) };
        text.Children.Add(new TextBlock { Text = label, FontSize = 13, FontWeight = FontWeight.Bold,
                                          Foreground = Brush("Ink2Brush") });
        text.Children.Add(new TextBlock { Text = Describe(change), FontSize = 14, TextWrapping = TextWrapping.Wrap,
                                          Foreground = Brush("InkBrush") });
        Grid.SetColumn(text, 1);
        content.Children.Add(text);

        // The selected row gets the brand background and a 2-pixel border in its kind's colour.
        // Every other row is transparent with no border.
        var isCurrent = index == _currentChange;
        var button = new Button
        {
            Content = content, HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch, Padding = new Thickness(8, 6),
            Background = isCurrent ? Brush("Brand50Brush") : Brushes.Transparent,
            BorderBrush = isCurrent ? new SolidColorBrush(colour) : Brushes.Transparent,
            BorderThickness = new Thickness(isCurrent ? 2 : 0),
        };
        // The visible text is split across several text blocks, so screen readers are given a
        // single name combining page, label and description.
        AutomationProperties.SetName(button, $"Page {change.NewPage + 1}, {label}: {Describe(change)}");
        // The lambda captures this row's index, so each button selects its own change.
        button.Click += (_, _) => SelectChange(index);
        return button;
    }

    /// <summary>Create a PDF from something else: pictures, the scanner, or a Word/
    /// Excel/PowerPoint file.</summary>
    private async Task CreatePdfAsync()
    {
        // The licence is checked first, then unsaved work is confirmed. Only after both does the
        // source dialog appear. The dialog is told whether Office conversion is available.
        if (!await LicenseAllowsChangesAsync("create PDFs")) return;
        if (!await ConfirmDiscardAsync("creating a new PDF")) return;

        var choice = await CreateDialog.AskAsync(this, Creating.OfficeConverter.Available);
        // A null choice means the dialog was closed without choosing.
        if (choice is null) return;

        switch (choice.Source)
        {
            case CreateSource.Pictures: await CreateFromPicturesAsync(choice.PageSize); break;
            case CreateSource.Scanner: await CreateFromScannerAsync(choice.PageSize); break;
            // Every source other than Pictures and Scanner is treated as an Office file.
            default: await CreateFromOfficeAsync(); break;
        }
    }

    private async Task CreateFromPicturesAsync(PicturePageSize pageSize)
    {
        var picked = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Choose the pictures (they go in the order chosen)",
            AllowMultiple = true,
            SuggestedStartLocation = await StartFolderAsync(),
            FileTypeFilter = [new FilePickerFileType("Pictures") { Patterns = Creating.PictureLoader.Patterns }],
        });
        // Only picked files with a local path are kept; any others are dropped without a message.
        // If none remain, nothing happens.
        var paths = picked.Select(f => f.TryGetLocalPath()).OfType<string>().ToList();
        if (paths.Count == 0) return;

        // The new PDF's suggested name comes from the first picture chosen.
        await MakeFromPictureFilesAsync(paths, pageSize, Path.GetFileNameWithoutExtension(paths[0]));
    }

    private async Task MakeFromPictureFilesAsync(IReadOnlyList<string> paths, PicturePageSize pageSize,
                                                 string suggestedName)
    {
        var cancel = new CancellationTokenSource();
        try
        {
            var pictures = new List<PictureSource>();
            for (var i = 0; i < paths.Count; i++)
            {
                // Cancelling is only noticed here, before the next picture is read. A picture
                // already loading finishes first. Making the PDF afterwards has no cancel hook.
                if (cancel.IsCancellationRequested) { StatusText.Text = "Cancelled. No PDF was made."; HideProgress(); return; }
                // Reading the pictures fills 0–80% of the bar. With 4 pictures the steps are 0,
                // 20, 40 and 60%. Building the PDF then shows 90%.
                ShowProgress($"Reading picture {i + 1:N0} of {paths.Count:N0}: {Path.GetFileName(paths[i])}",
                             percent: 80.0 * i / paths.Count, onCancel: cancel.Cancel);

                var path = paths[i];
                // Each picture loads on a worker thread. The loader returns either a picture or a
                // reason it couldn't be used.
                var (picture, why) = await Task.Run(() => Creating.PictureLoader.Load(path));
                // A single picture that can't be used stops the whole job, and its reason is
                // shown.
                if (picture is null) { HideProgress(); await Dialog.ShowMessageAsync(this, "A picture couldn't be used", why + " No PDF was made."); return; }
                pictures.Add(picture);
            }

            ShowProgress("Making the PDF…", percent: 90);
            var (pdf, error) = await Task.Run(() => PdfDocument.FromPictures(pictures, pageSize));
            HideProgress();
            if (pdf is null) { await Dialog.ShowMessageAsync(this, "No PDF was made", error ?? "NorroNix couldn't make the PDF."); return; }

            // The page count is pluralised: "1 page" but "3 pages".
            await SaveNewPdfAsync(pdf, suggestedName,
                $"Made a PDF of {pictures.Count:N0} page{(pictures.Count == 1 ? "" : "s")}");
        }
        finally { cancel?.Dispose(); }
    }

    private async Task CreateFromOfficeAsync()
    {
        var picked = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Choose the Word, Excel or PowerPoint file",
            AllowMultiple = false,
            SuggestedStartLocation = await StartFolderAsync(),
            FileTypeFilter = [new FilePickerFileType("Office documents") { Patterns = Creating.OfficeConverter.Patterns }],
        });
        // The pattern both rejects a cancelled picker or a file without a local path, and binds
        // the path to source.
        if (picked.Count == 0 || picked[0].TryGetLocalPath() is not { } source) return;

        // Each conversion writes converted.pdf into its own new temporary folder. That folder is
        // deleted on the cancel, failure and success paths, and an IOException during deletion is
        // ignored.
        var temp = Path.Combine(Directory.CreateTempSubdirectory("norronix-office-").FullName, "converted.pdf");
        using var cancel = new CancellationTokenSource();
        var started = DateTime.UtcNow;
        using var ticker = new System.Timers.Timer(1000);
        // The timer fires on a worker thread about once a second. The elapsed-seconds text is
        // posted to the UI thread because ShowProgress changes controls.
        ticker.Elapsed += (_, _) => Dispatcher.UIThread.Post(() =>
        {
            var seconds = (int)(DateTime.UtcNow - started).TotalSeconds;
            ShowProgress($"Converting {Path.GetFileName(source)}… {seconds} s");
        });
        ticker.Start();
        // The bar sits at a fixed 50% during conversion, and cancelling goes through the token
        // passed to the converter.
        ShowProgress($"Converting {Path.GetFileName(source)}…", percent: 50, onCancel: cancel.Cancel);

        string? error;
        // The converter returns an error message or null. Cancelling shows up as
        // OperationCanceledException.
        try { error = await Creating.OfficeConverter.ConvertAsync(source, temp, cancel.Token); }
        catch (OperationCanceledException)
        {
            // The ticker is stopped before the progress is hidden, so no further ticks are raised
            // to show it again.
            ticker.Stop();
            HideProgress();
            StatusText.Text = "Conversion cancelled.";
            try { Directory.Delete(Path.GetDirectoryName(temp)!, recursive: true); } catch (IOException) { }
            return;
        }
        ticker.Stop();

        HideProgress();
        // A missing output file counts as a failure even when the converter reported no error.
        if (error is not null || !File.Exists(temp))
        {
            try { Directory.Delete(Path.GetDirectoryName(temp)!, recursive: true); } catch (IOException) { }
            await Dialog.ShowMessageAsync(this, "Not converted", error ?? "The file couldn't be converted."); return;
        }

        // The bytes are read into memory before the temporary folder is deleted. SaveNewPdfAsync
        // then works only from those bytes.
        var pdf = await File.ReadAllBytesAsync(temp);
        try { Directory.Delete(Path.GetDirectoryName(temp)!, recursive: true); }
        catch (IOException) { }
        await SaveNewPdfAsync(pdf, Path.GetFileNameWithoutExtension(source), "Converted " + Path.GetFileName(source));
    }

    /// <summary>Save a newly made PDF (from pictures, the scanner or an Office file) under a name
    /// chosen now, then open it.</summary>
    private async Task SaveNewPdfAsync(byte[] pdf, string suggestedName, string what)
    {
        // The picker asks before overwriting an existing file and suggests the given name with
        // ".pdf" added.
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            SuggestedStartLocation = await StartFolderAsync(),
            Title = "Save the new PDF", SuggestedFileName = suggestedName + ".pdf", DefaultExtension = "pdf",
            FileTypeChoices = [new FilePickerFileType("PDF document") { Patterns = ["*.pdf"] }],
            ShowOverwritePrompt = true,
        });
        var path = file?.TryGetLocalPath();
        // A cancelled picker, or a chosen file with no local path, discards the new PDF. The
        // status line then says it was made but not saved.
        if (path is null) { StatusText.Text = what + ", but it wasn't saved."; return; }

        // AtomicFile.TryWrite runs on a worker thread and reports success as a bool. On failure,
        // nothing is opened.
        if (!await Task.Run(() => Engine.Storage.AtomicFile.TryWrite(path, pdf)))
        { await Dialog.ShowMessageAsync(this, "Not saved", $"NorroNix couldn't save {Path.GetFileName(path)}. The folder may be read-only or full."); return; }

        // The saved file is opened from disk, so the window then works on the written copy.
        await OpenPathAsync(path);
        StatusText.Text = what + " and saved it as " + Path.GetFileName(path) + ".";
    }

    // --- Compress ---------------------------------------------------------------------

    /// <summary>Ask how small to make the loaded PDF, then save a new, smaller copy. The
    /// original stays as it is.</summary>
    private async Task CompressAsync()
    {
        // The loaded document is captured here so it can be compared again after the dialog
        // closes.
        if (_document is not { } document) return;
        if (!await LicenseAllowsChangesAsync("compress a PDF")) return;

        // These fallbacks cover a document that has no path on disk.
        var original = Path.GetFileName(_documentPath) ?? "This PDF";
        var name = Path.GetFileNameWithoutExtension(_documentPath) ?? "Document";

        var path = _documentPath;
        // The size before compressing is 0 when there is no path or the file no longer exists.
        long before = path is not null && File.Exists(path) ? new FileInfo(path).Length : 0;

        var level = await CompressDialog.AskAsync(this, original, before);
        // The dialog awaits the user, so the loaded document is checked again by reference. If it
        // changed in the meantime, nothing is compressed.
        if (level is null || _document != document) return;      // cancelled, or the file moved on

        using var cancel = new CancellationTokenSource();
        var started = DateTime.UtcNow;
        // A Progress created here reports back on the UI thread. For example, picture 3 of 12
        // shows 25%. A total of 0 means the picture count isn't known, and the bar sits at 50%.
        var progress = new Progress<(int Done, int Total)>(p =>
        {
            var seconds = (int)(DateTime.UtcNow - started).TotalSeconds;
            var text = p.Total > 0
                ? $"Compressing: picture {p.Done:N0} of {p.Total:N0} · {seconds} s"
                : $"Compressing… {seconds} s";
            ShowProgress(text, p.Total > 0 ? 100.0 * p.Done / p.Total : 50, cancel.Cancel);
        });
        ShowProgress("Compressing…", 0, cancel.Cancel);

        CompressResult result;
        try
        {
            // The chosen DPI and quality are passed through, with JPEG as the image format.
            result = await InBackground(
                () => document.CompressedCopy(level.Dpi, level.Quality, Imaging.Jpeg, progress, cancel.Token),
                // The PDF was closed or swapped while it worked.
                CompressResult.Failure("The PDF was closed while it was being compressed."));
        }
        catch (OperationCanceledException)
        {
            HideProgress();
            StatusText.Text = "Compress cancelled. Nothing was saved.";
            return;
        }

        HideProgress();
        // A null Pdf means compression failed. The engine's Problem text is shown, or a general
        // message if it has none.
        if (result.Pdf is not { } smaller)
        {
            await Dialog.ShowMessageAsync(this, "Not compressed",
                result.Problem ?? "NorroNix couldn't make this PDF smaller.");
            return;
        }

        // The size summary is built before saving, so it appears in the status line even when the
        // user declines to save.
        var summary = $"From {CompressDialog.Size(result.Before)} to {CompressDialog.Size(result.After)}: "
                      + $"{result.PercentSmaller}% smaller.";
        // The suggested file name is the original name plus " (compressed)". A null target means
        // the save picker was cancelled.
        var target = await PickSavePathAsync("Save the smaller copy", name + " (compressed).pdf");
        if (target is null)
        {
            StatusText.Text = summary + " Not saved.";
            return;
        }

        // The smaller bytes go only to the chosen target; the loaded document object is left as it
        // is.
        var wrote = await Task.Run(() => Engine.Storage.AtomicFile.TryWrite(target, smaller));
        // The resaved-picture count is added only when it is above zero, and is pluralised like "1
        // picture" or "2 pictures".
        StatusText.Text = wrote
            ? $"Saved {Path.GetFileName(target)}. {summary}"
                + (result.PicturesShrunk > 0 ? $" {result.PicturesShrunk:N0} picture{(result.PicturesShrunk == 1 ? "" : "s")} "
                   + "resaved." : "")
                + " This PDF hasn't changed."
            : "NorroNix couldn't save " + Path.GetFileName(target) + ". The folder may be read-only or full.";
    }
}
