using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using NorroNix.Engine;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace NorroNix.App;

// Viewing a document: toolbar, continuous scrolling, thumbnails, zoom, bookmarks, and Find.
public partial class MainWindow
{
    private void InitializeViewer()
    {
        ZoomBox.ItemsSource = new[] { "Fit width", "Fit page" }
            .Concat(ZoomSteps.Select(z => $"{z:0}%")).ToList();
        ZoomBox.SelectedIndex = 0;
        ZoomBox.SelectionChanged += (_, _) =>
        {
            // Ignores changes made by UpdateZoomBox and the -1 index that clears the box.
            if (_settingZoomBox || ZoomBox.SelectedIndex < 0) return;
            if (ZoomBox.SelectedIndex == 0) SetZoom(ZoomMode.FitWidth, _zoomPercent);
            else if (ZoomBox.SelectedIndex == 1) SetZoom(ZoomMode.FitPage, _zoomPercent);
            else SetZoom(ZoomMode.Percent, ZoomSteps[ZoomBox.SelectedIndex - 2]);
        };
        ZoomInButton.Click += (_, _) => ZoomBy(1);
        ZoomOutButton.Click += (_, _) => ZoomBy(-1);

        TwoPageToggle.IsCheckedChanged += (_, _) =>
        {
            _twoPage = TwoPageToggle.IsChecked == true;
            // Saved first because rebuilding rows changes which page the scroll position falls on.
            if (_document != null) { int keep = _currentPage; BuildRows(); Relayout(keep); }
        };

        PrevPageButton.Click += (_, _) => GoToPage(_currentPage - (_twoPage ? 2 : 1));
        NextPageButton.Click += (_, _) => GoToPage(_currentPage + (_twoPage ? 2 : 1));
        PageNumberBox.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter && int.TryParse(PageNumberBox.Text?.Trim(), out var page))
            {
                GoToPage(page - 1);
                PagesScroller.Focus();
            }
        };
        PageNumberBox.LostFocus += (_, _) => PageNumberBox.Text = $"{_currentPage + 1}";

        SidebarToggle.IsCheckedChanged += (_, _) =>
        {
            bool show = SidebarToggle.IsChecked == true;
            Sidebar.IsVisible = show;
            // The column is set to zero as well, or the hidden sidebar would still take its 240
            // DIP.
            ViewerGrid.ColumnDefinitions[0].Width = show ? new GridLength(240) : new GridLength(0);
        };
        ThumbnailsTab.Click += (_, _) => ShowSidebarTab(true);
        BookmarksTab.Click += (_, _) => ShowSidebarTab(false);

        // As the page scrolls, find the page nearest the top and draw only nearby ones.
        PagesScroller.ScrollChanged += (_, _) => { UpdateCurrentPage(); ScheduleRender(); };
        PagesScroller.SizeChanged += (_, e) =>
        {
            // Only Fit modes depend on the viewport; changes of 4 DIP or less are ignored so
            // scrollbars showing or hiding do not trigger a relayout loop.
            if (_document != null && _zoomMode != ZoomMode.Percent &&
                (Math.Abs(e.NewSize.Width - e.PreviousSize.Width) +
                 Math.Abs(e.NewSize.Height - e.PreviousSize.Height)) > 4)
                Relayout(_currentPage);  // resizing the window resizes Fit width / Fit page
        };
        // Ctrl/Cmd + mouse wheel zooms.
        PagesScroller.AddHandler(InputElement.PointerWheelChangedEvent, (_, e) =>
        {
            if (_document == null) return;
            if ((e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta)))
            {
                e.Handled = true;
                ZoomBy(e.Delta.Y > 0 ? 1 : -1);
            }
        }, RoutingStrategies.Tunnel, handledEventsToo: false);
        // Keyboard paging (only when the scroller has focus).
        PagesScroller.KeyDown += (_, e) =>
        {
            if (_document == null) return;
            switch (e.Key)
            {
                // Under Fit page one page fills the view, so Home/End and arrows page; in other
                // modes they are left to the scroller unless Ctrl is held.
                case Key.Home when e.KeyModifiers == KeyModifiers.Control || _zoomMode == ZoomMode.FitPage:
                    GoToPage(0); e.Handled = true; break;
                case Key.End when e.KeyModifiers == KeyModifiers.Control || _zoomMode == ZoomMode.FitPage:
                    GoToPage(_pages.Count - 1); e.Handled = true; break;
                case Key.PageUp when _zoomMode == ZoomMode.FitPage:
                case Key.Left when _zoomMode == ZoomMode.FitPage:
                    GoToPage(_currentPage - (_twoPage ? 2 : 1)); e.Handled = true; break;
                // PageDown and Right fall through unhandled outside Fit page so the scroller
                // scrolls normally.
                case Key.PageDown: case Key.Right:
                    if (_zoomMode == ZoomMode.FitPage) { GoToPage(_currentPage + (_twoPage ? 2 : 1)); e.Handled = true; }
                    break;
            }
        };

        // When the thumbnail panel scrolls, render the thumbnails that are now visible.
        ThumbnailScroller.ScrollChanged += (_, _) => ScheduleThumbnails();
    }

    // Show a newly opened document.
    private void ShowDocument(PdfDocument document, string path, int keepPage = 0)
    {
        // goHome is false so modes such as Organize and commenting stay on and switch to the new
        // file.
        CloseDocument(goHome: false);
        _undo.Clear();
        _savedUndoDepth = 0;
        _document = document;
        _documentPath = path;
        _redactMarks.Clear();
        // -1 marks that no redaction belongs to the new document's undo history.
        _redactedAtUndoDepth = -1;
        ExitCompare();
        ExitAccessibility();
        _pendingPasswordPath = null;
        _currentPage = 0;
        BuildDocumentViews(document, chooseSidebarTab: true);
        ShowView(DocumentView);
        PagesScroller.Offset = default;
        StatusText.Text = "Opened " + Path.GetFileName(path) + " · " + Pages(document.PageCount);
        if (_organizing)
            BuildOrganizeGrid();   // stay in Organize Pages: the open pane switches to this file
        else if (_commenting)
        {
            SelectCommentTool(_commentTool);
            Fire(BuildCommentsPanelAsync());
        }
        else if (_editingText)
        {
            _activeParagraph = null;
            ForgetParagraphs();
            BuildEditPanel();
        }
        else
        {
            // Editing context: if the PDF is signed show the signature check; if it has a form, fill it in.
            bool signed = document.GetSignatures().Count > 0;
            // Signature and button fields alone do not count as a form to fill in.
            bool hasForm = _fields.Any(f => f.Kind != FormFieldKind.Signature && f.Kind != FormFieldKind.PushButton);
            if (FillSignPanel.IsVisible || signed || hasForm)
            {
                ShowFillSign(true);
                BuildFillSignPanel();
                StatusText.Text += signed ? " · This PDF is signed: see the check in Fill & Sign."
                                         : " · This PDF has a form: fill it in on the right.";
            }
        }
        UpdateEditState();
        RelayoutWhenShown(document, keepPage);
    }

    // Rebuild the page views in place; unlike ShowDocument, nothing reopens or resets
    // scroll position, undo history or redaction marks.
    private void RebuildDocumentViews(int keepPage)
    {
        var document = _document;
        if (document == null) return;
        ReleaseDocumentViews();
        BuildDocumentViews(document, chooseSidebarTab: false);
        if (FillSignPanel.IsVisible) { BuildFillSignPanel(); ShowFieldOutlines(); }
        if (_organizing) BuildOrganizeGrid();
        UpdateEditState();
        RelayoutWhenShown(document, keepPage);
    }

    private static string Pages(int count) => count == 1 ? "1 page" : $"{count:N0} pages";

    // Page controls, page views, thumbnails, bookmarks and fields, with nothing awaiting
    // layout; the caller measures once all pages exist, then calls RelayoutWhenShown.
    private void BuildDocumentViews(PdfDocument document, bool chooseSidebarTab)
    {
        PageCountText.Text = $"of {document.PageCount:N0}";
        PageNumberBox.Text = "1";
        // SetCurrentPage leaves the buttons alone when the new PDF starts on the page already current.
        PrevPageButton.IsEnabled = false;
        NextPageButton.IsEnabled = document.PageCount > 1;
        for (int i = 0; i < document.PageCount; i++)
        {
            // Pages without a known size default to 612×792 points.
            var size = document.GetPageSize(i) ?? (612, 792);
            var view = new PageView(i, size.Width, size.Height);
            AttachSelection(view);
            AttachParagraphClicks(view);
            _pages.Add(view);
        }
        BuildRows();
        BuildThumbnails();
        BuildBookmarks(document, chooseSidebarTab);
        _fields = document.GetFormFields();
        _activeField = null;
    }

    // Once every page has its size, it is safe to measure the viewport and zoom;
    // until then the viewport width is unknown and Fit page works out to zero.
    private void RelayoutWhenShown(PdfDocument document, int keepPage)
        => Dispatcher.UIThread.Post(() =>
        {
            // A post for a document since replaced or closed does nothing.
            if (ReferenceEquals(_document, document))
            {
                // keepPage is clamped because the rebuilt document may have fewer pages.
                Relayout(Math.Clamp(keepPage, 0, Math.Max(0, document.PageCount - 1)));
                ScheduleThumbnails();
                if (!_organizing) PagesScroller.Focus();   // arrow keys page through the document
            }
        }, DispatcherPriority.Loaded);

    private void ReleaseDocumentViews()
    {
        // Bumping the generation first makes running renders drop their results before the pages
        // are released.
        _renderGeneration++;        // also cancels an Organize Pages grid still rendering
        EndPlacement();
        _activeField = null;
        if (FindBar.IsVisible) CloseFind();
        CancelFind();
        _matches = Array.Empty<TextMatch>();
        _currentMatch = -1;
        _lastQuery = "";
        ClearSelection();
        foreach (var p in _pages) p.Release();
        // Thumbnail bitmaps are disposed here since the panel clearing alone does not free them.
        foreach (var (_, img, _) in _thumbnails) (img.Source as IDisposable)?.Dispose();
        _pages.Clear();
        _thumbnails.Clear();
        PagesPanel.Children.Clear();
        ThumbnailPanel.Children.Clear();
        BookmarkPanel.Children.Clear();
        ReleaseOrganizeGrid();      // Organize pages are self-contained copies, not these pages
    }

    // Close the open document. 
    private void CloseDocument(bool goHome = true)
    {
        ReleaseDocumentViews();
        _fields = Array.Empty<FormField>();
        HideProgress();
        _document?.Dispose();
        _document = null;
        _documentPath = null;
        Title = "NorroNix";
        if (goHome)
        {
            _undo.Clear();
            ExitOrganize();
            ExitEditText();
            ExitComments();
            ExitRedact();
            ExitPrepareForm();
            ExitCompare();
            ExitAccessibility();
            ShowFillSign(false);
            ShowRecentFiles(_recent.Load());
            ShowPinnedFolders();
            ShowView(HomeView);
            StatusText.Text = "Ready";
        }
    }

    private void BuildRows()
    {
        // A control can have only one parent, so each page is detached before rows are rebuilt.
        foreach (var p in _pages)  // take each page out of the row it was in
            (p.Parent as Panel)?.Children.Remove(p);
        PagesPanel.Children.Clear();
        PagesPanel.Spacing = PageGap;
        int perRow = _twoPage ? 2 : 1;
        for (int i = 0; i < _pages.Count; i += perRow)
        {
            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = PageGap,
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            for (int j = i; j < Math.Min(i + perRow, _pages.Count); j++) row.Children.Add(_pages[j]);
            PagesPanel.Children.Add(row);
        }
    }

    private void SetZoom(ZoomMode mode, double percent)
    {
        if (_document == null) return;
        _zoomMode = mode;
        _zoomPercent = Math.Clamp(percent, ZoomSteps[0], ZoomSteps[^1]);
        Relayout(_currentPage);
    }

    private void ZoomBy(int direction)
    {
        if (_document == null || _pages.Count == 0) return;
        double current = CurrentZoomPercent();
        double next = direction > 0
            ? ZoomSteps.FirstOrDefault(z => z > current + 0.5, ZoomSteps[^1])
            : ZoomSteps.LastOrDefault(z => z < current - 0.5, ZoomSteps[0]);
        SetZoom(ZoomMode.Percent, next);
    }

    private double CurrentZoomPercent()
    {
        var page = _pages[Math.Clamp(_currentPage, 0, _pages.Count - 1)];
        // Zoom is read back from the shown width, so it is right under Fit modes too; 816 DIP for
        // a 612-point page is 100%.
        return page.Width / PointsToDip(page.WidthPoints) * 100.0;
    }

    /// <summary>
    /// PDF points are 1/72 inch and Avalonia DIPs 1/96, so 72 points are 96 DIP.
    /// </summary>
    private static double PointsToDip(double points) => points * 96.0 / 72.0;

    private void Relayout(int keepPage)
    {
        if (_document == null || _pages.Count == 0) return;
        // Bumping the generation makes any render still in flight throw away its result.
        _renderGeneration++;        // shown pictures are the old scale: throw them away and redraw
        int perRow = _twoPage ? 2 : 1;
        // The 64 and 48 leave room for margins and scrollbars; a 200 floor keeps a tiny or
        // unmeasured viewport from giving zero or negative widths.
        double available = Math.Max(200, PagesScroller.Viewport.Width - 64 - (perRow - 1) * PageGap);
        double availableH = Math.Max(200, PagesScroller.Viewport.Height - 48);
        foreach (var page in _pages)
        {
            double width = _zoomMode switch
            {
                ZoomMode.FitWidth => available / perRow,
                ZoomMode.FitPage => Math.Min(available / perRow, availableH * (page.WidthPoints / page.HeightPoints)),
                _ => PointsToDip(page.WidthPoints) * (_zoomPercent / 100.0),
            };
            page.Release();
            // Every page gets at least 40 DIP wide so none collapses at extreme sizes.
            page.SetDisplayWidth(Math.Max(40, width));
        }
        UpdateZoomBox();
        ReapplyHighlights();     // search marks are sized off the pages we just resized
        // Page positions are only valid after layout, so scrolling waits until the Loaded
        // priority.
        Dispatcher.UIThread.Post(() =>
        {
            GoToPage(keepPage);
            ScheduleRender();
        }, DispatcherPriority.Loaded);
    }

    private void UpdateZoomBox()
    {
        // Setting SelectedIndex raises SelectionChanged; this flag keeps that handler from calling
        // SetZoom again.
        _settingZoomBox = true;
        try
        {
            ZoomBox.SelectedIndex = _zoomMode switch
            {
                ZoomMode.FitWidth => 0,
                ZoomMode.FitPage => 1,
                _ => System.Array.IndexOf(ZoomSteps, _zoomPercent) is var i && i >= 0 ? i + 2 : -1,
            };
        }
        finally { _settingZoomBox = false; }
    }

    // Where a page's top edge is now, relative to the top of the visible area.
    private double TopInViewport(Control control)
        => control.TranslatePoint(default, PagesScroller)?.Y ?? double.NaN;

    private void GoToPage(int index)
    {
        if (_pages.Count == 0) return;
        index = Math.Clamp(index, 0, _pages.Count - 1);
        double top = TopInViewport(_pages[index]);
        // NaN means the page is not laid out yet, so nothing scrolls.
        if (double.IsNaN(top)) return;
        // The 12 DIP keeps a small gap above the page; the offset never goes below zero.
        PagesScroller.Offset = new Vector(PagesScroller.Offset.X, Math.Max(0, PagesScroller.Offset.Y + top - 12));
        SetCurrentPage(index);
    }

    private void ScrollToSpot(int pageIndex, PageRect rect)
    {
        // The unsigned compare rejects negative indexes and ones past the end in a single test.
        if ((uint)pageIndex >= (uint)_pages.Count) return;
        var page = _pages[pageIndex];
        double pageTop = TopInViewport(page);
        if (double.IsNaN(pageTop)) return;
        double y = pageTop + rect.Top * page.ShownSize.Height;
        double x = (page.TranslatePoint(default, PagesScroller)?.X ?? 0) + rect.Left * page.ShownSize.Width;
        // The spot lands one third down the view; horizontal scrolling only happens when it sits
        // off the left or within 40 DIP of the right.
        double scrollY = PagesScroller.Offset.Y + y - PagesScroller.Viewport.Height / 3;
        double scrollX = PagesScroller.Offset.X;
        if (x < 0 || x > PagesScroller.Viewport.Width - 40)
            scrollX = Math.Max(0, PagesScroller.Offset.X + x - PagesScroller.Viewport.Width / 3);
        PagesScroller.Offset = new Vector(scrollX, Math.Max(0, scrollY));
        SetCurrentPage(pageIndex);
    }

    // The page that crosses a line a little below the top of the view is the current one.
    private void UpdateCurrentPage()
    {
        if (_pages.Count == 0) return;
        // A line 30% down the view picks the page most of the screen shows, not one just peeking
        // in.
        double line = PagesScroller.Viewport.Height * 0.3;
        for (int i = 0; i < _pages.Count; i++)
        {
            double top = TopInViewport(_pages[i]);
            if (!double.IsNaN(top) && top <= line && top + _pages[i].Height >= line)
            {
                SetCurrentPage(i);
                return;
            }
        }
    }

    private void SetCurrentPage(int index)
    {
        // Also runs when only the box text is stale, such as after a rebuild resets it to 1.
        if (index == _currentPage && PageNumberBox.Text == $"{index + 1}") return;
        int previous = _currentPage;
        _currentPage = index;
        // The box is left alone while focused so scrolling does not overwrite what is being typed.
        if (!PageNumberBox.IsFocused) PageNumberBox.Text = $"{index + 1}";
        HighlightThumbnail(previous, false);
        HighlightThumbnail(index, true);
        PrevPageButton.IsEnabled = index > 0;
        NextPageButton.IsEnabled = index < _pages.Count - 1;
    }

    // Draw the pages near the visible area, and throw away drawings far from it, so that
    // only a few pictures  are ever kept in memory at once.
    private void ScheduleRender()
    {
        if (!_renderLoopRunning && _document != null && !_organizing)
            Dispatcher.UIThread.Post(async () => await RenderNearbyPagesAsync(), DispatcherPriority.Background);
    }

    private async Task RenderNearbyPagesAsync()
    {
        // Only one loop runs at a time; ScheduleRender calls made while it runs are covered by its
        // re-measuring.
        if (_renderLoopRunning || _document is not { } document) return;
        _renderLoopRunning = true;
        try
        {
            // Re-measure until every page near the view is drawn and nothing below it has shifted,
            // so a long document drawn in several passes still lands in the right place at the end.
            while (true)
            {
                // A PDF opened while this loop runs found it running and left its pages to it, so
                // each pass draws the PDF that is open now.
                if (_document is not { } current) break;
                document = current;
                int generation = _renderGeneration;
                double height = Math.Max(PagesScroller.Viewport.Height, 1);
                // Pages not yet in the visual tree give NaN and are left out of both drawing and
                // releasing.
                var positions = _pages.Select(p => (Page: p, Top: TopInViewport(p)))
                    .Where(x => !double.IsNaN(x.Top)).ToList();
                // The band drawn is one screen above through two screens below the top of the
                // view; pages are only released beyond three above or four below, so a page near
                // the edge is not drawn and thrown away in turn.
                var wanted = positions
                    .Where(x => x.Top + x.Page.Height >= -height && x.Top <= 2 * height)
                    .Select(x => x.Page).ToList();
                // Throw away drawings that are far off screen, to keep memory use low.
                foreach (var x in positions.Where(x => x.Page.HasPixels &&
                    (x.Top + x.Page.Height < -KeepScreens * height || x.Top > 4 * height)))
                    x.Page.Release();

                var todo = wanted.Where(p => !p.HasPixels).ToList();
                if (todo.Count == 0) break;
                double scaling = RenderScaling;
                for (int i = 0; i < todo.Count; i++)
                {
                    var page = todo[i];
                    ShowProgress($"Drawing page {page.Index + 1:N0} of {document.PageCount:N0}", 100.0 * i / todo.Count);
                    int pixelWidth = (int)Math.Round(page.ShownSize.Width * scaling);
                    double pixelHeight = pixelWidth * (page.HeightPoints / page.WidthPoints);
                    // Capped at 25 million pixels: width becomes sqrt(25,000,000 × width/height),
                    // so width × height stays near the cap; a 2:1 tall page gets about 3,535
                    // pixels wide.
                    if (pixelWidth * pixelHeight > MaxPagePixels)  // very large pages are capped
                        pixelWidth = (int)Math.Sqrt(MaxPagePixels * (page.WidthPoints / page.HeightPoints));
                    var rendered = await InBackground(() => document.RenderPage(page.Index, pixelWidth));
                    // Zoom, a rebuild or a new document bumps the generation or swaps the
                    // document; a picture that finishes after that is the old scale and is
                    // dropped.
                    if (generation != _renderGeneration || !ReferenceEquals(_document, document)) break;
                    if (rendered == null) page.ShowProblem(); else page.ShowPixels(rendered);
                }
                // When the generation moved, the loop measures again from scratch rather than
                // leaving pages blank.
                if (generation != _renderGeneration || !ReferenceEquals(_document, document)) continue;
                // The inner loop broke early, so some wanted pages are still undrawn; another pass
                // finishes them.
                if (!wanted.All(p => p.HasPixels || todo.Contains(p))) continue;  // next pass finishes
                // Drawn pages can change height and push others into view, so the band is measured
                // again before stopping.
                if (!_pages.Where(p => { double t = TopInViewport(p); return !double.IsNaN(t) &&
                    t + p.Height >= -height && t <= 2 * height; }).All(p => p.HasPixels)) continue;
                break;
            }
        }
        finally { HideProgress(); _renderLoopRunning = false; }
    }

    // One small preview per page, in the Pages panel. The  picture is drawn later,
    // only for the previews that are scrolled into view.
    private void BuildThumbnails()
    {
        foreach (var page in _pages)
        {
            var image = new Image { Stretch = Stretch.Fill };
            image.Width = ThumbnailWidth;
            image.Height = ThumbnailWidth * (page.HeightPoints / page.WidthPoints);
            var frame = new Border
            {
                Child = image, Background = Brushes.White, BorderBrush = Brush("LineBrush"),
                BorderThickness = new Thickness(2), CornerRadius = new CornerRadius(4),
            };
            var label = new TextBlock { Text = $"{page.Index + 1}", HorizontalAlignment = HorizontalAlignment.Center,
                FontSize = 14, Foreground = Brush("Ink2Brush") };
            var stack = new StackPanel { Spacing = 4 };
            stack.Children.Add(frame);
            stack.Children.Add(label);
            var button = new Button { Content = stack, Background = Brushes.Transparent,
                Padding = new Thickness(4), HorizontalAlignment = HorizontalAlignment.Center };
            ToolTip.SetTip(button, $"Go to page {page.Index + 1}");
            int index = page.Index;
            button.Click += (_, _) => GoToPage(index);
            ThumbnailPanel.Children.Add(button);
            _thumbnails.Add((frame, image, page.Index));
        }
        HighlightThumbnail(0, true);
    }
}
