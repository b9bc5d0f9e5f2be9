using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using NorroNix.Engine;

namespace NorroNix.App;

// Page-organizer actions: pick one page, a range of pages or a set of pages; drag them to reorder;
// turn them; delete them; add blank pages or the pages of another PDF. Every change keeps an Undo
// copy first, and the page pictures in the grid refresh after each one. Slow work (drawing the
// pictures, opening the other PDF, copying its pages) runs off the UI thread with a visible
// progress bar.
public partial class MainWindow
{
    // The pages are one strip shown in their own order (the order they will be saved in).

    private async Task RenderVisibleTilesAsync() // Only one run at a time: a call while one is running does nothing.
    {
        // The flag is cleared in the finally block, so an early return or a failed render never
        // leaves later passes locked out.
        if (_tileLoopRunning || _document is not { } document) return;
        _tileLoopRunning = true;
        int generation = _tileGeneration;
        bool morePages = false;
        try
        {
            double height = Math.Max(1, OrganizeScroller.Viewport.Height);
            var laidOut = _tiles.Where(t => t.Bounds.Width > 0)
                                 .Select(t => (tile: t, top: t.TranslatePoint(new Avalonia.Point(), OrganizeScroller)?.Y ?? double.NaN))
                                 .Where(x => !double.IsNaN(x.top)).ToList();
            // Pictures are released only when they are more than four viewport heights above or
            // five below. They are drawn only within one above to two below. The band in between
            // keeps a picture from being dropped and redrawn while the user scrolls back and
            // forth.
            foreach (var x in laidOut.Where(x => x.tile.HasPixels /* drop pictures scrolled far away */
                && (x.top + x.tile.Bounds.Height < -KeepTileScreens * height || x.top > 5 * height))) x.tile.Release();
            var todo = laidOut.Where(x => !x.tile.HasPixels && x.top + x.tile.Bounds.Height >= -height && x.top <= 2 * height).Select(x => x.tile).ToList();
            double scaling = RenderScaling;
            for (int i = 0; i < todo.Count; i++)
            {
                var tile = todo[i];
                ShowProgress($"Drawing page pictures: {i + 1:N0} of {todo.Count:N0}", 100.0 * i / todo.Count);
                // At least 16 pixels wide, so a tile that has not been laid out yet still asks for
                // a usable picture.
                int pixelWidth = Math.Max(16, (int)Math.Round(tile.ImageWidth * scaling));
                var rendered = await InBackground(() => document.RenderPage(tile.Index, pixelWidth));
                // The render awaited off the UI thread, so the document, the tile set or the
                // organizer may have changed meanwhile. In that case the picture belongs to tiles
                // that are gone and is dropped.
                if (generation != _tileGeneration || !ReferenceEquals(_document, document) || !_organizing) return;
                if (rendered is null) tile.ShowProblem(); else tile.ShowPixels(ToBitmap(rendered));
            }

            // Scrolling or layout may have moved other tiles into range during the awaits. So
            // another pass is scheduled whenever this one drew anything, and the loop stops on the
            // first pass that finds nothing to draw.
            morePages = todo.Count > 0;
        }
        finally { HideProgress(); _tileLoopRunning = false; }
        if (morePages) ScheduleTiles();
    }

    private void BringTileIntoView(int index) {
        // The unsigned comparison rejects negative indices and too-large ones in one test. The
        // same pattern is used elsewhere in this file.
        if ((uint)index < (uint)_tiles.Count) _tiles[index].BringIntoView();
    }

    // Selection: a plain click makes a page the only one selected; Control-click adds or removes
    // one; Shift-click selects every page between the last selected one and the clicked page.

    private void SelectTile(int index, KeyModifiers modifiers)
    {
        if ((uint)index >= (uint)_tiles.Count) return;
        bool toggle = modifiers.HasFlag(KeyModifiers.Control) || modifiers.HasFlag(KeyModifiers.Meta);
        if (modifiers.HasFlag(KeyModifiers.Shift))
        {
            if (!toggle) _organizeSelected.Clear();
            int anchor = Math.Clamp(_organizeAnchor, 0, _tiles.Count - 1);
            for (int i = Math.Min(anchor, index); i <= Math.Max(anchor, index); i++) _organizeSelected.Add(i);
            _organizeCursor = index; // the arrow keys pick up the moving end of the Shift range (the anchor stays where Shift was first pressed)
        }
        else if (toggle)
        {
            if (!_organizeSelected.Remove(index)) _organizeSelected.Add(index);
            _organizeAnchor = index;
            _organizeCursor = index;
        }
        else
        {
            _organizeSelected.Clear();
            _organizeSelected.Add(index);
            _organizeAnchor = index;
            _organizeCursor = index;
        }

        UpdateTileSelection();
    }

    private void UpdateTileSelection()
    {
        foreach (var tile in _tiles) tile.IsSelected = _organizeSelected.Contains(tile.Index);
        int count = _organizeSelected.Count;
        // Page numbers shown to the user start at 1. The stored indices start at 0.
        OrganizeStatus.Text = count switch { 0 => "No pages selected", 1 => $"Page {_organizeSelected.Min + 1} selected", _ => $"{count:N0} pages selected" };
        bool any = count > 0;
        OrganizeRotateLeftButton.IsEnabled = any;
        OrganizeRotateRightButton.IsEnabled = any;
        OrganizeDeleteButton.IsEnabled = any;
        OrganizeExtractButton.IsEnabled = any;
    }

    // The pointer: a press selects the page (ctrl / shift work the same as in Explorer) and
    // remembers it; moving far enough starts dragging, and the picture under the cursor follows;
    // a page can also be moved with ctrl+arrow from the keyboard.

    private void OnTilePressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not OrganizeTile tile || !e.GetCurrentPoint(tile).Properties.IsLeftButtonPressed) return;
        e.Handled = true;
        OrganizeScroller.Focus();
        if (e.ClickCount >= 2) { OpenPageFromOrganizer(tile.Index); return; } // a double click opens the page in the main view (like Explorer opening a file)

        _pressedTile = tile;
        _pressPoint = e.GetPosition(OrganizeGrid);
        _dragging = false;
        // With several pages already selected, a plain click on one of them keeps the rest selected:
        // the selection changes when the mouse button comes back up, and only if the mouse has not been
        // dragged first (like dragging several files in Explorer). Ctrl/shift change the selection right away.
        bool plainClick = (e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Shift | KeyModifiers.Meta)) == 0;
        _selectOnRelease = plainClick && _organizeSelected.Contains(tile.Index);
        if (!_selectOnRelease) SelectTile(tile.Index, e.KeyModifiers);
        e.Pointer.Capture(tile); // keep receiving moves and the release
    }

    private void OnTileMoved(object? sender, PointerEventArgs e)
    {
        if (_pressedTile is null || !ReferenceEquals(sender, _pressedTile)) return;
        var point = e.GetPosition(OrganizeGrid);
        if (!_dragging)
        {
            // A drag starts only after the pointer moves 6 pixels in total across both axes. This
            // keeps a slightly shaky click from turning into a move.
            if (Math.Abs(point.X - _pressPoint.X) + Math.Abs(point.Y - _pressPoint.Y) < DragThreshold || _organizeSelected.Count == 0) return;
            _dragging = true;
            foreach (int index in _organizeSelected) _tiles[index].Opacity = 0.45; // the selection dims together
            StatusText.Text = "Moving " + PageRanges.Describe(_organizeSelected) + ": let go where they should go. Esc cancels.";
        }

        _dropGap = GapAt(point);
        ShowDropMarker(_dropGap);
        AutoScrollWhileDragging(e.GetPosition(OrganizeScroller));
    }

    private void OnTileReleased(object? sender, PointerReleasedEventArgs e)
    {
        var tile = _pressedTile;
        if (tile is null || !ReferenceEquals(sender, tile)) return;
        e.Handled = true;
        bool dragged = _dragging;
        var gap = _dropGap;
        bool keepSelection = _selectOnRelease;
        // The gap and the deferred-select flag are read before EndDrag, because EndDrag resets
        // both.
        EndDrag();
        e.Pointer.Capture(null);
        if (dragged) MoveSelectedTo(gap);
        else if (keepSelection) SelectTile(tile.Index, KeyModifiers.None); // no move: the page the mouse went down on becomes the single selection
    }

    private void EndDrag()
    {
        if (_dragging)
        {
            foreach (var tile in _tiles) tile.Opacity = 1;
            StatusText.Text = "";
        }

        _pressedTile = null;
        _dragging = false;
        _selectOnRelease = false;
        _dropGap = -1;
        OrganizeMarker.IsVisible = false;
    }

    // The gap (0..number of pages) closest to the pointer: gap g is just before page g
    // in the strip's order, and the gap after a row's last page is the next page's number.
    private int GapAt(Point at)
    {
        var live = _tiles.Where(tile => tile.Bounds.Width > 0).ToList();
        if (live.Count == 0) return 0;
        // A tile whose top and bottom span the pointer counts as distance 0, so the row under the
        // pointer always wins over its neighbours.
        double rowTop = live.MinBy(tile => at.Y < tile.Bounds.Top ? tile.Bounds.Top - at.Y : at.Y > tile.Bounds.Bottom ? at.Y - tile.Bounds.Bottom : 0)!.Bounds.Top; // the row the pointer is closest to
        var row = live.Where(tile => Math.Abs(tile.Bounds.Top - rowTop) < 1).OrderBy(tile => tile.Bounds.Left).ToList();
        // A pointer left of a tile's middle means the gap before that tile. Past the middle of the
        // last tile in the row, it means the gap after it.
        foreach (var tile in row) if (at.X < tile.Bounds.Center.X) return tile.Index;
        return row[^1].Index + 1;
    }

    private void ShowDropMarker(int gap) // the line between the two pages the pictures would go between
    {
        if (_tiles.Count == 0 || gap < 0) { OrganizeMarker.IsVisible = false; return; }
        bool before = gap < _tiles.Count;
        var reference = _tiles[before ? gap : _tiles.Count - 1];
        // The marker sits in the margin between tiles: left of the reference tile's margin, or
        // right of the last tile's margin when dropping at the end.
        double markerX = before ? reference.Bounds.Left - _tiles[0].Margin.Left : reference.Bounds.Right + _tiles[0].Margin.Right;
        Canvas.SetLeft(OrganizeMarker, markerX - OrganizeMarker.Width / 2);
        Canvas.SetTop(OrganizeMarker, reference.Bounds.Top);
        OrganizeMarker.Height = reference.Bounds.Height;
        OrganizeMarker.IsVisible = true;
    }

    private void AutoScrollWhileDragging(Point inScroller)
    {
        double height = OrganizeScroller.Viewport.Height;
        double by = inScroller.Y < 48 ? -24 : inScroller.Y > height - 48 ? 24 : 0;
        // The offset is kept between 0 and the last scrollable position, so auto-scroll stops at
        // both ends.
        if (by != 0) OrganizeScroller.Offset = new Vector(OrganizeScroller.Offset.X, Math.Clamp(OrganizeScroller.Offset.Y + by, 0, Math.Max(0, OrganizeScroller.Extent.Height - height)));
    }

    private void OpenPageFromOrganizer(int index)
    {
        _organizeSelected.Clear();
        _organizeSelected.Add(index);
        ExitOrganize();
    }

    private void OnOrganizeKeyDown(object? sender, KeyEventArgs e) // Arrows follow the page order (row by row); Ctrl+arrows move the selection
    {
        if (!_organizing || !DocumentView.IsVisible || FocusManager?.GetFocusedElement() is TextBox) return;
        bool ctrl = e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta);
        bool shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        // The count of tiles sharing the first tile's top stands for the row length, so Up and
        // Down step by a whole row. It is at least 1, so an empty grid never steps by 0.
        int perRow = Math.Max(1, _tiles.Count(t => t.Bounds.Width > 0 && _tiles.Count > 0 && Math.Abs(t.Bounds.Top - _tiles[0].Bounds.Top) < 1));
        switch (e.Key)
        {
            case Key.Escape:
                // _pressedTile is cleared first, so moves that still arrive from the held pointer
                // are ignored until the button comes up.
                if (_dragging) { _pressedTile = null; EndDrag(); StatusText.Text = "Move cancelled."; } else ExitOrganize();
                break;
            case Key.Delete: Fire(DeleteSelectedAsync()); break;
            case Key.A when ctrl: _organizeSelected.Clear(); for (int i = 0; i < _tiles.Count; i++) _organizeSelected.Add(i); UpdateTileSelection(); break;
            case Key.Enter when _organizeSelected.Count > 0: OpenPageFromOrganizer(_organizeSelected.Min); break;
            case Key.Left when ctrl: NudgeSelected(-1); break;
            case Key.Right when ctrl: NudgeSelected(1); break;
            case Key.Up when ctrl: NudgeSelected(-perRow); break;
            case Key.Down when ctrl: NudgeSelected(perRow); break;
            case Key.Left or Key.Right or Key.Up or Key.Down or Key.Home or Key.End:
                int from = Math.Clamp(_organizeCursor, 0, Math.Max(0, _tiles.Count - 1));
                int to = e.Key switch { Key.Left => from - 1, Key.Right => from + 1, Key.Up => from - perRow, Key.Down => from + perRow, Key.Home => 0, _ => _tiles.Count - 1 };
                to = Math.Clamp(to, 0, _tiles.Count - 1);
                SelectTile(to, shift ? KeyModifiers.Shift : KeyModifiers.None); // bare arrows select one page (the selection starts from there); Shift+arrows extend the range from the last chosen page
                BringTileIntoView(to);
                break;
            default: return;
        }

        e.Handled = true;
    }

    // Moves the selected pages by a number of places (Ctrl+arrows) without leaving the view.

    private void NudgeSelected(int by)
    {
        if (_document is not { } document || _organizeSelected.Count == 0) return;
        // The destination is clamped so the whole run still fits: with 10 pages and 3 selected,
        // the first moved page can go no further than 7. A move past either end therefore stops at
        // the edge.
        int destination = Math.Clamp(_organizeSelected.Min + by, 0, document.PageCount - _organizeSelected.Count);
        MoveSelectedToPosition(destination);
    }

    // One guarded edit: ask for a copy to undo, apply, then put the selection back on the pages.

    private void ChangePages(Func<PdfDocument, bool> change, string done, IEnumerable<int> selectAfter)
    {
        if (_document is not { } document || !LicenseAllowsChanges("change pages")) return;
        if (!BeforeEdit()) { StatusText.Text = "NorroNix couldn't keep an Undo copy, so it didn't make the change."; return; }
        // BeforeEdit already pushed an Undo copy. It is taken back off here, so a change that
        // failed leaves no empty Undo step behind.
        if (!change(document)) { _undo.RemoveLast(); StatusText.Text = "That change couldn't be made, so nothing was changed."; return; }
        var scroll = OrganizeScroller.Offset;
        _organizeSelected.Clear();
        // Indices past the new page count are dropped, so a stale selection cannot point beyond
        // the document.
        foreach (int i in selectAfter.Where(i => (uint)i < (uint)document.PageCount)) _organizeSelected.Add(i);
        if (_organizeSelected.Count > 0) _organizeAnchor = _organizeCursor = _organizeSelected.Min;
        RebuildDocumentViews(_organizeSelected.Count > 0 ? _organizeSelected.Min : 0);
        // The rebuild replaces the tiles, and they have no bounds until layout runs. Restoring the
        // scroll position and bringing the selection into view waits until the Loaded priority, so
        // both work against the new layout.
        Dispatcher.UIThread.Post(() =>
        {
            OrganizeScroller.Offset = scroll;
            if (_organizeSelected.Count > 0) BringTileIntoView(_organizeSelected.Min);
            ScheduleTiles();
        }, DispatcherPriority.Loaded);
        StatusText.Text = done + ForgetRedactMarksAfterPageChange();
    }

    private void RotateSelected(int quarterTurns)
    {
        var pages = _organizeSelected.ToList();
        if (pages.Count == 0) return;
        ChangePages(d => d.RotatePages(pages, quarterTurns), $"Turned {PageRanges.Describe(pages)} {(quarterTurns < 0 ? "left" : "right")}.", pages);
    }

    private async Task DeleteSelectedAsync()
    {
        if (_document is not { } document || _organizeSelected.Count == 0) return;
        var pages = _organizeSelected.ToList();
        if (pages.Count >= document.PageCount)
        {
            await Dialogs.Dialog.ShowMessageAsync(this, "Can't delete every page", "A PDF needs at least one page, so NorroNix can't delete them all. Leave at least one page unselected.");
            return;
        }

        // This picks the page to select after the delete. It is the first deleted position, pulled
        // back so it stays inside the shorter document. For example, deleting pages 8 and 9 of 10
        // gives min(8, 10 - 2 - 1) = 7, the last page that remains. It can fall on a page that
        // shifted into that spot.
        int landingSpot = Math.Min(pages[0], document.PageCount - pages.Count - 1);
        ChangePages(d => d.DeletePages(pages), "Deleted " + PageRanges.Describe(pages) + ". Undo (Ctrl+Z) brings them back.", [landingSpot]);
    }

    private void MoveSelectedTo(int gap)
    {
        if (gap < 0 || _organizeSelected.Count == 0) return;
        int removedBeforeGap = _organizeSelected.Count(i => i < gap);
        // The gap counts positions in the strip before anything is taken out, so the selected
        // pages in front of it are subtracted to get where the first moved page lands once the run
        // is removed. For example, with pages 1 and 2 selected and a drop at gap 5, the
        // destination is 5 - 2 = 3.
        MoveSelectedToPosition(gap - removedBeforeGap); // where the first moved page should end up after the run is taken out
    }

    private void MoveSelectedToPosition(int destination)
    {
        if (_document is null || _organizeSelected.Count == 0) return;
        var pages = _organizeSelected.ToList();
        // This counts as a no-op only when the selection is one unbroken run that already starts
        // at the destination. A scattered selection is always moved, because moving gathers it
        // together.
        bool alreadyThere = pages[^1] - pages[0] + 1 == pages.Count && pages[0] == destination;
        if (alreadyThere) { StatusText.Text = "The pages are already there."; return; }
        var after = Enumerable.Range(destination, pages.Count).ToList();
        ChangePages(d => d.MovePages(pages, destination), $"Moved {PageRanges.Describe(pages)} to {PageRanges.Describe(after)}.", after);
    }

    // One new page right after the last selected one (or at the end if nothing is selected), the same paper size as the page before it.

    private void InsertBlankPage()
    {
        if (_document is not { } document) return;
        // New pages go after the last selected page in page order, not after the one clicked last.
        int at = _organizeSelected.Count > 0 ? _organizeSelected.Max + 1 : document.PageCount;
        var size = document.GetPageSize(Math.Clamp(at - 1, 0, document.PageCount - 1)) ?? (612, 792);
        ChangePages(d => d.InsertBlankPage(at, size.Width, size.Height), $"Added a blank page as page {at + 1}.", [at]);
    }

    // All pages of another PDF, filed together right after the last selected page (or at the end). The other file stays on its disk as it is.

    private async Task InsertFromFileAsync()
    {
        if (_document is not { } document || _documentPath is null || !await LicenseAllowsChangesAsync("insert pages")) return;
        var chosen = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions { Title = "Insert pages from a PDF", AllowMultiple = false, SuggestedStartLocation = await StartFolderAsync(), FileTypeFilter = new[] { new FilePickerFileType("PDF documents") { Patterns = ["*.pdf"] } } });
        // While the picker was open the user may have closed or switched the PDF. The insert goes
        // ahead only into the same document object that was open when it started.
        if (chosen.Count == 0 || chosen[0].TryGetLocalPath() is not { } path || !ReferenceEquals(_document, document)) return; // the picker can stay open a while, so check the same PDF is still open
        string name = Path.GetFileName(path);
        ShowProgress($"Opening {name} (step 1 of 2)…", 10);
        using var source = await OpenSourceAsync(path);
        if (source is null || !ReferenceEquals(_document, document)) { HideProgress(); return; }
        // This limit is checked before the Undo copy is taken, so refusing the insert leaves
        // nothing to remove.
        if (document.PageCount + source.PageCount > PdfDocument.MaxPages) { HideProgress(); await Dialogs.Dialog.ShowMessageAsync(this, "Too many pages", $"Adding {source.PageCount:N0} pages would make this PDF longer than NorroNix handles ({PdfDocument.MaxPages:N0} pages)."); return; }
        if (!BeforeEdit()) { HideProgress(); StatusText.Text = "NorroNix couldn't keep an Undo copy, so it didn't add the pages."; return; }
        int at = _organizeSelected.Count > 0 ? _organizeSelected.Max + 1 : document.PageCount;
        int count = source.PageCount;
        ShowProgress($"Copying {Pages(count)} from {name} (step 2 of 2)…", 50);
        // The copy runs off the UI thread. The insert position was fixed just before, so the
        // selection the user had then decides where the pages go.
        bool inserted = await InBackground(() => document.InsertPages(at, source)); // copying them in from the other file is the long part
        HideProgress();
        // The copy ran in the background, and the document may have been replaced while it did. In
        // that case the result is no longer shown.
        if (!ReferenceEquals(_document, document)) return;
        if (!inserted) { _undo.RemoveLast(); await Dialogs.Dialog.ShowMessageAsync(this, "Couldn't add the pages", "NorroNix couldn't add the pages from " + name + ". Nothing was changed."); return; }
        var scroll = OrganizeScroller.Offset;
        _organizeSelected.Clear();
        for (int i = at; i < at + count; i++) _organizeSelected.Add(i);
        _organizeAnchor = _organizeCursor = at;
        RebuildDocumentViews(at);
        StatusText.Text = $"Added {Pages(count)} from {name} as {PageRanges.Describe(_organizeSelected)}." + ForgetRedactMarksAfterPageChange();
        Dispatcher.UIThread.Post(() => { OrganizeScroller.Offset = scroll; if (_organizeSelected.Count > 0) BringTileIntoView(_organizeSelected.Min); ScheduleTiles(); }, DispatcherPriority.Loaded);
    }
}
