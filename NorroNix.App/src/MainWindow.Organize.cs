/*
 * Swaps the window's page view for a grid of page tiles and back, wiring the toggle, the organize
 * bar's buttons, scroll and resize events and a keyboard handler to the organizer. Entering needs
 * an open document, asks first when the PDF is signed, closes the other editing modes, hides the
 * sidebar and fill-and-sign panel, disables reading controls, selects the current page and builds
 * one tile per page. Leaving undoes those view changes and returns to the lowest selected page.
 * The toggle is only ever set from code through SetOrganizeToggle, and tile rendering is queued on
 * the UI dispatcher.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using NorroNix.App.Dialogs;
using NorroNix.Engine;

namespace NorroNix.App;

// Organize pages: a switchable mode that replaces the page display with a grid of small page
// images. Built on the document's own page-structure operations (import, delete, move, insert
// blank, rotate, extract). Entering and leaving the mode changes no document bytes.
public partial class MainWindow
{
    // Toolbar toggle and the organize bar's buttons.
    private void InitializeOrganize()
    {
        OrganizeToggle.IsCheckedChanged += (_, _) =>
        {
            // _syncingOrganizeToggle is true only while SetOrganizeToggle writes IsChecked;
            // without this check, code that merely syncs the toggle would re-enter
            // EnterOrganizeAsync or ExitOrganize.
            if (_syncingOrganizeToggle)
            {
                return;
            }
            if (OrganizeToggle.IsChecked == true)
            {
                Fire(EnterOrganizeAsync());
            }
            else
            {
                ExitOrganize();
            }
        };

        OrganizeDoneButton.Click += (_, _) => ExitOrganize();
        OrganizeRotateLeftButton.Click += (_, _) => RotateSelected(-1);
        OrganizeRotateRightButton.Click += (_, _) => RotateSelected(1);
        OrganizeDeleteButton.Click += async (_, _) => await DeleteSelectedAsync();
        OrganizeExtractButton.Click += async (_, _) => await ExtractSelectedAsync();
        OrganizeBlankButton.Click += (_, _) => InsertBlankPage();
        OrganizeInsertButton.Click += async (_, _) => await InsertFromFileAsync();
        OrganizeSplitButton.Click += async (_, _) => await SplitAsync();

        // Keep the visible tiles rendered as the page scrolls or the window resizes.
        OrganizeScroller.ScrollChanged += (_, _) => ScheduleTiles();
        OrganizeScroller.SizeChanged += (_, _) => ScheduleTiles();

        // Handled on the tunnel so the organizer sees keys before the focused control does.
        AddHandler(KeyDownEvent, OnOrganizeKeyDown, RoutingStrategies.Tunnel);
    }

    private void SetOrganizeToggle(bool on)
    {
        // The flag is cleared in finally, so an exception raised by the property change can't
        // leave later user clicks ignored.
        _syncingOrganizeToggle = true;
        try { OrganizeToggle.IsChecked = on; }
        finally { _syncingOrganizeToggle = false; }
    }

    private async Task EnterOrganizeAsync()
    {
        // Already organizing: the toggle is put back in line and nothing is rebuilt.
        if (_organizing)
        {
            SetOrganizeToggle(true);
            return;
        }
        // With no PDF open, the toggle the user just checked is switched back off.
        if (_document is not { } document) { SetOrganizeToggle(false); return; }

        // Organize rewrites the page structure; warn before signed files but allow it.
        if (document.GetSignatures().Count > 0)
        {
            var choice = await Dialog.AskAsync(this, "This PDF is signed",
                "Changing its pages changes what was signed, so the signature will show as changed since signing. " +
                "The original signed file stays as it is unless you save over it.",
                "Organize anyway", "Cancel");
            // The dialog awaits the user; if the PDF was closed or replaced meanwhile, _document
            // no longer equals the captured document and organizing is abandoned just as on
            // Cancel.
            if (choice != "Organize anyway" || _document != document)
            {
                SetOrganizeToggle(false);
                return;
            }
        }

        // Every other editing mode is closed before the page view is swapped out.
        ExitEditText();
        ExitComments();
        ExitRedact();
        ExitPrepareForm();
        ExitCompare();
        ExitAccessibility();

        // Set before the grid is built, because ScheduleTiles does nothing while _organizing is
        // false.
        _organizing = true;
        SetOrganizeToggle(true);
        EndPlacement(null);
        if (FindBar.IsVisible)
        {
            CloseFind();
        }
        ClearSelection();

        // Remembered so ExitOrganize can reopen the fill-and-sign panel only if it was open.
        _fillSignBeforeOrganize = FillSignPanel.IsVisible;
        ShowFillSign(false);
        Sidebar.IsVisible = false;
        ViewerGrid.ColumnDefinitions[0].Width = new GridLength(0);
        PagesScroller.IsVisible = false;
        OrganizeScroller.IsVisible = true;
        OrganizeBar.IsVisible = true;
        SetReadingControlsEnabled(false);

        _organizeSelected.Clear();
        // Anchor, cursor and selection start at the current page, clamped into range: current page
        // 7 in a 5-page PDF gives 4, and an empty document gives 0.
        _organizeAnchor = _organizeCursor = Math.Clamp(_currentPage, 0, Math.Max(0, document.PageCount - 1));
        _organizeSelected.Add(_organizeAnchor);

        BuildOrganizeGrid();
        OrganizeScroller.Offset = default;
        OrganizeScroller.Focus();
        StatusText.Text = "Organize pages: select pages, then use the buttons above, or drag pages into a new order.";
        // Posted at Loaded priority so the anchor tile is scrolled to after the new grid has been
        // laid out.
        Dispatcher.UIThread.Post(() => BringTileIntoView(_organizeAnchor), DispatcherPriority.Loaded);
    }

    private void ExitOrganize()
    {
        if (!_organizing)
        {
            SetOrganizeToggle(false);
            return;
        }
        _organizing = false;
        SetOrganizeToggle(false);
        // Any drag in progress is ended before its tiles are released.
        EndDrag();

        // Return to the pages view at the first selected page.
        var returnPage = _organizeSelected.Count > 0 ? _organizeSelected.Min : _currentPage;
        // The return page is the lowest selected index, so a selection of 5 and 2 returns to index
        // 2; with nothing selected it falls back to the current page.
        ReleaseOrganizeGrid();
        OrganizeBar.IsVisible = false;
        OrganizeScroller.IsVisible = false;
        PagesScroller.IsVisible = true;
        SetReadingControlsEnabled(true);

        var sidebarOn = SidebarToggle.IsChecked == true;
        Sidebar.IsVisible = sidebarOn;
        // Column 0 gets its fixed 240 width back only when the sidebar toggle is on.
        ViewerGrid.ColumnDefinitions[0].Width = sidebarOn ? new GridLength(240) : new GridLength(0);

        if (_document is { } document)
        {
            if (_fillSignBeforeOrganize)
            {
                ShowFillSign(true);
            }
            RelayoutWhenShown(document, returnPage);
            StatusText.Text = document.IsModified
                ? "Done organizing. Save to keep the changes."
                : "Done organizing.";
        }
        // Runs whether or not a document is still open.
        UpdateEditState();
    }

    // Reading controls are disabled while the organizer is open.
    private void SetReadingControlsEnabled(bool enabled)
    {
        foreach (var control in new Control[]
        {
            SidebarToggle, FillSignToggle, EditTextToggle, PageNumberBox,
            ZoomOutButton, ZoomBox, ZoomInButton, TwoPageToggle, FindButton,
        })
        {
            control.IsEnabled = enabled;
        }
        // Previous and Next are enabled only when a page exists in that direction: Previous stays
        // off at index 0 and Next at the last index of _pages.
        PrevPageButton.IsEnabled = enabled && _currentPage > 0;
        NextPageButton.IsEnabled = enabled && _currentPage < _pages.Count - 1;
    }

    private void BuildOrganizeGrid()
    {
        ReleaseOrganizeGrid();
        if (_document is null)
        {
            return;
        }

        // Make sure the selection only names real pages (covers edits by anything else).
        _organizeSelected.RemoveWhere(i => i >= _pages.Count);

        // Brushes are looked up once and shared by every tile.
        var brandBrush = Brush("BrandBrush");
        var brand50Brush = Brush("Brand50Brush");
        var lineBrush = Brush("LineBrush");
        var inkBrush = Brush("Ink2Brush");

        foreach (var view in _pages)
        {
            var tile = new OrganizeTile(view.Index, view.WidthPoints, view.HeightPoints, brandBrush, brand50Brush, lineBrush, inkBrush);
            ToolTip.SetTip(tile, "Click to select, drag to move, double-click to open this page");
            tile.PointerPressed += OnTilePressed;
            tile.PointerMoved += OnTileMoved;
            tile.PointerReleased += OnTileReleased;
            // Losing pointer capture on the pressed tile ends the drag, so the drag state isn't
            // left open when capture is taken away mid-drag.
            tile.PointerCaptureLost += (_, _) =>
            {
                if (ReferenceEquals(_pressedTile, tile))
                {
                    EndDrag();
                }
            };
            _tiles.Add(tile);
            OrganizeGrid.Children.Add(tile);
        }

        UpdateTileSelection();
        // Posted at Loaded priority so the first render pass sees the tiles after layout.
        Dispatcher.UIThread.Post(ScheduleTiles, DispatcherPriority.Loaded);
    }

    private void ReleaseOrganizeGrid()
    {
        // The generation counter goes up each time the tiles are discarded.
        _tileGeneration++;
        foreach (var tile in _tiles)
        {
            tile.Release();
        }
        _tiles.Clear();
        OrganizeGrid.Children.Clear();
        OrganizeMarker.IsVisible = false;
    }

    // Render the tiles that are on screen, in the background, unless a render pass is already running.
    private void ScheduleTiles()
    {
        // No second render pass is queued while one runs, so scroll and resize events arriving
        // during a pass add nothing; it also stops outside organize mode or with no PDF.
        if (_tileLoopRunning || !_organizing || _document is null)
        {
            return;
        }
        // Background priority lets rendering wait behind input and layout work on the UI thread.
        Dispatcher.UIThread.Post(
            async () => await RenderVisibleTilesAsync(),
            DispatcherPriority.Background);
    }
}
