/*
 * Runs the reader's sidebar: it lazily renders page thumbnails, highlights the current one and
 * lists the document's bookmarks. ScheduleThumbnails posts one background-priority pass, and the
 * _thumbnailLoopRunning flag keeps a second pass from starting while one runs. Each pass renders
 * only empty thumbnails near the scroll viewport and copies each result into a bitmap. If the
 * document changes mid-pass, the pass stops and schedules a new one. BuildBookmarks fills the
 * bookmark panel depth-first up to a cap and can choose which tab opens first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using NorroNix.Engine;

namespace NorroNix.App;

public partial class MainWindow
{
    // ---- Read View ----

    private void HighlightThumbnail(int index, bool current)
    {
        // An index outside the list is ignored, so callers need not check it first.
        if (index is >= 0 && index < _thumbnails.Count)
        {
            _thumbnails[index].Border.BorderBrush = Brush(current ? "BrandBrush" : "LineBrush");
            // Scrolling is skipped while the bookmarks tab hides the thumbnail list.
            if (current && ThumbnailScroller.IsVisible)
                _thumbnails[index].Border.BringIntoView();
        }
    }

    /// <summary>Starts rendering the thumbnails soon, and only while the
    /// thumbnail list is visible and pages are not being organized.</summary>
    private void ScheduleThumbnails()
    {
        if (_thumbnailLoopRunning || _document is null || !ThumbnailScroller.IsVisible ||
            _organizing)
            return;
        // Background priority lets pending layout and input run first, so the pass measures
        // current positions.
        Dispatcher.UIThread.Post(async () => await RenderVisibleThumbnailsAsync(),
            DispatcherPriority.Background);
    }

    private async Task RenderVisibleThumbnailsAsync()
    {
        // Several posts can queue before any runs; only the first one does the work.
        if (_thumbnailLoopRunning || _document is not { } document)
            return;
        _thumbnailLoopRunning = true;
        try
        {
            var viewHeight = ThumbnailScroller.Viewport.Height;
            // The width is in device pixels so thumbnails stay sharp on scaled displays; for
            // example 150 at 1.5 scaling gives 225.
            var pixelWidth = (int)Math.Round(ThumbnailWidth * RenderScaling);
            // A snapshot is enumerated because the list may change during the awaits below.
            foreach (var (border, image, index) in _thumbnails.ToList())
            {
                // Filled thumbnails are kept, so a later pass only renders the gaps.
                if (image.Source is not null)
                    continue;
                var position = border.TranslatePoint(new Point(), ThumbnailScroller);
                // A border outside the scroller's visual tree has no position and is skipped.
                if (position is null)
                    continue;
                var top = position.Value.Y;
                // Only boxes near the view are rendered; the others are
                // skipped until the list is scrolled.
                if (top > 2 * viewHeight)
                    continue;
                // The window runs from one viewport above to two below; with a 600-pixel viewport,
                // a box is rendered when its top is at most 1200 and its bottom is at least -600.
                if (top + border.Bounds.Height < -viewHeight)
                    continue;
                // A null result leaves the image empty, so a later pass tries that page again.
                var page = await InBackground<RenderedPage>(
                    () => document.RenderPage(index, pixelWidth), null);
                // The document can be closed or replaced while a page renders; a stale result must
                // not land in the new document's thumbnails, so the loop stops. The new document's
                // own pass found this one running, so it is scheduled again here.
                if (!ReferenceEquals(_document, document))
                {
                    // The flag is cleared first, because ScheduleThumbnails does nothing while it
                    // is set.
                    _thumbnailLoopRunning = false;
                    ScheduleThumbnails();
                    return;
                }
                if (page is not null)
                    image.Source = ToBitmap(page);
            }
        }
        finally
        {
            // Without this reset after an exception, no thumbnails would ever render again.
            _thumbnailLoopRunning = false;
        }
    }

    private static WriteableBitmap ToBitmap(RenderedPage page)
    {
        // Premultiplied BGRA at 96 DPI makes one bitmap pixel match one page pixel.
        var bitmap = new WriteableBitmap(new PixelSize(page.Width, page.Height),
            new Vector(96, 96), Avalonia.Platform.PixelFormat.Bgra8888, AlphaFormat.Premul);
        using var fb = bitmap.Lock();
        // Rows are copied one at a time because the page stride and the bitmap's RowBytes can
        // differ; each copy moves only Width * 4 bytes.
        for (var y = 0; y < page.Height; y++)
            Marshal.Copy(page.Pixels, y * page.Stride, fb.Address + y * fb.RowBytes,
                page.Width * 4);
        return bitmap;
    }

    // ---- Sidebar ----

    private void ShowSidebarTab(bool thumbnails)
    {
        // The two toggles and the two scrollers are always set opposite to each other.
        ThumbnailsTab.IsChecked = thumbnails;
        BookmarksTab.IsChecked = !thumbnails;
        ThumbnailScroller.IsVisible = thumbnails;
        BookmarkScroller.IsVisible = !thumbnails;
        // Thumbnails are scheduled on show because hidden lists never schedule.
        if (thumbnails)
            ScheduleThumbnails();
    }

    /// <summary>
    /// Rows are appended to BookmarkPanel and are not cleared here. Each bookmark is followed by
    /// its children, indented 14 more per level.
    /// </summary>
    private void BuildBookmarks(PdfDocument document, bool chooseTab)
    {
        var bookmarks = document.GetBookmarks();
        var shown = 0;
        void Add(IEnumerable<Bookmark> nodes, int depth)
        {
            foreach (var bookmark in nodes)
            {
                // The cap counts rows at every depth; with a cap of 3 and one bookmark with five
                // children, the parent and two children are shown.
                if (shown >= MaxBookmarksShown)
                    return;
                shown++;
                var target = bookmark.Page;
                var row = new Button
                {
                    Content = new TextBlock
                    {
                        Text = bookmark.Title,
                        FontSize = 13,
                        TextWrapping = TextWrapping.Wrap,
                    },
                    Padding = new Thickness(8 + depth * 14, 6, 8, 6),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    Background = Brushes.Transparent,
                };
                row.Click += (_, _) =>
                {
                    // The page is checked when clicked, so a bad target does nothing.
                    if (target is >= 0 && target < document.PageCount)
                        GoToPage(target);
                };
                BookmarkPanel.Children.Add(row);
                Add(bookmark.Children, depth + 1);
            }
        }
        Add(bookmarks, 0);
        // This checks only the top-level count.
        NoBookmarksText.IsVisible = bookmarks.Count == 0;
        if (shown >= MaxBookmarksShown)
            BookmarkPanel.Children.Add(new TextBlock
            {
                Text = $"Showing the first {MaxBookmarksShown:N0} bookmarks.",
                FontSize = 13,
                Foreground = Brush("Ink2Brush"),
                Margin = new Thickness(8),
                TextWrapping = TextWrapping.Wrap,
            });

        // With chooseTab, a document without bookmarks opens on thumbnails and any other document
        // opens on bookmarks.
        if (chooseTab)
            ShowSidebarTab(bookmarks.Count == 0);
        else if (ThumbnailScroller.IsVisible)
            ScheduleThumbnails();
    }

    // ---- Comments on the words ----

    private static readonly (string Name, InkColor Color)[] CommentPalette =
    {
        ("Yellow", new InkColor(255, 214, 0)),
        ("Green", new InkColor(77, 201, 107)),
        ("Blue", new InkColor(58, 148, 214)),
        ("Pink", new InkColor(255, 105, 180)),
        ("Red", new InkColor(224, 52, 61)),
    };

    private static readonly TimeSpan PreviewDelay = TimeSpan.FromMilliseconds(450);

    /// <summary>
    /// Zoom percentages in ascending order, from 25 to 400.
    /// </summary>
    private static readonly double[] ZoomSteps = { 25, 50, 75, 100, 125, 150, 200, 300, 400 };
}
