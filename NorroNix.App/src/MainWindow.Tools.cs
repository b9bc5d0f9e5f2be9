/*
 * Turns Tools-screen commands into actions on the open PDF, fills the start screen with recent
 * files and pinned-folder cards, and handles opening, the About box, the progress panel and
 * comments mode for the main window. Each way of opening a file (the picker, a file row, a drop or
 * a password retry) ends in OpenPathAsync, which parses the file off the UI thread and either
 * shows the document, shows the password view or reports the error. Tools that need a document
 * either act on `_document` at once or ask for a file first and go on only if a different document
 * ended up open. Shared window state such as `_document`, `_pendingPasswordPath`, `_about`,
 * `_progressCancel` and `_commenting` carries results between these methods.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using NorroNix.Engine;
using NorroNix.App.Dialogs;
using NorroNix.App.Icons;

namespace NorroNix.App;

public partial class MainWindow
{
    /// <summary>Runs whatever the Tools screen's button or its File menu entry represents.</summary>
    private void RunTool(Tool tool)
    {
        // Dispatch is by the string id, so an id with no case here falls to the default and only
        // gets a "coming soon" status message.
        switch (tool.Id)
        {
            case "open": Fire(OpenFromPickerAsync()); break;
            // Find, print, fill-sign and certificate only open the picker when no PDF is loaded;
            // the tool is not re-run afterwards, which is why the status text tells the user to
            // pick it again.
            case "find":
                if (_document is not null) { ShowView(DocumentView); ExitOrganize(); OpenFind(); }
                else { StatusText.Text = "Open a PDF first, then use " + tool.Name + "."; Fire(OpenFromPickerAsync()); }
                break;
            case "print":
                if (_document is not null) { ShowView(DocumentView); Fire(PrintAsync()); }
                else { StatusText.Text = "Open a PDF first, then use " + tool.Name + "."; Fire(OpenFromPickerAsync()); }
                break;
            case "fill-sign":
                if (_document is not null) { ShowView(DocumentView); ExitOrganize(); ShowFillSign(true); }
                else { StatusText.Text = "Open a PDF first, then use " + tool.Name + "."; Fire(OpenFromPickerAsync()); }
                break;
            case "certificate":
                if (_document is not null)
                {
                    // Signing with a certificate opens the fill-and-sign panel first and then
                    // starts the certificate flow passed to Fire.
                    ShowView(DocumentView);
                    ExitOrganize();
                    ShowFillSign(true);
                    Fire(SignWithCertificateAsync());
                }
                else { StatusText.Text = "Open a PDF first, then use " + tool.Name + "."; Fire(OpenFromPickerAsync()); }
                break;
            case "ask":
                // OpenThenAsync runs the tool only after a new document has opened, so cancelling
                // the picker leaves the tool unstarted.
                if (_document is not null) { ShowView(DocumentView); Fire(AskAboutPdfAsync()); }
                else Fire(OpenThenAsync(AskAboutPdfAsync, "Open a PDF to ask about it."));
                break;
            case "edit":
                if (_document is not null) { ShowView(DocumentView); Fire(EnterEditTextAsync()); }
                else Fire(OpenThenAsync(EnterEditTextAsync, "Open a PDF to edit its text."));
                break;
            case "organize":
                if (_document is not null) { ShowView(DocumentView); Fire(EnterOrganizeAsync()); }
                else Fire(OpenThenOrganizeAsync());
                break;
            case "export":
                if (_document is not null) { ShowView(DocumentView); Fire(ExportAsync()); }
                else Fire(OpenThenAsync(ExportAsync, "Open a PDF to export it."));
                break;
            case "comments":
                if (_document is not null) { ShowView(DocumentView); Fire(EnterCommentsAsync()); }
                else Fire(OpenThenAsync(EnterCommentsAsync, "Open a PDF to add comments."));
                break;
            case "stamp":
                if (_document is not null) { ShowView(DocumentView); Fire(AddStampAsync()); }
                else Fire(OpenThenAsync(AddStampAsync, "Open a PDF to stamp it."));
                break;
            case "protect":
                if (_document is not null) { ShowView(DocumentView); Fire(ProtectAsync()); }
                else Fire(OpenThenAsync(ProtectAsync, "Open a PDF to protect it."));
                break;
            case "compress":
                if (_document is not null) { ShowView(DocumentView); Fire(CompressAsync()); }
                else Fire(OpenThenAsync(CompressAsync, "Open a PDF to compress it."));
                break;
            case "archive":
                if (_document is not null) { ShowView(DocumentView); Fire(ArchiveCopyAsync()); }
                else Fire(OpenThenAsync(ArchiveCopyAsync, "Open a PDF to make an archive copy of it."));
                break;
            case "ocr":
                if (_document is not null) { ShowView(DocumentView); Fire(RecognizeTextAsync()); }
                else Fire(OpenThenAsync(RecognizeTextAsync, "Open a scanned PDF to make it searchable."));
                break;
            case "redact":
                if (_document is not null) { ShowView(DocumentView); Fire(EnterRedactAsync()); }
                else Fire(OpenThenAsync(EnterRedactAsync, "Open a PDF to redact it."));
                break;
            case "prepare-form":
                if (_document is not null) { ShowView(DocumentView); Fire(EnterPrepareFormAsync()); }
                else Fire(OpenThenAsync(EnterPrepareFormAsync, "Open a PDF to add form fields to it."));
                break;
            // Create, compare and combine work without an open document, so they start directly
            // whatever `_document` holds.
            case "create":
                Fire(CreatePdfAsync());
                break;
            case "compare":
                Fire(CompareAsync());
                break;
            case "accessibility":
                if (_document is not null) { ShowView(DocumentView); Fire(CheckAccessibilityAsync()); }
                else Fire(OpenThenAsync(CheckAccessibilityAsync, "Open a PDF to check how accessible it is."));
                break;
            case "combine":
                Fire(CombineFilesAsync());
                break;
            default:
                StatusText.Text = tool.Name + " is coming soon. NorroNix is in early development.";
                break;
        }
    }

    /// <summary>
    /// A small left-aligned badge using the "soon" style class, with an 8-pixel left gap from
    /// whatever precedes it.
    /// </summary>
    private static Border SoonTag(string text = "Coming soon")
        => new()
        {
            Classes = { "soon" },
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
            Margin = new Avalonia.Thickness(8, 0, 0, 0),
            Child = new TextBlock { Text = text },
        };

    /// <summary>Sets a control's top margin and returns it, so it can be written inline.</summary>
    private static Control WithTopMargin(Control control, double top)
    {
        // The whole margin is replaced, so any left, right or bottom margin the control had
        // becomes zero.
        control.Margin = new Avalonia.Thickness(0, top, 0, 0);
        return control;
    }

    /// <summary>
    /// Falls back to black when the key is missing or the resource found is not a brush, so callers
    /// never receive null.
    /// </summary>
    private IBrush Brush(string key)
        => this.TryFindResource(key, out var value) && value is IBrush brush ? brush : Brushes.Black;

    // --- Start screen ---

    private void ShowRecentFiles(IReadOnlyList<string> paths)
    {
        // The list is rebuilt from scratch in the order given, one row per path.
        RecentList.Children.Clear();
        foreach (var path in paths)
            RecentList.Children.Add(FileButton(
                System.IO.Path.GetFileName(path),
                System.IO.Path.GetDirectoryName(path) ?? "",
                path));
        // The empty-state text shows only when there are no recent paths.
        NoRecentText.IsVisible = paths.Count == 0;
    }

    /// <summary>
    /// Builds one clickable row: icon in an auto-width column and name over detail in the
    /// stretching column, with the full path as tooltip.
    /// </summary>
    private Button FileButton(string name, string detail, string path)
    {
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        row.Children.Add(new IconView("file-text", IconSize)
        {
            Foreground = Brush("BrandBrush"),
            Margin = new Avalonia.Thickness(0, 0, 12, 0),
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
        });

        var text = new StackPanel { Spacing = 2 };
        text.Children.Add(new TextBlock
        {
            Text = name,
            FontWeight = Avalonia.Media.FontWeight.SemiBold,
            TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
        });
        text.Children.Add(new TextBlock
        {
            Text = detail,
            FontSize = 13,
            Foreground = Brush("Ink2Brush"),
            TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
        });
        Grid.SetColumn(text, 1);
        row.Children.Add(text);

        var button = new Button { Content = row };
        button.Classes.Add("tool");
        button.MaxWidth = 760;
        button.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left;
        ToolTip.SetTip(button, path);
        // Clicking goes through OpenPathAsync, so the discard-changes question is asked before the
        // file replaces the current document.
        button.Click += async (_, _) => await OpenPathAsync(path);
        return button;
    }

    // --- Pinned folders ---

    private void ShowPinnedFolders()
    {
        // Cards are rebuilt from scratch each call; the unpin handler below calls this method
        // again to redraw after removing a folder.
        PinnedPanel.Children.Clear();

        var pinned = _pinned.Load();
        foreach (var folder in pinned)
        {
            var block = new StackPanel { Spacing = 6 };

            var header = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
            header.Children.Add(new IconView("folder-open", IconSize)
            {
                Foreground = Brush("BrandBrush"),
                Margin = new Avalonia.Thickness(0, 0, 10, 0),
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            });
            // Trimming the trailing separator makes "C:\Docs\" give "Docs"; a drive root such as
            // "C:\" still yields an empty name, so the full path is shown instead.
            var folderName = System.IO.Path.GetFileName(System.IO.Path.TrimEndingDirectorySeparator(folder));
            var nameText = new TextBlock
            {
                Text = string.IsNullOrEmpty(folderName) ? folder : folderName,
                FontSize = 17,
                FontWeight = Avalonia.Media.FontWeight.SemiBold,
                Foreground = Brush("NavyBrush"),
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
            };
            Grid.SetColumn(nameText, 1);
            header.Children.Add(nameText);

            var unpin = new Button { Content = new IconView("pin-off", 18), Classes = { "bar" }, Padding = new Avalonia.Thickness(8, 4) };
            ToolTip.SetTip(unpin, "Unpin this folder");
            // The lambda captures the current `folder`, and since C# foreach variables are per
            // iteration, each card's button unpins its own folder.
            unpin.Click += (_, _) =>
            {
                _pinned.Unpin(folder);
                ShowPinnedFolders();
            };
            Grid.SetColumn(unpin, 2);
            header.Children.Add(unpin);
            block.Children.Add(header);

            block.Children.Add(new TextBlock
            {
                Text = folder,
                FontSize = 13,
                Foreground = Brush("Ink2Brush"),
                TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
            });

            // The folder's PDFs are requested with PdfsPerPinnedFolder as the count; each result
            // supplies a name, a modified time and a path for a row.
            var files = NorroNix.Engine.Storage.PinnedFolders.NewestPdfs(folder, PdfsPerPinnedFolder);
            // An empty result can mean an empty folder or a missing one, so Directory.Exists picks
            // which message to show.
            if (files.Count == 0)
                block.Children.Add(new TextBlock
                {
                    Text = Directory.Exists(folder)
                        ? "No PDFs here yet."
                        : "This folder can't be found. It may have been moved or renamed.",
                    FontSize = 15,
                    Foreground = Brush("Ink2Brush"),
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                    Margin = new Avalonia.Thickness(0, 6, 0, 0),
                });

            foreach (var file in files)
                block.Children.Add(FileButton(
                    file.Name,
                    file.Modified.ToString("g", System.Globalization.CultureInfo.CurrentCulture),
                    file.Path));

            // Cards have a fixed 360-pixel width with right and bottom margins, giving the gaps
            // between cards laid out side by side.
            PinnedPanel.Children.Add(new Border
            {
                Child = block,
                Background = Avalonia.Media.Brushes.White,
                BorderBrush = Brush("LineBrush"),
                BorderThickness = new Avalonia.Thickness(1),
                CornerRadius = new Avalonia.CornerRadius(10),
                Padding = new Avalonia.Thickness(16, 14),
                Width = 360,
                Margin = new Avalonia.Thickness(0, 0, 14, 14),
            });
        }

        // The empty-state text appears only when nothing is pinned.
        NoPinnedText.IsVisible = pinned.Count == 0;
    }

    private async Task PinFolderAsync()
    {
        var folders = await StorageProvider.OpenFolderPickerAsync(new Avalonia.Platform.Storage.FolderPickerOpenOptions
        {
            Title = "Pin a folder to the home screen",
            AllowMultiple = false,
            SuggestedStartLocation = await StartFolderAsync(),
        });
        // A cancelled picker returns an empty list, so nothing changes.
        if (folders.Count == 0)
            return;

        // Folders without a local file-system path cannot be pinned and are skipped silently.
        var path = folders[0].TryGetLocalPath();
        if (path is null)
            return;

        // Pin returns the updated list; an unchanged count with the list already at MaxPinned
        // means the pin was refused because the list is full. For example, 8 before and 8 after
        // with a maximum of 8 gives the "unpin one" message, while an unchanged count below the
        // maximum still reports "Pinned".
        var before = _pinned.Load().Count;
        var updated = _pinned.Pin(path);
        StatusText.Text = updated.Count == before && before == NorroNix.Engine.Storage.PinnedFolders.MaxPinned
            ? "You can pin up to 8 folders. Unpin one to make room."
            : "Pinned " + path;
        ShowPinnedFolders();
    }

    // --- Opening ---

    private async Task OpenFromPickerAsync()
    {
        // One file only, filtered to *.pdf, starting from the folder StartFolderAsync suggests.
        var files = await StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
        {
            Title = "Open a PDF",
            AllowMultiple = false,
            FileTypeFilter = new[] { new Avalonia.Platform.Storage.FilePickerFileType("PDF documents") { Patterns = new[] { "*.pdf" } } },
            SuggestedStartLocation = await StartFolderAsync(),
        });
        if (files.Count > 0)
        {
            // Picked files that have no local path are ignored.
            var path = files[0].TryGetLocalPath();
            if (path is not null)
                await OpenPathAsync(path);
        }
    }

    /// <summary>Opens a PDF (asking which one if needed) and continues into Organize on whatever was opened.</summary>
    private Task OpenThenOrganizeAsync() => OpenThenAsync(EnterOrganizeAsync, "Open a PDF to organize its pages.");

    /// <summary>
    /// The reference to the document before opening is kept so the continuation runs only when a
    /// different document object is now open. A cancelled picker, a declined discard question, a
    /// failed open or a password prompt leaves `_document` as it was, so `then` does not run; after
    /// a later password entry the tool is not resumed.
    /// </summary>
    private async Task OpenThenAsync(Func<Task> then, string prompt)
    {
        var before = _document;
        StatusText.Text = prompt;
        await OpenFromPickerAsync();
        if (_document is not null && !ReferenceEquals(_document, before))
            await then();
    }

    // --- Drag and drop ---

    private void OnDragOver(object? sender, Avalonia.Input.DragEventArgs e)
    {
        // A drop is offered as a copy only when at least one dragged item has a local path; a null
        // file list counts as empty.
        var paths = e.DataTransfer.TryGetFiles()?.Select(f => f.TryGetLocalPath()).OfType<string>() ?? [];
        e.DragEffects = paths.Any() ? Avalonia.Input.DragDropEffects.Copy : Avalonia.Input.DragDropEffects.None;
    }

    /// <summary>
    /// Only the first dropped item with a local path is opened; any others are ignored.
    /// </summary>
    private async void OnDrop(object? sender, Avalonia.Input.DragEventArgs e)
    {
        var path = e.DataTransfer.TryGetFiles()?
            .Select(f => f.TryGetLocalPath())
            .FirstOrDefault(p => p is not null);
        if (path is not null)
            await OpenPathAsync(path);
    }

    // --- Opening and closing ---

    private async Task CloseWithCheckAsync()
    {
        // The document closes and the home view returns only if the user agrees to discard unsaved
        // work.
        if (await ConfirmDiscardAsync("closing it"))
            CloseDocument(goHome: true);
    }

    private async Task OpenPathAsync(string path, string? password = null)
    {
        // A null password marks a first attempt; a password retry comes after an earlier attempt
        // from this method that already asked about discarding, so the question is not repeated.
        var fresh = password is null;
        if (fresh && !await ConfirmDiscardAsync("opening another PDF"))
            return;

        StatusText.Text = "Opening " + System.IO.Path.GetFileName(path) + "…";
        // Parsing runs on the thread pool so a large file does not block the UI thread.
        var result = await Task.Run(() => PdfDocument.Open(path, password));

        switch (result.Status)
        {
            // Any open mode is left before the new document is shown, and the password that worked
            // is kept in `_documentPassword`.
            case OpenStatus.Opened:
                MessageBar.IsVisible = false;
                ExitOrganize();
                ExitEditText();
                // A new PDF starts on page one, whatever the previous one was scrolled to.
                ShowDocument(result.Document!, path, 0);
                _documentPassword = password;
                // Add returns the updated recent list, which is shown straight away.
                ShowRecentFiles(_recent.Add(path));
                break;

            // Both password cases show the password view, but the error line is visible only for a
            // wrong password, not for the first prompt.
            case OpenStatus.NeedsPassword:
            case OpenStatus.WrongPassword:
                // The path is kept for SubmitPasswordAsync, which retries it with the entered
                // password.
                _pendingPasswordPath = path;
                PasswordFileText.Text = System.IO.Path.GetFileName(path);
                PasswordError.Text = result.Message;
                PasswordError.IsVisible = result.Status == OpenStatus.WrongPassword;
                PasswordBox.Text = "";
                ShowView(PasswordView);
                PasswordBox.Focus();
                StatusText.Text = result.Message;
                break;

            // A missing file is also dropped from the recent list so its row disappears.
            case OpenStatus.FileNotFound:
                ShowRecentFiles(_recent.Remove(path));
                ShowMessage(System.IO.Path.GetFileName(path) + ": " + result.Message);
                break;

            default:
                ShowMessage(System.IO.Path.GetFileName(path) + ": " + result.Message);
                break;
        }
    }

    private async Task SubmitPasswordAsync()
    {
        // Retries only when a path is waiting and the box is not empty, so an empty password is
        // never tried.
        if (_pendingPasswordPath is { } path && !string.IsNullOrEmpty(PasswordBox.Text))
            await OpenPathAsync(path, PasswordBox.Text);
    }

    // --- About and updates ---

    /// <summary>The About box, with the license button and the updater.</summary>
    private async Task ShowAboutAsync()
    {
        // Only one About window exists at a time; a second request brings the existing one
        // forward.
        if (_about is not null)
        {
            _about.Activate();
            return;
        }

        // The license button works from About too; a change is shown at once.
        _about = new AboutWindow(_license, async owner =>
        {
            // The callback opens the license dialog over the About window; a non-null business
            // means the license changed, and the current `_license` is returned either way for
            // About to show.
            var business = await Dialogs.LicenseDialog.ShowAsync(owner, _licenseStore, _license);
            if (business is not null)
            {
                RefreshLicense();
                StatusText.Text = "Thank you. NorroNix is licensed to " + business.Describe() + ".";
            }
            return _license;
        });
        string? installer;
        try
        {
            // The dialog returns an installer path when the user chose to update, or null
            // otherwise.
            installer = await _about.ShowDialog<string?>(this);
        }
        finally
        {
            // Cleared in finally so that even after a failure the next request builds a new About
            // window.
            _about = null;
        }

        if (installer is not null)
        {
            // Updating closes NorroNix, so it's offered only while nothing is waiting to be decided.
            if (!await ConfirmDiscardAsync("updating NorroNix"))
            {
                StatusText.Text = "Update not installed, so your changes stay open. Check for updates again when you're ready.";
                return;
            }

            try
            {
                // Starting the installer can throw Win32Exception if the process fails to launch;
                // the window then stays open.
                Updates.Updater.RunInstaller(installer);
            }
            catch (System.ComponentModel.Win32Exception e)
            {
                StatusText.Text = "The update couldn't start (" + e.Message + "). Nothing was changed.";
                return;
            }
            // The close is marked as already confirmed, since the discard question was answered
            // above.
            _closingConfirmed = true;
            Close();
        }
    }

    // --- Busy and progress ---

    private void ShowProgress(string text, double percent, Action? onCancel = null)
    {
        ProgressPanel.IsVisible = true;
        ProgressText.Text = text;
        // The percentage is clamped, so 130 shows as 100 and -5 as 0.
        ProgressBar.Value = Math.Clamp(percent, 0, 100);
        // The cancel callback is stored for the Cancel button, which is shown only when a callback
        // was given.
        _progressCancel = onCancel;
        ProgressCancelButton.IsVisible = onCancel is not null;
    }

    /// <summary>
    /// New words for the work under way, such as a clock ticking on; the bar, its Cancel and
    /// whether it shows at all stay as they are.
    /// </summary>
    private void ShowProgress(string text) => ProgressText.Text = text;

    private void HideProgress()
    {
        ProgressPanel.IsVisible = false;
        // The cancel callback is dropped along with the panel.
        _progressCancel = null;
    }

    /// <summary>
    /// Runs the work on the thread pool; if it throws ObjectDisposedException, `whenClosed` is
    /// returned instead (default for the type unless given), while other exceptions still reach the
    /// caller.
    /// </summary>
    private static async Task<T> InBackground<T>(Func<T> work, T whenClosed = default!)
    {
        try
        {
            return await Task.Run(work);
        }
        catch (ObjectDisposedException)
        {
            return whenClosed;
        }
    }

    /// <summary>Wires up the comment toolbar.</summary>
    private void InitializeComments()
    {
        // Each toolbar button selects one comment tool; Done leaves comments mode.
        CommentHighlightButton.Click += (_, _) => SelectCommentTool(CommentTool.Highlight);
        CommentUnderlineButton.Click += (_, _) => SelectCommentTool(CommentTool.Underline);
        CommentStrikeButton.Click += (_, _) => SelectCommentTool(CommentTool.StrikeOut);
        CommentNoteButton.Click += (_, _) => SelectCommentTool(CommentTool.Note);
        CommentDrawButton.Click += (_, _) => SelectCommentTool(CommentTool.Draw);
        CommentsDoneButton.Click += (_, _) => ExitComments();

        // One round 30-by-30 swatch per palette entry, filled with that entry's RGB and holding
        // the ink in Tag.
        foreach (var (name, ink) in CommentPalette)
        {
            var swatch = new Button
            {
                Width = 30,
                Height = 30,
                Padding = new Avalonia.Thickness(0),
                CornerRadius = new Avalonia.CornerRadius(15),
                Background = new Avalonia.Media.SolidColorBrush(
                    Avalonia.Media.Color.FromRgb(ink.R, ink.G, ink.B)),
                BorderThickness = new Avalonia.Thickness(2),
                Tag = ink,
            };
            ToolTip.SetTip(swatch, name);
            // The accessible name gives screen readers "<colour> comments" for each swatch.
            Avalonia.Automation.AutomationProperties.SetName(swatch, name + " comments");
            swatch.Click += (_, _) =>
            {
                // Picking a swatch sets the colour for new comments, then refreshes the swatches
                // to match.
                _commentColor = ink;
                ShowCommentColors();
            };
            CommentColors.Children.Add(swatch);
        }

        // Called once after the swatches exist so the starting colour is shown from the first
        // view.
        ShowCommentColors();
    }

    /// <summary>Opens the comments for this PDF.</summary>
    private async Task EnterCommentsAsync()
    {
        // Does nothing without a document or when the license check for making changes does not
        // pass.
        if (_document is null || !await LicenseAllowsChangesAsync("add comments"))
            return;

        // Only one mode at a time, like Edit mode and Organize.
        ExitEditText();
        ExitOrganize();
        ExitRedact();
        ExitPrepareForm();
        ExitCompare();
        ExitAccessibility();
        ShowFillSign(show: false);
        EndPlacement();

        // The flag lets ExitComments tell whether there is anything to undo.
        _commenting = true;
        CommentsBar.IsVisible = true;
        CommentsPanel.IsVisible = true;
        // The third viewer column is the side-panel column; it is widened to the same width used
        // for fill-and-sign.
        ViewerGrid.ColumnDefinitions[2].Width = new GridLength(FillSignWidth);
        // The previously chosen tool is reapplied, so re-entering comments keeps the last tool.
        SelectCommentTool(_commentTool);
        Fire(BuildCommentsPanelAsync());
    }

    private void ExitComments()
    {
        // Repeated calls, or calls when comments mode was never entered, do nothing.
        if (!_commenting)
            return;

        _commenting = false;
        // Any half-drawn stroke is discarded when leaving.
        CancelStroke();
        CommentsBar.IsVisible = false;
        CommentsPanel.IsVisible = false;

        // The side column collapses only if neither the fill-and-sign panel nor the edit panel
        // still needs it.
        if (!FillSignPanel.IsVisible && !EditPanel.IsVisible)
            ViewerGrid.ColumnDefinitions[2].Width = new GridLength(0);

        // Every page overlay gets the I-beam cursor back.
        foreach (var page in _pages)
            page.Overlay.Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Ibeam);

        // Comparing with true covers a null document, which gives the plain message.
        StatusText.Text = _document?.IsModified == true
            ? "Done commenting. Save to keep the comments."
            : "Done commenting.";
    }
}
