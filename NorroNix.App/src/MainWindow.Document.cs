/*
 * Builds new files from the open PDF without changing it: extracting selected pages, splitting
 * into several PDFs, combining files, and making a verified PDF/A archive copy. It also runs a
 * "prepare a form" mode that turns drags on a page into new form fields. Most commands keep the
 * current document in a local and compare it with _document after awaits, so they stop if the PDF
 * was closed or replaced while a dialog was up. Heavy work runs through InBackground or Task.Run,
 * and every output goes through AtomicFile.TryWrite between ShowProgress and HideProgress. The
 * pointer handlers share _prepareDragStart, which the press sets and the release or
 * ExitPrepareForm clears.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using NorroNix.App.Dialogs;
using NorroNix.Engine;
using NorroNix.Engine.Storage;

namespace NorroNix.App;

public partial class MainWindow
{
    // Combine files, Split and Extract pages (the ones that make a new PDF from an open one), and the archive copy.
    private async Task ExtractSelectedAsync()
    {
        // Captured once, so the later `_document != document` checks can tell whether the PDF
        // closed or changed while the picker was open.
        var document = _document;
        if (document is null || _organizeSelected.Count == 0 ||
            !await LicenseAllowsChangesAsync("extract pages"))
        {
            return;
        }
        // The selection is copied here, so later changes to _organizeSelected during the awaited
        // picker can't change which pages are extracted.
        var pages = _organizeSelected.ToList();
        // GetFileNameWithoutExtension gives null only when _documentPath is null, and then
        // "Document" is used as the base name.
        var baseName = Path.GetFileNameWithoutExtension(_documentPath) ?? "Document";
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Save the selected pages as a new PDF",
            SuggestedStartLocation = await StartFolderAsync(),
            SuggestedFileName = $"{baseName} ({PageRanges.Describe(pages)}).pdf",
            DefaultExtension = "pdf",
            FileTypeChoices = [new FilePickerFileType("PDF document") { Patterns = ["*.pdf"] }],
            ShowOverwritePrompt = true,
        });
        // A null path means the picker was cancelled or the chosen item has no local path; either
        // way nothing is written.
        var path = file?.TryGetLocalPath();
        if (path is null || _document != document)
        {
            return;
        }
        // The check runs after the picker because only then is the target known; the user gets a
        // message and nothing is written.
        if (IsOpenDocument(path))
        {
            await Dialog.ShowMessageAsync(this, "Choose another name",
                "That's the PDF you have open. Save the pages under a different name, so this PDF isn't replaced.");
            return;
        }
        ShowProgress($"Saving {PageRanges.Describe(pages)} to {Path.GetFileName(path)}…", 50);
        // A null result counts as a failed extraction, and the short-circuit below then skips the
        // write.
        var bytes = await InBackground(() => document.ExtractPages(pages));
        // The write runs on the thread pool, and AtomicFile.TryWrite reports failure as false
        // instead of throwing.
        var saved = bytes is not null && await Task.Run(() => AtomicFile.TryWrite(path, bytes));
        HideProgress();
        if (!saved)
        {
            await Dialog.ShowMessageAsync(this, "Couldn't save the pages",
                "NorroNix couldn't save the new PDF there. The location may be read-only, full, or the file open in another program.");
            return;
        }
        // Only a file that was actually written is added to the recent list.
        _recent.Add(path);
        StatusText.Text = $"Saved {PageRanges.Describe(pages)} as {Path.GetFileName(path)}. This PDF hasn't changed.";
    }

    // Split: cuts the open PDF into several PDFs on disk, all of it offline.
    private async Task SplitAsync()
    {
        var document = _document;
        if (document is null || !await LicenseAllowsChangesAsync("split this PDF"))
        {
            return;
        }
        // Stopped before the dialog: with one page there is no second range to cut off.
        if (document.PageCount < 2)
        {
            await Dialog.ShowMessageAsync(this, "Nothing to split", "This PDF has only one page.");
            return;
        }
        // The current selection is handed to the dialog, which returns the page ranges, or null
        // when cancelled.
        var ranges = await SplitDialog.AskAsync(this, document.PageCount, _organizeSelected.ToList());
        // A single range would only copy the whole selection into one file, so it is treated like
        // a cancel.
        if (ranges is null || ranges.Count <= 1 || _document != document)
        {
            return; // cancelled, or it closed while the dialog was open
        }
        var folder = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Choose the folder for the split files",
            SuggestedStartLocation = await StartFolderAsync(),
            AllowMultiple = false,
        });
        if (folder.Count == 0 || folder[0].TryGetLocalPath() is not { } folderPath || _document != document)
        {
            return;
        }
        var baseName = Path.GetFileNameWithoutExtension(_documentPath) ?? "Document";
        using var cancel = new CancellationTokenSource();
        var written = new List<string>(); // the files saved so far, so a failure or a cancel still says what was left behind
        string? failure = null;
        for (var i = 0; i < ranges.Count; i++)
        {
            if (cancel.IsCancellationRequested)
            {
                break;
            }
            var range = ranges[i];
            // FreePath builds the file name from the base name and the range text, inside the
            // chosen folder.
            var path = PageRanges.FreePath(folderPath, baseName, range.ToString());
            // The bar covers 0 to 100 by file. With 4 ranges, file 3 (i = 2) shows 50%. Cancel is
            // only checked at the top of the loop, so the file being written still finishes.
            ShowProgress($"Saving file {i + 1:N0} of {ranges.Count:N0}: {Path.GetFileName(path)}", 100.0 * i / ranges.Count, cancel.Cancel);
            // Each range is a run of consecutive page indices. For example, First 4 and Count 3
            // extract pages 4, 5 and 6.
            var bytes = await InBackground(() => document.ExtractPages([.. Enumerable.Range(range.First, range.Count)]));
            if (_document != document) // closed while this file was being written
            {
                failure = "The PDF was closed while it was being split.";
                break;
            }
            // Either an extraction failure or a failed write stops the loop. The files already
            // written stay on disk and are listed below.
            if (bytes is null || !await Task.Run(() => AtomicFile.TryWrite(path, bytes)))
            {
                failure = $"NorroNix couldn't save {Path.GetFileName(path)}. The folder may be read-only or full.";
                break;
            }
            written.Add(path);
        }
        HideProgress();
        // "1 file" is singular; any other count, including 0, reads "N files".
        var made = written.Count == 1 ? "1 file" : $"{written.Count:N0} files";
        if (failure is not null)
        {
            await Dialog.ShowMessageAsync(this, "The split stopped", $"{failure} {made} of {ranges.Count:N0} were saved in {folderPath} before it stopped.");
        }
        // A cancel takes priority in the status line. After a failure the dialog has already
        // explained, so the status text is left as it was.
        StatusText.Text = cancel.IsCancellationRequested
            ? $"Split cancelled. {made} of {ranges.Count:N0} were saved in {folderPath}."
            : failure is null ? $"Split into {made} in {folderPath}. This PDF hasn't changed." : StatusText.Text;
    }

    // Saving over the PDF that's open would replace a file NorroNix still has open for reading, so those are refused.
    private bool IsOpenDocument(string path) =>
        _documentPath is { } open && string.Equals(Path.GetFullPath(open), Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase);

    // Opens one combine source off the UI thread. Returns null when it won't open (its password, when it has one, was asked for).
    private async Task<PdfDocument?> OpenSourceAsync(string path)
    {
        // Used in the progress text, the password prompt and error messages.
        var name = Path.GetFileName(path);
        // An Office document is turned into a PDF first, and that is what is opened.
        if (Creating.OfficeConverter.Patterns.Contains("*" + Path.GetExtension(path).ToLowerInvariant()))
        {
            // Each conversion gets its own temporary folder. The finally below deletes the folder
            // and its contents recursively, whether conversion worked or not.
            var folder = Directory.CreateTempSubdirectory("norronix-office-").FullName;
            var converted = Path.Combine(folder, Path.ChangeExtension(name, ".pdf"));
            ShowProgress($"Converting {name}…", percent: 50);
            // The conversion can't be cancelled from here. A null error means success, but the
            // file is still checked for existence before it is opened.
            var error = await Creating.OfficeConverter.ConvertAsync(path, converted, CancellationToken.None);
            HideProgress();
            try
            {
                // The recursive call puts the converted PDF through the same password loop, and it
                // returns before the finally removes the folder.
                if (error is null && File.Exists(converted)) return await OpenSourceAsync(converted);
                await Dialog.ShowMessageAsync(this, "Not converted", error ?? "The file couldn't be converted.");
                return null;
            }
            finally { Directory.Delete(folder, true); }
        }
        // Null on the first attempt, so an unprotected file opens with no prompt.
        string? password = null;
        // At most five opens: the first without a password, then up to four password tries. After
        // that no password is asked for: the file counts as not opening, and its message is shown.
        for (var attempt = 0; attempt < 5; attempt++)
        {
            // The open runs on the thread pool, and the UI thread waits for its status.
            var result = await Task.Run(() => PdfDocument.Open(path, password));
            switch (result.Status)
            {
                case OpenStatus.Opened:
                    return result.Document;
                // The when guard covers both statuses. On attempts 0 to 3 a password is asked for;
                // on attempt 4 a password status falls to default and its message is shown.
                case OpenStatus.NeedsPassword or OpenStatus.WrongPassword when attempt < 4:
                    HideProgress();
                    password = await PasswordDialog.AskAsync(this,
                        result.Status == OpenStatus.WrongPassword ? $"{name} (that password didn't work, try again)" : name,
                        "PDF password");
                    // A cancelled or empty prompt ends the whole open; it doesn't count as another
                    // try.
                    if (string.IsNullOrEmpty(password))
                    {
                        return null; // skips that file
                    }
                    // This break leaves only the switch, so the loop retries with the new
                    // password.
                    break;
                default:
                    HideProgress();
                    await Dialog.ShowMessageAsync(this, "Couldn't open a file", $"{name}: {result.Message}");
                    return null;
            }
        }
        return null;
    }

    // Combine files: pick PDFs and images in order, get one PDF out, all of it offline.
    private async Task CombineFilesAsync()
    {
        if (!await LicenseAllowsChangesAsync("combine files"))
        {
            return;
        }
        // The open PDF is already here (_documentPath), so the chooser lists it without opening it a second time.
        string[] open = _documentPath is not null && _document is not null ? [_documentPath] : [];
        var paths = await CombineDialog.AskAsync(this, open, await StartFolderAsync());
        // Combining needs at least two sources, so one file or a cancel ends the command here.
        if (paths is null || paths.Count < 2)
        {
            return; // cancelled, or fewer than two files
        }
        // opened keeps every source in the chosen order. owned holds only the documents opened
        // here, which this method must dispose; the open PDF is never put in owned.
        var opened = new List<PdfDocument>(paths.Count);
        var owned = new List<PdfDocument>(paths.Count); // the fresh PDFs opened here (images are PDFs too)
        using var cancel = new CancellationTokenSource();
        try
        {
            for (var i = 0; i < paths.Count; i++)
            {
                var name = Path.GetFileName(paths[i]);
                // Opening fills the bar from 0 to 40%. With 3 files, file 2 shows 13.3%.
                ShowProgress($"Opening file {i + 1:N0} of {paths.Count:N0}: {name}", 40.0 * i / paths.Count, cancel.Cancel);
                if (IsOpenDocument(paths[i]) && _document is { } current)
                {
                    opened.Add(current); // the open PDF stays open; the combine only reads it
                    continue;
                }
                var document = await OpenSourceAsync(paths[i]);
                // Cancel is checked after each open. A document that finished opening just after
                // the cancel is disposed at once, since it isn't in owned yet.
                if (document is null || cancel.IsCancellationRequested)
                {
                    document?.Dispose();
                    StatusText.Text = cancel.IsCancellationRequested ? "Combining cancelled." : $"Combining stopped: {name} couldn't be opened.";
                    return;
                }
                owned.Add(document);
                opened.Add(document);
            }
            // Signed files still combine, but a signature only covers the file it was made in, so in the combined
            // file it shows as changed. Warn once, before the output path is picked.
            string[] signed = [.. opened.Select((document, _) => document.GetSignatures().Count > 0 ? Path.GetFileName(document.SourcePath) : null).OfType<string>().Distinct()];
            // Sources with signatures trigger one confirmation. Up to three names are listed, then
            // "and others".
            if (signed.Length > 0)
            {
                HideProgress(); // the progress strip's cancel must not fire under the dialog
                // Only the exact "Combine anyway" answer continues; closing the dialog counts as a
                // cancel.
                if (await Dialog.AskAsync(this, "Some files are signed",
                    $"{string.Join(", ", signed.Take(3))}{(signed.Length > 3 ? " and others" : "")} {(signed.Length == 1 ? "is" : "are")} signed. Their pages will be in the combined PDF, but a signature only covers the file it was made in, so it will show as changed.",
                    ["Combine anyway", "Cancel"]) != "Combine anyway")
                {
                    return;
                }
            }
            // Summed as long, so many large files can't overflow int before the comparison with
            // MaxPages.
            var total = opened.Sum(static document => (long)document.PageCount);
            if (total > PdfDocument.MaxPages)
            {
                HideProgress();
                await Dialog.ShowMessageAsync(this, "Too many pages",
                    $"Together these files have {total:N0} pages, more than NorroNix handles in one PDF ({PdfDocument.MaxPages:N0}).");
                return;
            }
            // Combining fills 40 to 95%. With 4 files and 2 done the bar shows 67.5%. Math.Min
            // keeps it at 95 even if done overshoots the file count.
            var progress = new Progress<int>(done =>
                ShowProgress($"Combining: {done:N0} of {opened.Count:N0} files added", 40.0 + Math.Min(done, opened.Count) * 55.0 / opened.Count));
            ShowProgress($"Combining: 0 of {opened.Count:N0} files added", 40, cancel.Cancel);
            // A null result means failure or cancel, and the token state below tells the two
            // apart.
            var combined = await InBackground(() => PdfDocument.Combine(opened, progress, cancel.Token));
            HideProgress();
            if (combined is null)
            {
                if (!cancel.IsCancellationRequested)
                {
                    await Dialog.ShowMessageAsync(this, "Couldn't combine the files", "NorroNix couldn't combine these PDFs. Nothing was saved.");
                }
                StatusText.Text = cancel.IsCancellationRequested ? "Combining cancelled. Nothing was saved." : "Combining failed. Nothing was saved.";
                return;
            }
            // The suggested output name comes from the first chosen file, whatever its type.
            var first = Path.GetFileNameWithoutExtension(paths[0]);
            var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Save the combined PDF",
                SuggestedStartLocation = await StartFolderAsync(),
                SuggestedFileName = $"{first} (combined).pdf",
                DefaultExtension = "pdf",
                FileTypeChoices = [new FilePickerFileType("PDF document") { Patterns = ["*.pdf"] }],
                ShowOverwritePrompt = true,
            });
            var path = file?.TryGetLocalPath();
            if (path is null)
            {
                StatusText.Text = "Combining cancelled. Nothing was saved.";
                return;
            }
            // Refused after the combine has run, so the combined bytes are dropped and nothing is
            // written.
            if (IsOpenDocument(path))
            {
                await Dialog.ShowMessageAsync(this, "Choose another name", "That's the PDF you have open. Save the combined PDF under a different name.");
                return;
            }
            ShowProgress($"Saving {Path.GetFileName(path)}…", 95);
            var saved = await Task.Run(() => AtomicFile.TryWrite(path, combined));
            HideProgress();
            if (!saved)
            {
                await Dialog.ShowMessageAsync(this, "Couldn't save", "NorroNix couldn't save the combined PDF there. The location may be read-only, full, or the file open in another program.");
                return;
            }
            // The temporary documents go, and the combined PDF opens in their place.
            foreach (var document in owned)
            {
                document.Dispose();
            }
            // Clearing owned keeps the finally from disposing these documents a second time.
            owned.Clear();
            // The saved combined PDF is opened as the current document.
            await OpenPathAsync(path);
            StatusText.Text = $"Combined {paths.Count:N0} files ({Pages((int)total)}) into {Path.GetFileName(path)}.";
        }
        finally
        {
            // Runs on every early return as well, so the progress strip never stays up and any
            // sources still in owned are disposed.
            HideProgress();
            foreach (var document in owned)
            {
                document.Dispose();
            }
        }
    }

    // Save an archive copy (PDF/A-2b): a self-contained file that doesn't change for decades. The work runs off the
    // UI thread, and the copy is checked before the name to save it under is asked for.
    private async Task ArchiveCopyAsync()
    {
        var document = _document;
        if (document is null)
        {
            return;
        }
        var name = Path.GetFileNameWithoutExtension(_documentPath) ?? "Document";
        // Only the exact confirm answer continues, and only if the same PDF is still open after
        // the dialog.
        if (await Dialog.AskAsync(this, "Save an archive copy (PDF/A)",
            "An archive copy looks the same on every computer for decades: its fonts are carried inside it, its colours are fixed, and nothing in it runs or reaches outside the file. Courts, government records and long-term archives ask for it (PDF/A-2b). This PDF isn't changed; the copy is saved separately, after NorroNix checks it.",
            ["Make the archive copy", "Cancel"]) != "Make the archive copy" || _document != document)
        {
            return;
        }
        using var cancel = new CancellationTokenSource();
        // The start time feeds the remaining-time estimate in Report.
        var started = DateTime.UtcNow;
        void Report(double fraction)
        {
            var capped = Math.Clamp(fraction, 0, 0.999); // only the verify step reports 1
            // The estimate is elapsed time divided by fraction, times the fraction left. Below 4%
            // it is NaN, since early estimates swing widely. For example, 12 s elapsed at 0.5
            // gives 12 s left, shown as "About 10 seconds left".
            var remaining = capped > 0.04 ? (DateTime.UtcNow - started).TotalSeconds / capped * (1 - capped) : double.NaN;
            // Under 10 seconds no time is shown; from 60 seconds up the text switches to minutes.
            var time = double.IsNaN(remaining) ? " This isn't going to be quick."
                : remaining < 10 ? ""
                : remaining < 60 ? $" About {Math.Max(5, (int)Math.Round(remaining / 10) * 10)} seconds left."
                : $" About {(int)Math.Round(remaining / 60)} minutes left.";
            // The cast truncates, so the capped 0.999 shows as 99%.
            ShowProgress($"Making the archive copy… {(int)(capped * 100)}%.{time}", capped * 100, cancel.Cancel);
        }
        // The first report has no estimate yet, so it shows 0% with the "isn't going to be quick"
        // text.
        Report(0);
        PdfAResult result;
        try
        {
            var progress = new Progress<double>(Report);
            // The second argument is a failure result whose message says the PDF was closed while
            // the copy was made.
            result = await InBackground(
                () => document.CreateArchiveCopy(progress, cancel.Token),
                PdfAResult.Failure("The PDF was closed while the copy was being made."));
        }
        catch (OperationCanceledException)
        {
            HideProgress();
            StatusText.Text = "Stopped. No archive copy was made.";
            return; // nothing was written
        }
        // Cancelling from the progress strip surfaces as OperationCanceledException above; any
        // other outcome reaches this point.
        HideProgress();
        // The result's Message and Notes are joined with blank lines, so every reason is shown.
        if (result.Pdf is not { } archive)
        {
            // Fail closed: the copy either passes NorroNix's own verifier or it isn't saved, with the reason shown.
            await Dialog.ShowMessageAsync(this, "No archive copy made", string.Join("\n\n", [result.Message, .. result.Notes]));
            return;
        }
        var target = await PickSavePathAsync("Save the archive copy", $"{name} (archive).pdf");
        if (target is null)
        {
            StatusText.Text = "The archive copy wasn't saved.";
            return;
        }
        // The archive bytes are written on the thread pool; on failure nothing is added to the
        // recent list.
        var saved = await Task.Run(() => AtomicFile.TryWrite(target, archive));
        if (!saved)
        {
            await Dialog.ShowMessageAsync(this, "Not saved", $"NorroNix couldn't save {Path.GetFileName(target)}. The folder may be read-only or full.");
            return;
        }
        // The list returned by _recent.Add is handed to ShowRecentFiles, so the recent-files view
        // shows the new copy.
        ShowRecentFiles(_recent.Add(target));
        StatusText.Text = $"Saved {Path.GetFileName(target)}, a PDF/A-2b archive copy. This PDF hasn't changed.";
        // Notes from a copy that passed are still shown once it has been saved.
        if (result.Notes.Count > 0)
        {
            await Dialog.ShowMessageAsync(this, "Archive copy saved", $"Saved {Path.GetFileName(target)}.\n\n{string.Join("\n\n", result.Notes)}");
        }
    }

    /// <summary>
    /// The four kind buttons all go through SelectPrepareKind. Done leaves the mode and opens Fill
    /// &amp; Sign only when the document has form fields.
    /// </summary>
    private void InitializePrepareForm()
    {
        PrepareTextButton.Click += (_, _) => SelectPrepareKind(NewFieldKind.Text);
        PrepareMultilineButton.Click += (_, _) => SelectPrepareKind(NewFieldKind.MultilineText);
        PrepareCheckboxButton.Click += (_, _) => SelectPrepareKind(NewFieldKind.Checkbox);
        PrepareSignatureButton.Click += (_, _) => SelectPrepareKind(NewFieldKind.Signature);
        PrepareDoneButton.Click += (_, _) =>
        {
            ExitPrepareForm();
            // With no document, the null-conditional count is null, the comparison is false, and
            // Fill & Sign stays hidden.
            if (_document?.GetFormFields().Count > 0)
            {
                ShowFillSign(true);
            }
        };
    }

    // Prepare a form: drag a box on a page to place a text field, a multiline field, a checkbox or a signature field.
    private async Task EnterPrepareFormAsync()
    {
        var document = _document;
        if (document is null || !await LicenseAllowsChangesAsync("prepare a form"))
        {
            return;
        }
        // Refused before any mode changes, so the current view stays as it was.
        if (document.IsPasswordProtected)
        {
            await Dialog.ShowMessageAsync(this, "This PDF has a password", "Fields can't be added to a password-protected PDF. Remove the password first (Protect a PDF), then add the fields.");
            return;
        }
        // The other editing modes are left first, so only one mode handles page presses at a time.
        ExitEditText();
        ExitOrganize();
        ExitComments();
        ExitRedact();
        ShowFillSign(false);
        EndPlacement(null);
        // The flag is set before the handlers can see a press. _prepareKind is reused, so the last
        // chosen kind carries over.
        _preparing = true;
        PrepareBar.IsVisible = true;
        SelectPrepareKind(_prepareKind);
        ShowPreparedFields();
    }

    private void ExitPrepareForm()
    {
        // Returns early, so calling it when the mode isn't active does nothing.
        if (!_preparing)
        {
            return;
        }
        _preparing = false;
        // Drops any drag that was still in progress, so a later move or release is ignored.
        _prepareDragStart = null;
        PrepareBar.IsVisible = false;
        foreach (var page in _pages)
        {
            // Every page loses its marks and field outlines, and its cursor goes back to the text
            // I-beam.
            page.SetRedactionMarks([], null);
            page.SetFields([], null);
            page.Overlay.Cursor = new Cursor(StandardCursorType.Ibeam);
        }
    }

    private void SelectPrepareKind(NewFieldKind kind)
    {
        // Exactly one of the four toggle buttons ends up checked.
        _prepareKind = kind;
        PrepareTextButton.IsChecked = kind == NewFieldKind.Text;
        PrepareMultilineButton.IsChecked = kind == NewFieldKind.MultilineText;
        PrepareCheckboxButton.IsChecked = kind == NewFieldKind.Checkbox;
        PrepareSignatureButton.IsChecked = kind == NewFieldKind.Signature;
        PrepareHint.Text = "Drag a box on the page where the field goes.";
        foreach (var page in _pages)
        {
            // The cross cursor shows that dragging on a page places a field.
            page.Overlay.Cursor = new Cursor(StandardCursorType.Cross);
        }
    }

    private void ShowPreparedFields()
    {
        // With no document the list is empty and the hint falls back to the first-use text.
        var fields = _document?.GetFormFields() ?? [];
        foreach (var page in _pages)
        {
            // Each page shows only the fields whose PageIndex matches its own index.
            page.SetFields([.. fields.Where(f => f.PageIndex == page.Index)], null);
        }
        // For example, one field reads "1 field so far" and three read "3 fields so far".
        PrepareHint.Text = fields.Count == 0
            ? "Drag a box on the page where the field goes."
            : $"{fields.Count:N0} field{(fields.Count == 1 ? "" : "s")} so far. Drag a box to add another.";
    }

    // Rubber-band pointer handling for Prepare a form mode: turns a drag on a page into one new field at the dragged frame.
    // Returns true while the mode owns the gesture, so the other rubber-band handlers stand down.
    private bool HandlePreparePressed(PageView page, PointerPressedEventArgs e)
    {
        // Only a left-button press in prepare mode starts a drag; anything else is left to the
        // other handlers.
        if (!_preparing || !e.GetCurrentPoint(page.Overlay).Properties.IsLeftButtonPressed)
        {
            return false;
        }
        // Positions are kept as fractions of the page, so the frame doesn't depend on zoom.
        var (x, y) = page.ToPageFraction(e.GetPosition(page.Overlay));
        _prepareDragStart = (page, x, y);
        // Capturing the pointer sends the moves and the release to this overlay even if the
        // pointer leaves it.
        e.Pointer.Capture(page.Overlay);
        e.Handled = true;
        return true;
    }

    private bool HandlePrepareMoved(PageView page, PointerEventArgs e)
    {
        // Moves over any other page are ignored, and false lets other handlers take them.
        if (_prepareDragStart is not { } start || !ReferenceEquals(start.Page, page))
        {
            return false;
        }
        var (x, y) = page.ToPageFraction(e.GetPosition(page.Overlay));
        // Shows the live frame between the press point and the pointer.
        page.SetPlacement(Between(start.X, start.Y, x, y));
        return true;
    }

    private void HandlePrepareReleased(PageView page, PointerReleasedEventArgs e)
    {
        if (!_preparing || _prepareDragStart is not { } start || !ReferenceEquals(start.Page, page))
        {
            return;
        }
        // The drag state is cleared before the field is added, so a second release can't add it
        // again.
        _prepareDragStart = null;
        page.SetPlacement(null);
        var (x, y) = page.ToPageFraction(e.GetPosition(page.Overlay));
        var rect = Between(start.X, start.Y, x, y);
        // The frame is measured in points. On a 612-point-wide page a fractional width of 0.005 is
        // about 3 points, below the 6-point minimum, so it counts as a click.
        if (rect.Width * page.WidthPoints < 6 || rect.Height * page.HeightPoints < 6)
        {
            // A click (or a sliver) creates a default-size field at the click: a checkbox small and square, a signature wider,
            // a multiline taller.
            var (defaultWidth, defaultHeight) = _prepareKind switch
            {
                NewFieldKind.Checkbox => (14.0, 14.0),
                NewFieldKind.Signature => (200.0, 40.0),
                NewFieldKind.MultilineText => (300.0, 60.0),
                _ => (200.0, 22.0),
            };
            // The default size is turned into page fractions from the press point. A 200-point
            // text field on a 612-point page spans 0.327. Math.Min stops the far edge at 1, so
            // near the page edge the field comes out smaller.
            rect = new PageRect(start.X, start.Y,
                Math.Min(1, start.X + defaultWidth / page.WidthPoints),
                Math.Min(1, start.Y + defaultHeight / page.HeightPoints));
        }
        // The release handler returns void, so the async field creation is handed to Fire instead
        // of being awaited.
        Fire(AddFieldAsync(page.Index, rect));
    }
}
