/*
 * Lists, applies and clears redaction marks, handles text selection and copying on page overlays,
 * and places stamps. Pointer presses and moves on each page overlay go to placement first, then to
 * the comment, redaction and prepare handlers, and reach text selection only if none of them
 * claims the event. Text selection lives in the `_selection` tuple (page, text, anchor, focus),
 * which is shared by the set, clear and copy methods. Redactions and stamps call BeforeEdit before
 * the change and drop the last undo entry if the change fails. A stamp is placed by
 * BeginPlacement, which gets a callback that commits the stamp and a function that sizes its
 * preview box.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using NorroNix.App.Dialogs;
using NorroNix.App.Storage;
using SkiaSharp;
using NorroNix.Engine;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace NorroNix.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Shows the marked areas on the pages and lists them, a row per page,
    /// in the redaction panel.
    /// </summary>
    private void ShowRedactMarks()
    {
        // Every page's outlines are refreshed. When redaction mode is off, each page gets an empty
        // list, so the outlines disappear while `_redactMarks` keeps its contents.
        foreach (var page in _pages)
        {
            page.SetRedactionMarks(
                _redacting ? MarksOn(page.Index) : [],
                null);
        }

        RedactApplyButton.IsEnabled = _redactMarks.Count > 0;
        // The panel is rebuilt from scratch on each call, so any handler that changes
        // `_redactMarks` calls ShowRedactMarks again to bring the pages and the list back in step.
        RedactContent.Children.Clear();
        RedactContent.Children.Add(new TextBlock
        {
            Text = _redactMarks.Count == 0 ? "MARKED FOR REDACTION"
                 : $"MARKED FOR REDACTION ({_redactMarks.Count:N0})",
            FontSize = 12,
            FontWeight = FontWeight.ExtraBold,
            LetterSpacing = 1,
            Classes = { "secondary" }
        });
        RedactContent.Children.Add(new TextBlock
        {
            Text = _redactMarks.Count == 0
                ? "Nothing marked yet. Drag a box over anything, select words, or use Find and mark. Nothing is blacked out until you press Apply redactions."
                : "Marked areas show with a red outline. Nothing is blacked out until you press Apply redactions.",
            TextWrapping = TextWrapping.Wrap,
            FontSize = 15,
            Classes = { "secondary" }
        });

        // One row per page rather than one per area, with navigation, so a
        // redaction job that marks hundreds of numbers stays readable.
        const int MaxPageRows = 500;
        // Marks are grouped by page index in ascending order, with at most 500 rows. For example,
        // marks on pages 3, 0 and 3 (zero-based) give "Page 1: 1 area" and then "Page 4: 2 areas".
        foreach (var group in _redactMarks
            .Select((mark, i) => (mark, i)).GroupBy(x => x.mark.PageIndex).OrderBy(g => g.Key).Take(MaxPageRows))
        {
            var row = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
                Margin = new Thickness(0, 4, 0, 0)
            };
            row.Children.Add(new TextBlock
            {
                Text = $"Page {group.Key + 1}: {group.Count():N0} area{(group.Count() == 1 ? "" : "s")}",
                FontSize = 15,
                VerticalAlignment = VerticalAlignment.Center
            });
            var go = new Button { Content = "Go to", Classes = { "bar" } };
            // The page index is copied into a local, so each row's lambdas capture that row's
            // page.
            var page = group.Key;
            go.Click += (_, _) => GoToPage(page);
            var unmark = new Button { Content = "Unmark", Classes = { "bar" } };
            unmark.Click += (_, _) =>
            {
                // Removes every mark on that page and then rebuilds both the panel and the page
                // outlines.
                _redactMarks.RemoveAll(m => m.PageIndex == page);
                ShowRedactMarks();
            };
            AutomationProperties.SetName(go, $"Go to page {page + 1}");
            AutomationProperties.SetName(unmark, $"Unmark page {page + 1}");
            Grid.SetColumn(go, 1);
            Grid.SetColumn(unmark, 2);
            row.Children.Add(go);
            row.Children.Add(unmark);
            RedactContent.Children.Add(row);
        }

        if (_redactMarks.Count > 0)
        {
            var clear = new Button { Content = "Unmark everything", Classes = { "bar" }, Margin = new Thickness(0, 8, 0, 0) };
            clear.Click += (_, _) => { _redactMarks.Clear(); ShowRedactMarks(); };
            RedactContent.Children.Add(clear);
        }
    }

    /// <summary>
    /// Blacks the marked areas out for good. The pages that carry marks become
    /// pictures of how they look, so nothing hidden survives underneath; when
    /// text recognition is available, the remaining words on those pages are
    /// read back in so they can still be searched. The user is asked first,
    /// since form fields on those pages can't be filled in afterwards.
    /// </summary>
    private async Task ApplyRedactionsAsync()
    {
        // The document is captured before the dialog's await, so the ReferenceEquals check
        // afterwards can tell whether another document was opened in the meantime.
        var document = _document;
        if (document is null || _redactMarks.Count == 0)
            return;
        // This sorted list of distinct page indexes drives the dialog wording, the form-field
        // count and, later, which pages go through text recognition.
        var pages = _redactMarks.Select(m => m.PageIndex).Distinct().Order().ToList();
        var fieldsOnRedactedPages = document.GetFormFields()
            .Count(f => pages.Contains(f.PageIndex));
        var pageWords = pages.Count == 1 ? $"page {pages[0] + 1}" : $"{pages.Count:N0} pages";
        var reading = TextRecognition.Language is not null;
        var answer = await Dialog.AskAsync(this,
            "Black out for good?",
            $"Everything under the {_redactMarks.Count:N0} marked area"
            + $"{(_redactMarks.Count == 1 ? "" : "s")} on {pageWords} is removed from the PDF for good: the words, "
            + "any pictures and any hidden text. To make sure of that, "
            + $"{(pages.Count == 1 ? "that page becomes a picture" : "those pages become pictures")}"
            + $" of how {(pages.Count == 1 ? "it looks" : "they look")}"
            + (reading ? ", and NorroNix then reads the remaining words back in so you can still search them." : ".")
            + (fieldsOnRedactedPages == 0 ? "" :
                $" The {fieldsOnRedactedPages:N0} form field"
                + $"{(fieldsOnRedactedPages == 1 ? "" : "s")} on {(pages.Count == 1 ? "it" : "them")}"
                + $" become part of the picture and can't be filled in any more.")
            + " The blacked-out words are also blanked anywhere else the file keeps them (bookmarks, comments, other form fields), and hidden information (document properties,"
            + " metadata, attached files and scripts) is removed. Undo works until you save; after saving, it's permanent.",
            ["Black out for good", "Cancel"]);
        // Stops on any answer other than confirmation (including a closed dialog), on a replaced
        // document, or when BeforeEdit refuses.
        if (answer != "Black out for good" || !ReferenceEquals(_document, document) || !BeforeEdit())
            return;

        ShowProgress($"Blacking out {pageWords}…", 30, null);
        // A snapshot of the marks goes to the background work, so later changes to `_redactMarks`
        // on the UI thread don't reach it.
        var marks = _redactMarks.ToList();
        // A null result from InBackground means success; a non-null result is the message shown to
        // the user.
        var failure = await InBackground(() => document.ApplyRedactions(marks, Imaging.Jpeg), "The PDF was closed.");
        HideProgress();
        if (failure is not null)
        {
            // Dropping the last undo entry means a failed redaction leaves no undo step behind.
            _undo.RemoveLast();
            await Dialog.ShowMessageAsync(this, "Not redacted", failure);
            return;
        }

        _redactMarks.Clear();
        // Stores the undo depth at which this redaction took effect.
        _redactedAtUndoDepth = _undo.Count;
        // The pages have changed, so the views are rebuilt at the current page, the redaction tool
        // is selected again, and the now-empty mark list is redrawn.
        RebuildDocumentViews(_currentPage);
        SelectRedactTool(_redactTool);
        ShowRedactMarks();
        var read = "";
        if (reading)
        {
            using var cancel = new System.Threading.CancellationTokenSource();
            // Recognition runs only over the redacted pages. Only pages whose text it changed are
            // recorded through AfterEdit, together with a count for the status line.
            var (changed, recognised, _) = await RecognizePagesAsync(document, pages, cancel);
            HideProgress();
            if (changed.Count > 0)
            {
                AfterEdit([.. changed]);
                read = $" The other words on {(pages.Count == 1 ? "the page" : "those pages")}"
                     + $" were read back in ({recognised:N0}), so they can still be searched.";
            }
        }
        UpdateEditState();
        StatusText.Text = $"Redacted {pageWords}.{read} Save to make it permanent (Undo takes it back until then).";
    }

    private void InitializeSelection()
    {
    }

    private void AttachSelection(PageView page)
    {
        // The `||` chains short-circuit, so the first handler that returns true consumes the
        // press. Later handlers and text selection never see it.
        page.Overlay.PointerPressed += (_, e) =>
        {
            if (HandlePlacementPressed(page, e))
                return;
            if (HandleCommentPressed(page, e) || HandleRedactPressed(page, e) || HandlePreparePressed(page, e))
                return;
            OnSelectionPressed(page, e);
        };
        page.Overlay.PointerMoved += (_, e) =>
        {
            if (HandlePlacementMoved(page, e))
                return;
            if (HandleCommentMoved(page, e) || HandleRedactMoved(page, e) || HandlePrepareMoved(page, e))
                return;
            OnSelectionMoved(page, e);
        };
        // On release every handler is called without short-circuiting, so each one can finish its
        // own drag. The selection drag flag is reset first.
        page.Overlay.PointerReleased += async (_, e) =>
        {
            _selecting = false;
            await HandlePlacementReleasedAsync(page, e);
            HandleCommentReleased(page);
            HandleRedactReleased(page, e);
            HandlePrepareReleased(page, e);
        };
        // Field clicks are ignored while preparing. Otherwise the fill-and-sign panel opens if it
        // is hidden, and the field is focused.
        page.FieldClicked += field =>
        {
            if (_preparing)
                return;
            if (!FillSignPanel.IsVisible)
                ShowFillSign(true);
            FocusField(field, false);
        };

        var copy = new MenuItem { Header = "Copy" };
        copy.Click += async (_, _) => await CopySelectionAsync();
        var selectAll = new MenuItem { Header = "Select all text on this page" };
        selectAll.Click += (_, _) => SelectWholePage(page);
        page.Overlay.ContextMenu = new ContextMenu
        {
            ItemsSource = new[] { copy, selectAll }
        };
        // Copy is enabled only when the current selection belongs to this page.
        page.Overlay.ContextMenu.Opening += (_, _) => copy.IsEnabled = _selection is { } s && s.Page == page;
    }

    private void OnSelectionPressed(PageView page, PointerPressedEventArgs e)
    {
        var point = e.GetCurrentPoint(page.Overlay);
        if (!point.Properties.IsLeftButtonPressed)
            return;
        PagesScroller.Focus();
        var text = _document?.GetPageText(page.Index);
        if (text is null)
            return;
        // The pointer position becomes fractions of the page. CharAt returns a negative index when
        // no character is close enough.
        var (x, y) = page.ToPageFraction(e.GetPosition(page.Overlay));
        var at = text.CharAt(x, y);
        ClearSelection();
        if (at < 0)
            return; // a scanned page or a margin: nothing to select
        // A double click selects the whole word. A single press starts a drag with anchor equal to
        // focus and captures the pointer, so moves outside the overlay still arrive.
        if (e.ClickCount >= 2)
        {
            var (start, end) = WordAround(text, at);
            SetSelection(page, text, start, end);
            return;
        }
        _selecting = true;
        SetSelection(page, text, at, at);
        e.Pointer.Capture(page.Overlay);
    }

    private void OnSelectionMoved(PageView page, PointerEventArgs e)
    {
        // Moves are ignored unless a drag is in progress and the selection is on this same page.
        // The deconstruction also picks up the fixed anchor.
        if (!_selecting || _selection is not var (current, text, anchor, _) || current != page)
            return;
        var (x, y) = page.ToPageFraction(e.GetPosition(page.Overlay));
        // With an unlimited distance, dragging into a margin still snaps to the nearest character.
        // The selection is reset only when the focus actually moves.
        var at = text.CharAt(x, y, maxDistance: double.PositiveInfinity);
        if (at >= 0 && at != _selection.Value.Focus)
            SetSelection(page, text, anchor, at);
    }

    private void SetSelection(PageView page, PageText text, int anchor, int focus)
    {
        // The anchor stays where the press happened and the focus follows the pointer, so the
        // focus can lie before the anchor when dragging backwards.
        _selection = (page, text, anchor, focus);
        page.SetSelection(text.RectsBetween(anchor, focus));
        var characters = text.TextBetween(anchor, focus).Length;
        StatusText.Text = $"{characters:N0} character{(characters == 1 ? "" : "s")} selected on page {page.Index + 1}. Press Ctrl+C to copy.";
    }

    /// <summary>
    /// Selects every piece of text on one page; a scanned page has no text to
    /// select, which the status line says instead.
    /// </summary>
    private void SelectWholePage(PageView page)
    {
        var text = _document?.GetPageText(page.Index);
        if (text is not null && text.CharCount > 0)
        {
            ClearSelection();
            // Indexes are inclusive, so the last character is CharCount - 1, the same bound
            // WordAround uses.
            SetSelection(page, text, 0, text.CharCount - 1);
            return;
        }
        StatusText.Text = $"Page {page.Index + 1} has no text to select. It may be a scanned image.";
    }

    private void ClearSelection()
    {
        // The highlight on the old page is removed before the state is dropped, so no stale
        // highlight stays on screen.
        if (_selection is { } selection)
            selection.Page.SetSelection([]);
        _selection = null;
        _selecting = false;
    }

    private async Task CopySelectionAsync()
    {
        // Does nothing when there is no selection or no clipboard is available.
        if (_selection is not var (_, text, anchor, focus) || Clipboard is not { } clipboard)
            return;
        var copied = text.TextBetween(anchor, focus);
        await clipboard.SetTextAsync(copied);
        StatusText.Text = $"Copied {copied.Length:N0} character{(copied.Length == 1 ? "" : "s")}.";
    }

    private static (int Start, int End) WordAround(PageText text, int index)
    {
        // A character belongs to a word if its text is non-empty and its first char is neither
        // whitespace nor punctuation. TextBetween(i, i) gives the text of the single character i.
        static bool IsWordChar(string s) =>
            s.Length > 0 && !char.IsWhiteSpace(s[0]) && !char.IsPunctuation(s[0]);

        var start = index;
        var end = index;
        // Example: for "ab, cd" with a click on index 4 ('c'), start stays at 4 because index 3 is
        // a space, and end moves to 5, giving the inclusive range 4 to 5.
        while (start > 0 && IsWordChar(text.TextBetween(start - 1, start - 1)))
            start--;
        while (end < text.CharCount - 1 && IsWordChar(text.TextBetween(end + 1, end + 1)))
            end++;
        return (start, end);
    }

    private async Task AddStampAsync()
    {
        var document = _document;
        if (document is null || !await LicenseAllowsChangesAsync("add a stamp"))
            return;
        var name = MyDetails.Load(null).FullName;
        var stamp = await StampDialog.AskAsync(this, name);
        // A cancelled dialog, or a document switched while the dialog was open, ends the action.
        if (stamp is null || !ReferenceEquals(_document, document))
            return;
        // BeginPlacement receives the prompt, a flag, a callback that commits the stamp at the
        // chosen box, and StampBox for sizing the box around the pointer.
        BeginPlacement($"Click on the page where the {stamp.Title.ToUpperInvariant()} stamp goes.", false,
            (page, box) => PutStampAsync(document, stamp, page, box),
            (page, x, y) => StampBox(stamp, page, x, y));
    }

    private Task PutStampAsync(PdfDocument document, StampChoice stamp, int pageIndex, PageRect box)
    {
        // Placement mode is ended first, whether or not the stamp is added.
        EndPlacement(null);
        if (!ReferenceEquals(_document, document) || !BeforeEdit())
            return Task.CompletedTask;
        if (document.AddStamp(pageIndex, box, stamp.Title, stamp.Detail, stamp.Color, Author()))
        {
            AfterEdit([pageIndex]);
            StatusText.Text = $"{stamp.Title.ToUpperInvariant()} stamp added. Remember to save. (It's listed with the comments, where it can be deleted.)";
            // Stamps are listed with the comments, so that panel is rebuilt, but only while it is
            // showing.
            if (_commenting)
                Fire(BuildCommentsPanelAsync());
        }
        else
        {
            // AddStamp failed, so the undo entry for this attempt is dropped.
            _undo.RemoveLast();
            StatusText.Text = "NorroNix couldn't add the stamp there.";
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// The box a stamp takes, centred on the clicked point as far as the page
    /// allows; a stamp without a detail line is flatter.
    /// </summary>
    internal static PageRect StampBox(StampChoice stamp, PageView page, double x, double y)
    {
        const double width = 0.3;
        var aspect = stamp.Detail == null ? 3.6 : 3.0;
        // The width is a fraction of the page width. Multiplying by width/height points converts
        // it to a fraction of the page height, and dividing by the aspect gives the height. On a
        // 612 by 792 point page with a detail line, that is 0.3 × 0.773 / 3.0 ≈ 0.077; without a
        // detail line, it is ≈ 0.064.
        var height = width * (page.WidthPoints / page.HeightPoints) / aspect;
        // Clamping keeps the box on the page: a click at x = 0.9 gives left = 0.7. Math.Max keeps
        // the upper bound at or above 0, because Math.Clamp throws when min exceeds max, which
        // would happen if the height were over 1.
        var left = Math.Clamp(x - width / 2, 0.0, 1.0 - width);
        var top = Math.Clamp(y - height / 2, 0.0, Math.Max(0.0, 1.0 - height));
        return new PageRect(left, top, left + width, top + height);
    }
}
