/*
 * Covers certificate signing, form flattening, a mode for picking a spot on a page, the find bar
 * and picture editing. Signing either uses a box it is given or arms placement mode. In placement
 * mode, _placeAction holds the callback, and the pressed, moved and released handlers build a
 * PageRect in page fractions from _dragStart and the preview function. The find bar restarts
 * _findDelay on each keystroke, and RunFindAsync cancels any earlier search through _findCancel
 * before filling _matches and _currentMatch. Picture changes are guarded by _changingPicture and
 * run between BeforeEdit and AfterEdit; a failed change drops the last undo entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using NorroNix.App.Dialogs;
using NorroNix.Engine;

namespace NorroNix.App;

public partial class MainWindow
{
    // --- certificate signing -------------------------------------------

    private async Task SignWithCertificateAsync((int Page, PageRect Area)? fixedBox = null)
    {
        // Returns quietly when no document is open or the license check refuses, so the
        // certificate dialog is never shown in those cases.
        if (_document is null || !await LicenseAllowsChangesAsync("sign")) return;
        CertificateChoice? chosen = await new CertificateDialog().ShowDialog<CertificateChoice?>(this);
        if (chosen is null) return;

        // With a box supplied, signing happens at once; otherwise placement is armed and signing
        // runs from the place callback after the click or drag.
        if (fixedBox is { } spot)
        {
            await CompleteCertificateSigningAsync(chosen, spot.Page, spot.Area);
            return;
        }
        BeginPlacement("Drag a box on the page where the signature should go (or just click for a standard size).",
            byDragging: true,
            place: async (page, box) => await CompleteCertificateSigningAsync(chosen, page, box),
            preview: (page, x, y) =>
            {
                // A signature reads wide and short.
                const double width = 0.32;
                // Width is a fraction of page width, so the aspect ratio converts it to a height
                // fraction. On a 612×792 page the height is 0.32×0.773/3.2 ≈ 0.077, giving a box
                // of about 196×61 points, 3.2 to 1.
                double height = width * (page.WidthPoints / page.HeightPoints) / 3.2;
                // Clamping keeps the box on the page: a click at x = 0.05 gives left = 0 rather
                // than −0.11.
                double left = Math.Clamp(x - width / 2, 0, 1 - width);
                double top = Math.Clamp(y - height / 2, 0, 1 - height);
                return new PageRect(left, top, left + width, top + height);
            });
    }

    private async Task CompleteCertificateSigningAsync(CertificateChoice choice, int pageIndex, PageRect box)
    {
        // The document is copied into a local so the background lambda keeps working on this
        // document even if _document changes meanwhile.
        PdfDocument? document = _document;
        if (document is null) return;

        // Signing runs off the interface thread; whatever goes wrong is
        // reported back by the engine in the result.
        ShowProgress("Signing…", 40);
        // The second argument is the fallback result, worded for a PDF that was closed before
        // signing finished.
        SigningResult result = await InBackground(
            () => document.SignWithCertificate(
                new CertificateSignatureRequest(pageIndex, box, choice.Certificate, choice.Reason, choice.Location)),
            SigningResult.Failure("The PDF was closed before it could be signed."));
        HideProgress();
        if (!result.Succeeded)
        {
            await Dialog.ShowMessageAsync(this, "Couldn't sign", result.Message);
            return;
        }

        // The result is a whole new PDF: ask where to save it, naming it after
        // the document so it reads as the signed copy of the same form.
        string name = Path.GetFileNameWithoutExtension(_documentPath) ?? "Document";
        string? target = (await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Save the signed PDF",
            SuggestedFileName = name + " (signed).pdf",
            SuggestedStartLocation = await StartFolderAsync(),
            DefaultExtension = "pdf",
            FileTypeChoices = new[] { new FilePickerFileType("PDF document") { Patterns = new[] { "*.pdf" } } },
            ShowOverwritePrompt = true,
        }))?.TryGetLocalPath();
        // A null path means the picker was cancelled or returned no local path; nothing is written
        // in either case.
        if (target is null)
        {
            StatusText.Text = "Signing cancelled: the signed PDF wasn't saved.";
            return;
        }

        if (!NorroNix.Engine.Storage.AtomicFile.TryWrite(target, result.SignedPdf))
        {
            await Dialog.ShowMessageAsync(this, "Couldn't save",
                "NorroNix couldn't save the signed PDF there. It may be read-only, full, or open in another program.");
            return;
        }

        // Bring the saved copy back up at the page that was signed, so it can be
        // checked and reviewed right away.
        _undo.Clear();
        OpenResult opened = PdfDocument.Open(target);
        // If reopening fails, the old view stays but the status still reports the save, since the
        // file was written.
        if (opened is { Succeeded: true, Document: { } copy })
        {
            ShowDocument(copy, target, pageIndex);
            ShowRecentFiles(_recent.Add(target));
            ShowFillSign(true);
        }
        StatusText.Text = "Signed and saved as " + Path.GetFileName(target) + ".";
    }

    private async Task FlattenAsync()
    {
        if (!await LicenseAllowsChangesAsync("flatten the form")) return;
        if (await Dialog.AskAsync(this, "Flatten the form?",
                "The filled-in values become a permanent part of the pages. Nobody, including you, " +
                "will be able to change them in this PDF afterwards. Signatures already in the PDF " +
                "will stop being valid.", new[] { "Flatten", "Cancel" }) != "Flatten") return;
        // BeforeEdit runs only after confirmation, so a cancelled dialog records nothing.
        if (_document is not { } document || !BeforeEdit()) return;
        if (!document.Flatten())
        {
            // The entry taken by BeforeEdit is dropped so a failed flatten leaves nothing to undo.
            _undo.RemoveLast();
            await Dialog.ShowMessageAsync(this, "Couldn't flatten", "NorroNix couldn't flatten every page of this form.");
            return;
        }
        // Flattening touches every page, so everything formatted from the old
        // pages is rebuilt.
        AfterEdit(Enumerable.Range(0, _pages.Count).ToArray());
        BuildFillSignPanel();
        StatusText.Text = "Form flattened. Remember to save. (Ctrl+Z to undo.)";
    }

    // --- drag-to-place box ---------------------------------------------

    /// <summary>
    /// Puts the window into "pick a spot" mode for actions that need a place on
    /// the page rather than a piece of text. The next left-click on a page (or a
    /// dragged box, when allowed) does it.
    /// </summary>
    private void BeginPlacement(
        string instructions,
        bool byDragging,
        Func<int, PageRect, Task> place,
        Func<PageView, double, double, PageRect>? preview)
    {
        ClearSelection();       // a stale highlight would survive the change of page behaviour
        // A non-null _placeAction is what every pointer handler checks to know placement is armed.
        _placeAction = place;
        _placeByDragging = byDragging;
        _placementPreview = preview;
        PlacementText.Text = instructions;
        PlacementBar.IsVisible = true;
        foreach (PageView page in _pages)
        {
            page.Overlay.Cursor = new Cursor(StandardCursorType.Cross);
            page.SetPlacing(true);      // sweep is placement now, not Text Edit
        }
        PagesScroller.Focus();
    }

    private void EndPlacement(string? message = null)
    {
        // _placeByDragging is not reset; it is only read while _placeAction is set.
        _placeAction = null;
        _placementPreview = null;
        _dragStart = null;
        PlacementBar.IsVisible = false;
        foreach (PageView page in _pages)
        {
            page.SetPlacement(null);
            page.SetPlacing(false);
            page.Overlay.Cursor = new Cursor(StandardCursorType.Ibeam);       // restore Text Edit's I-beam
        }
        if (message is not null) StatusText.Text = message;
    }

    /// <returns>True when the click was for placement, so the caller ignores it.</returns>
    private bool HandlePlacementPressed(PageView page, PointerPressedEventArgs e)
    {
        // While placement is armed, every press belongs to it; only a
        // left-press starts a drag-to-place box.
        if (_placeAction is null) return false;
        // Non-left presses are still consumed, so a right-click can't fall through to text editing
        // while placing.
        if (!e.GetCurrentPoint(page.Overlay).Properties.IsLeftButtonPressed) return true;

        Point at = e.GetPosition(page.Overlay);
        // The press is recorded in overlay coordinates with its page; release completes only on
        // that same page.
        _dragStart = (page, at);
        var (x, y) = page.ToPageFraction(at);
        page.SetPlacement(_placementPreview?.Invoke(page, x, y));   // a click alone previews a default-sized spot
        // Capture keeps move and release events coming to this overlay when the pointer leaves it
        // mid-drag.
        e.Pointer.Capture(page.Overlay);
        return true;
    }

    /// <returns>True when placement was the reason the drag was being watched.</returns>
    private bool HandlePlacementMoved(PageView page, PointerEventArgs e)
    {
        if (_placeAction is null) return false;
        var (x, y) = page.ToPageFraction(e.GetPosition(page.Overlay));
        // The rubber-band box appears only for a press on this page, with dragging allowed, once
        // it has moved past the Moved threshold. Without a press, the preview follows the hover. A
        // press that hasn't moved far keeps its press-time preview.
        if (_dragStart is var (start, at) && ReferenceEquals(start, page) && _placeByDragging && Moved(at, e.GetPosition(page.Overlay)))
        {
            // A drag-to-place item: draw the box the click will make.
            var (left, top) = start.ToPageFraction(at);
            page.SetPlacement(new PageRect(Math.Min(left, x), Math.Min(top, y),
                Math.Max(left, x), Math.Max(top, y)));
        }
        else if (_dragStart is null)
        {
            // A click-to-place item: the outline shows the spot it would be
            // given, using the same helper as the real placement below.
            page.SetPlacement(_placementPreview?.Invoke(page, x, y));
        }
        return true;
    }

    private async Task<bool> HandlePlacementReleasedAsync(PageView page, PointerReleasedEventArgs e)
    {
        // Any release while placement is armed is consumed. A release with no matching press, or
        // on another page, leaves placement armed and returns true.
        if (_placeAction is not { } place || _dragStart is not var (start, at) || !ReferenceEquals(start, page)) return _placeAction is not null;

        Point to = e.GetPosition(page.Overlay);
        var (x, y) = page.ToPageFraction(to);
        PageRect box;
        if (_placeByDragging && Moved(at, to))
        {
            var (left, top) = page.ToPageFraction(at);
            box = new PageRect(Math.Min(left, x), Math.Min(top, y),
                Math.Max(left, x), Math.Max(top, y));
        }
        else
        {
            // A single click: the previewed spot at the point the pointer
            // went down at, instead of asking the user to drag every time.
            box = _placementPreview?.Invoke(page, x, y)
                  ?? default;
        }
        // Placement ends before the callback is awaited, so clicks during a slow action such as
        // signing aren't taken as another placement.
        EndPlacement(null);
        // Boxes at most 1% of the page wide or 0.5% tall are discarded; placement has already
        // ended, so the user must start again.
        if (box.IsEmpty || box.Width <= 0.01 || box.Height <= 0.005) return true;   // a tiny sweep, not a box

        await place(page.Index, box);
        return true;
    }

    /// <summary>
    /// Uses Manhattan distance in overlay units: 5 across and 4 down gives 9, which counts as a
    /// drag.
    /// </summary>
    private static bool Moved(Point a, Point b) => Math.Abs(a.X - b.X) + Math.Abs(a.Y - b.Y) > 8;

    // --- the find bar --------------------------------------------------

    private void InitializeFind()
    {
        FindButton.Click += (_, _) => OpenFind();
        FindCloseButton.Click += (_, _) => CloseFind();
        FindNextButton.Click += (_, _) => MoveToMatch(1);
        FindPrevButton.Click += (_, _) => MoveToMatch(-1);
        // Toggling match case searches again at once instead of waiting for the typing delay.
        MatchCaseBox.IsCheckedChanged += (_, _) => Fire(RunFindAsync());

        // Search while typing, but not on every keystroke.
        _findDelay.Tick += (_, _) => { _findDelay.Stop(); Fire(RunFindAsync()); };
        FindBox.TextChanged += (_, _) =>
        {
            _findDelay.Stop();
            _findDelay.Start();
        };

        // Enter runs the search; pressed again on the same query it moves to
        // the next occurrence.
        FindBox.KeyDown += async (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                _findDelay.Stop();
                // A changed query or case setting runs a new search; otherwise Enter steps forward
                // and Shift+Enter steps back.
                if (QueryChanged()) await RunFindAsync();
                else MoveToMatch(e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? -1 : 1);
            }
            else if (e.Key == Key.Escape)
            {
                e.Handled = true;
                CloseFind();
            }
        };
    }

    private void OpenFind()
    {
        if (_document is null) return;
        FindBar.IsVisible = true;
        FindBox.Focus();
        FindBox.SelectAll();
    }

    private void CloseFind()
    {
        CancelFind();
        FindBar.IsVisible = false;
        _matches = Array.Empty<TextMatch>();
        _currentMatch = -1;
        // Resetting _lastQuery makes QueryChanged true on the next Enter with any non-empty text,
        // so reopening always searches fresh.
        _lastQuery = "";
        FindStatus.Text = "";
        ReapplyHighlights();
        PagesScroller.Focus();
    }

    private void CancelFind()
    {
        _findDelay.Stop();
        _findCancel?.Cancel();
        _findCancel = null;
        FindProgress.IsVisible = false;
    }

    private bool QueryChanged()
        => (FindBox.Text?.Trim() ?? "") != _lastQuery || MatchCaseBox.IsChecked == true != _lastMatchCase;

    private async Task RunFindAsync()
    {
        if (_document is not { } document) return;
        CancelFind();

        string query = FindBox.Text?.Trim() ?? "";
        bool matchCase = MatchCaseBox.IsChecked == true;
        // The query is recorded before the search starts, so QueryChanged is false while it runs.
        _lastQuery = query;
        _lastMatchCase = matchCase;

        // An empty query clears matches and highlights without starting a background task.
        if (query.Length == 0)
        {
            _matches = Array.Empty<TextMatch>();
            _currentMatch = -1;
            FindStatus.Text = "";
            ReapplyHighlights();
            return;
        }

        // The search reads every page's text, so it runs off the UI thread,
        // reports its progress, and can be cancelled by typing something else.
        var cancel = new CancellationTokenSource();
        _findCancel = cancel;
        FindProgress.IsVisible = true;
        FindProgress.Value = 0;
        FindStatus.Text = "Searching…";

        int total = document.PageCount;
        var progress = new Progress<int>(done =>
        {
            // Progress<T> posts to the context it was created on, here the UI thread. Reports
            // arriving after cancellation are ignored so they can't overwrite a newer search's
            // status.
            if (cancel.IsCancellationRequested) return;
            // Math.Max guards a zero page count; after 12 of 48 pages the bar shows 25.
            FindProgress.Value = 100.0 * done / Math.Max(1, total);
            FindStatus.Text = $"Searching page {done:N0} of {total:N0}…";
        });

        IReadOnlyList<TextMatch> results;
        try
        {
            // Both exception types end the search silently and leave status to whichever search
            // replaced it.
            results = await Task.Run(() => document.Find(query, matchCase, progress, cancel.Token), cancel.Token);
        }
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
        {
            return;
        }
        // Results are dropped if a newer search cancelled this one or another document is now
        // open.
        if (cancel.IsCancellationRequested || _document != document) return;

        FindProgress.IsVisible = false;
        _findCancel = null;
        _matches = results;
        // Starts at the first match on or after the current page. With matches on pages 2, 5 and 9
        // and page 6 showing, index 2 is chosen. From page 10, FindIndex gives −1 and Math.Max
        // wraps to 0.
        _currentMatch = results.Count == 0 ? -1 : Math.Max(0, results.ToList().FindIndex(m => m.PageIndex >= _currentPage));
        ShowCurrentMatch();
    }

    private void MoveToMatch(int step)
    {
        if (QueryChanged()) { Fire(RunFindAsync()); return; }
        if (_matches.Count == 0) return;
        // C#'s % can be negative, so Count is added before the second modulo. From 0 with step −1
        // and 3 matches: (−1 % 3 + 3) % 3 = 2, the last match.
        _currentMatch = ((_currentMatch + step) % _matches.Count + _matches.Count) % _matches.Count;
        ShowCurrentMatch();
    }

    private void ShowCurrentMatch()
    {
        if (_matches.Count == 0)
        {
            FindStatus.Text = _lastQuery.Length == 0 ? "" : "No matches in this PDF";
            ReapplyHighlights();
            return;
        }
        TextMatch match = _matches[_currentMatch];
        FindStatus.Text = $"{_currentMatch + 1:N0} of {_matches.Count:N0}";
        ReapplyHighlights();
        // Scrolls to the match's first rectangle; a match without rectangles only turns to its
        // page.
        if (match.Rects.Count > 0)
            ScrollToSpot(match.PageIndex, match.Rects[0]);
        else
            GoToPage(match.PageIndex);
    }

    private void ReapplyHighlights()
    {
        // The range check yields null when _currentMatch is −1 or _matches has shrunk.
        TextMatch? current = _currentMatch >= 0 && _currentMatch < _matches.Count ? _matches[_currentMatch] : null;
        // All matches on a page are merged into one rectangle list; the current match's rectangles
        // are passed separately as the active set.
        Dictionary<int, List<PageRect>> byPage = _matches.GroupBy(m => m.PageIndex)
            .ToDictionary(g => g.Key, g => g.SelectMany(m => m.Rects).ToList());
        foreach (PageView page in _pages)
        {
            IReadOnlyList<PageRect> rects = byPage.TryGetValue(page.Index, out var list) ? list : Array.Empty<PageRect>();
            IReadOnlyList<PageRect> active = current?.PageIndex == page.Index ? current.Rects : Array.Empty<PageRect>();
            page.SetMatches(rects, active);
        }
    }

    private void AttachPictureEvents(PageView page)
    {
        page.PictureSelected += SelectPicture;
        // Fire is given the tasks because event handlers can't await them.
        page.PictureMoved += (picture, box) => Fire(MovePictureAsync(picture, box));
        page.PictureDeleteRequested += picture => Fire(RemovePictureAsync(picture));
    }

    private static IReadOnlyList<PagePicture> EditablePictures(IReadOnlyList<PagePicture> all)
        => all.Where(p => p.Bounds.Width * p.Bounds.Height < FullPagePicture).ToList();

    private void ShowPictures(PageView page)
        => page.SetPictures(_editingText && _pictures.TryGetValue(page.Index, out var all) ? all : Array.Empty<PagePicture>(),
            _selectedPicture?.PageIndex == page.Index ? _selectedPicture : null);

    private void SelectPicture(PagePicture picture)
    {
        // The flags block selection while an edit is being applied or a move or removal is still
        // running.
        if (!_editingText || _applying || _changingPicture) return;
        if (_activeParagraph is not null) CloseParagraph();
        _selectedPicture = picture;
        foreach (PageView page in _pages) ShowPictures(page);
        BuildEditPanel();
        StatusText.Text = "Picture selected. Drag it to move it, drag a corner to resize it, or press Delete to remove it.";
    }

    private void DeselectPicture()
    {
        if (_selectedPicture is null) return;
        _selectedPicture = null;
        foreach (PageView page in _pages) ShowPictures(page);
    }

    private async Task MovePictureAsync(PagePicture picture, PageRect to)
    {
        // _changingPicture is checked before BeforeEdit so an overlapping request records no undo
        // entry.
        if (_document is not { } document || _changingPicture || !BeforeEdit()) return;
        _changingPicture = true;
        try
        {
            bool moved = await InBackground(() => document.MovePicture(picture, to), false);
            // If the document changed during the background work, the UI is left alone; finally
            // still clears the flag.
            if (_document != document) return;
            if (!moved)
            {
                _undo.RemoveLast();
                StatusText.Text = "NorroNix couldn't move that picture. The page may have changed; click it again.";
                // Reloading with no selection redraws the picture where the engine still has it.
                await ReloadPicturesAsync(picture.PageIndex, null);
                return;
            }
            AfterEdit(picture.PageIndex);
            // The moved picture is reselected by matching its new bounds.
            await ReloadPicturesAsync(picture.PageIndex, to);
            StatusText.Text = "Picture moved. Undo (Ctrl+Z) puts it back.";
        }
        finally { _changingPicture = false; }
    }

    private async Task RemovePictureAsync(PagePicture picture)
    {
        if (_document is not { } document || _changingPicture || !BeforeEdit()) return;
        _changingPicture = true;
        try
        {
            bool removed = await InBackground(() => document.RemovePicture(picture), false);
            if (_document != document) return;
            if (!removed)
            {
                _undo.RemoveLast();
                StatusText.Text = "NorroNix couldn't remove that picture. The page may have changed; click it again.";
            }
            else
            {
                AfterEdit(picture.PageIndex);
                StatusText.Text = "Picture removed. Undo (Ctrl+Z) brings it back.";
            }
            // Selection is cleared whether or not the removal succeeded, since the picture list is
            // reloaded either way.
            _selectedPicture = null;
            await ReloadPicturesAsync(picture.PageIndex, null);
            BuildEditPanel();
        }
        finally { _changingPicture = false; }
    }

    private async Task ReloadPicturesAsync(int pageIndex, PageRect? select)
    {
        if (_document is not { } document) return;
        IReadOnlyList<PagePicture> all = EditablePictures(await InBackground(() => document.GetPictures(pageIndex), Array.Empty<PagePicture>()));
        if (_document != document) return;
        _pictures[pageIndex] = all;
        // The page's cached paragraphs are dropped after a picture change;
        // ScheduleParagraphOutlines runs at the end.
        _paragraphs.Remove(pageIndex);
        // Picks the picture whose four edges differ least in total from the requested box. For a
        // target of (0.1, 0.1, 0.3, 0.2), a picture at (0.1, 0.1, 0.3, 0.21) scores 0.01; an empty
        // list gives null.
        _selectedPicture = select is { } box
            ? all.OrderBy(p => Math.Abs(p.Bounds.Left - box.Left) + Math.Abs(p.Bounds.Top - box.Top)
                             + Math.Abs(p.Bounds.Right - box.Right) + Math.Abs(p.Bounds.Bottom - box.Bottom)).FirstOrDefault()
            : null;
        // The index is checked because the page may not have a view yet.
        if (pageIndex < _pages.Count)
        {
            ShowPictures(_pages[pageIndex]);
            _pages[pageIndex].Overlay.Focus();
        }
        BuildEditPanel();
        ScheduleParagraphOutlines();
    }
}
