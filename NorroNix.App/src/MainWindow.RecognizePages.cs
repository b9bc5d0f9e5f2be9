using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using NorroNix.Engine;
using NorroNix.Engine.Export;

namespace NorroNix.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Reads each page in <paramref name="scanned"/>, recognises the text on it and marks up what it finds,
    /// until every page is done or <paramref name="cancel"/> is used. If the PDF is closed meanwhile, it
    /// stops and says so.
    /// </summary>
    private async Task<(List<int> Pages, int Total, string? Failure)> RecognizePagesAsync(
        PdfDocument document, IReadOnlyList<int> scanned, CancellationTokenSource cancel)
    {
        var started = DateTime.UtcNow;
        var changedPages = new List<int>();
        var total = 0;
        string? failure = null;

        // Cancellation is checked only between pages, so a page already being read or marked up
        // finishes first.
        for (var i = 0; i < scanned.Count && !cancel.IsCancellationRequested; i++)
        {
            var page = scanned[i];
            // Progress is the share of pages already done, so it reads 0 on the first page and
            // never reaches 100 inside the loop.
            ShowProgress($"Reading page {page + 1} ({i + 1:N0} of {scanned.Count:N0}) · {(int)(DateTime.UtcNow - started).TotalSeconds} s",
                100.0 * i / scanned.Count, cancel.Cancel);

            // Pages are drawn at 300 dpi for recognition but capped at TextRecognition.MaxSide, so
            // a very large page is read at a lower resolution instead of going past that limit.
            var width = Math.Min(PdfExport.WidthForDpi(document, page, 300), TextRecognition.MaxSide);
            var rendered = await InBackground(() => document.RenderPage(page, width), null);
            // The renderer runs off the UI thread, so the open document can change during the
            // await; checking identity afterwards keeps marks from landing on a PDF that is no
            // longer shown. Only the first reason is kept.
            if (!ReferenceEquals(_document, document)) { failure ??= "The PDF was closed while it was being read."; break; }
            // A page that fails to render is skipped rather than ending the run, so one bad page
            // doesn't lose the rest.
            if (rendered is null) continue;

            IReadOnlyList<OcrWord>? found = await TextRecognition.RecognizeAsync(rendered);
            // Reading the words is awaited too, so the same check is made again before marking up.
            if (!ReferenceEquals(_document, document)) { failure ??= "The PDF was closed while it was being read."; break; }
            if (found is null) continue;

            // A page counts only when MarkUp reports success; words found on a page whose markup
            // fails are left out of both the page list and the total.
            if (found.Count > 0 && await InBackground(() => MarkUp(page, found.ToList()), false))
            {
                changedPages.Add(page);
                total += found.Count;
            }
        }

        return (changedPages, total, failure);

        // The words go onto the page as text that can't be seen, each over the place it was read
        // from, so the page looks the same but can be searched, selected and copied.
        bool MarkUp(int pageIndex, List<OcrWord> words) => document.AddRecognizedText(pageIndex, words);
    }

    private enum CommentTool { Highlight, Underline, StrikeOut, Note, Draw }

}

/// <summary>
/// One page thumbnail in Organize pages: the page drawn to fit its box, with its number below it.
/// </summary>
internal sealed class OrganizeTile : Border
{
    public const double BoxWidth = 170, BoxHeight = 220;

    private readonly Image _image;
    private readonly Border _page;
    private readonly TextBlock _label;
    private readonly IBrush _selectedBorder, _selectedBackground;
    private bool _selected;

    public OrganizeTile(int index, double widthPoints, double heightPoints,
        IBrush selectedBorder, IBrush selectedBackground, IBrush pageBorder, IBrush labelBrush)
    {
        Index = index;
        _selectedBorder = selectedBorder;
        _selectedBackground = selectedBackground;

        // A page with no usable size falls back to a fixed portrait ratio so the tile still gets a
        // frame.
        var aspect = widthPoints > 0 && heightPoints > 0 ? widthPoints / heightPoints : 0.7727272727272727;
        // Fit the page inside the box: a page narrower than the box ratio fills the height, a
        // wider one fills the width. For example, a 170×220 box with a landscape aspect of 1.5
        // gives 170×113.3.
        if (aspect <= BoxWidth / BoxHeight)
        {
            ImageHeight = BoxHeight;
            ImageWidth = BoxHeight * aspect;
        }
        else
        {
            ImageWidth = BoxWidth;
            ImageHeight = BoxWidth / aspect;
        }

        _image = new Image { Stretch = Stretch.Fill, Width = ImageWidth, Height = ImageHeight };
        _page = new Border
        {
            Child = _image,
            Background = Brushes.White,
            BorderBrush = pageBorder,
            BorderThickness = new Thickness(1),
            BoxShadow = new BoxShadows(new BoxShadow
            { OffsetY = 1, Blur = 4, Color = Color.FromArgb(40, 29, 53, 84) }),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        _label = new TextBlock { Text = $"Page {index + 1}", FontSize = 15, HorizontalAlignment = HorizontalAlignment.Center, Foreground = labelBrush };

        Panel thumb = new() { Width = BoxWidth, Height = BoxHeight };
        thumb.Children.Add(_page);
        Child = new StackPanel { Spacing = 8, Children = { thumb, _label } };
        Padding = new Thickness(10);
        Margin = new Thickness(6);
        CornerRadius = new CornerRadius(10);
        BorderThickness = new Thickness(3);
        Background = Brushes.Transparent;
        BorderBrush = Brushes.Transparent;
        Avalonia.Automation.AutomationProperties.SetAutomationId(this, $"OrganizePage{index + 1}");
        UpdateName();
    }

    public int Index { get; }

    public double ImageWidth { get; }

    public double ImageHeight { get; }

    public bool HasPixels { get; private set; }

    public bool IsSelected
    {
        get => _selected;
        set
        {
            // Skipping an unchanged value avoids resetting brushes and the accessible name for
            // nothing.
            if (_selected == value) return;
            _selected = value;
            BorderBrush = value ? _selectedBorder : Brushes.Transparent;
            Background = value ? _selectedBackground : Brushes.Transparent;
            UpdateName();
        }
    }

    public void ShowPixels(Bitmap bitmap)
    {
        (_image.Source as IDisposable)?.Dispose();
        _image.Source = bitmap;
        HasPixels = true;
    }

    /// <summary>
    /// Says, in the place where the page would have been, that it couldn't be drawn.
    /// </summary>
    public void ShowProblem()
    {
        // The problem text replaces the image as the frame's child; the image isn't put back later
        // by ShowPixels.
        Release();
        _page.Child = new TextBlock
        {
            Text = "This page couldn't be drawn", TextWrapping = TextWrapping.Wrap, FontSize = 13,
            Margin = new Thickness(8), Width = ImageWidth - 16,
        };
        // HasPixels is set even though no picture is shown, so the page counts as handled and
        // isn't drawn again.
        HasPixels = true;
    }

    /// <summary>Lets the picture go, which frees its memory; what's here is the bare frame.</summary>
    public void Release()
    {
        (_image.Source as IDisposable)?.Dispose();
        _image.Source = null;
        HasPixels = false;
    }

    private void UpdateName() => Avalonia.Automation.AutomationProperties.SetName(this, _selected
        ? $"Page {Index + 1}, selected"
        : $"Page {Index + 1}");

    protected override Avalonia.Automation.Peers.AutomationPeer OnCreateAutomationPeer() => new TilePeer(this);

    /// <summary>Presents one tile as a list item.</summary>
    private sealed class TilePeer : Avalonia.Automation.Peers.ControlAutomationPeer
    {
        public TilePeer(OrganizeTile owner) : base(owner) { }

        protected override Avalonia.Automation.Peers.AutomationControlType GetAutomationControlTypeCore()
            => Avalonia.Automation.Peers.AutomationControlType.ListItem;
        protected override bool IsContentElementCore() => true;

        protected override bool IsControlElementCore() => true;
    }
}

/// <summary>A run of pages, 0-based, from <see cref="First"/> to <see cref="Last"/>.</summary>
internal readonly record struct PageRange(int First, int Last)
{
    public int Count => Last - First + 1;

    public override string ToString() => First == Last ? $"page {First + 1}" : $"pages {First + 1}-{Last + 1}";
}

/// <summary>Splits pages into runs, describes them, and finds where their files go.</summary>
internal static class PageRanges
{
    public const int MaxFiles = 5000;

    /// <summary>Runs of <paramref name="size"/> pages from the front; the last may be shorter.</summary>
    public static IReadOnlyList<PageRange> EveryN(int pageCount, int size)
    {
        if (pageCount <= 0 || size <= 0) return [];
        var ranges = new List<PageRange>();
        // Each run ends at the smaller of its own end and the last page. For example, 10 pages in
        // runs of 4 give 1-4, 5-8 and 9-10.
        for (var first = 0; first < pageCount; first += size)
            ranges.Add(new PageRange(first, Math.Min(pageCount, first + size) - 1));
        return ranges;
    }

    /// <summary>
    /// One run starting at page 1 and one at each chosen start, each ending before the next.
    /// Starts outside the pages don't apply.
    /// </summary>
    public static IReadOnlyList<PageRange> StartingAt(int pageCount, IEnumerable<int> starts)
    {
        if (pageCount <= 0) return [];
        // Page 0 is always added so the first run starts at the front; starts at 0, past the end
        // or repeated collapse into that list. For example, 10 pages with starts 4 and 7 give
        // pages 1-4, 5-7 and 8-10.
        var at = starts.Where(s => s > 0 && s < pageCount).Append(0).Distinct().Order().ToList();
        var ranges = new List<PageRange>(at.Count);
        for (var i = 0; i < at.Count; i++)
            ranges.Add(new PageRange(at[i], (i + 1 < at.Count ? at[i + 1] : pageCount) - 1));
        return ranges;
    }

    /// <summary>"pages 1-3" or "page 5" for an unbroken run; otherwise how many pages there are.</summary>
    public static string Describe(IReadOnlyCollection<int> pages)
    {
        var sorted = pages.Distinct().Order().ToList();
        if (sorted.Count == 0) return "no pages";
        // If the span from lowest to highest is longer than the number of distinct pages, there is
        // a gap, so only the count is given.
        if (sorted[^1] - sorted[0] + 1 != sorted.Count) return $"{sorted.Count:N0} pages";
        return new PageRange(sorted[0], sorted[^1]).ToString();
    }

    /// <summary>
    /// The first path in <paramref name="folder"/> that <paramref name="exists"/> says is free, ".pdf" or
    /// not. Only the file name is cleaned of things Windows objects to — the folder is where someone
    /// chose to save it.
    /// </summary>
    public static string FreePath(string folder, string baseName, string what, Func<string, bool>? exists = null) =>
        FreePath(folder, baseName, what, ".pdf", exists);

    public static string FreePath(string folder, string baseName, string what, string extension,
        Func<string, bool>? exists = null)
    {
        exists ??= File.Exists;
        // Only characters the platform rejects in file names are replaced; the folder is left as
        // given.
        var name = new string(baseName.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray()).Trim();
        if (name.Length == 0) name = "Document";
        var stem = name + " (" + what + ")";
        var path = Path.Combine(folder, stem + extension);
        // Numbering starts at 2 so the first copy reads "name (what) 2". After 9999 the last name
        // tried is returned, even if it is taken.
        for (var n = 2; exists(path) && n < 10000; n++)
            path = Path.Combine(folder, $"{stem} {n}{extension}");
        return path;
    }

    /// <summary>Parses "1-3, 5" into the 0-based pages it names, or says why not.</summary>
    public static IReadOnlyList<int>? Parse(string? text, int pageCount, out string? problem)
    {
        problem = null;
        if (string.IsNullOrWhiteSpace(text)) { problem = "Type the pages, for example 1-3, 5."; return null; }

        // The sorted set merges overlaps and repeats, so "1-3, 2" gives pages 0, 1 and 2 in order.
        var pages = new SortedSet<int>();
        // Commas and semicolons both separate parts, and empty parts are ignored, so "1,,3" is
        // accepted.
        foreach (var part in text.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var piece = part.Replace('–', '-').Replace('—', '-'); // a dash pasted from elsewhere
            // Only the first hyphen splits a range, so a leading minus in "-3" reads as an open
            // start rather than a negative number.
            var dash = piece.IndexOf('-', StringComparison.Ordinal);
            int first, last;
            if (dash < 0)
            {
                if (!int.TryParse(piece, out first)) { problem = $"\"{part}\" isn't a page number."; return null; }
                last = first;
            }
            else
            {
                var a = piece[..dash].Trim();
                var b = piece[(dash + 1)..].Trim();
                // An open side means the document's edge: "-3" is pages 1-3 and "5-" runs from
                // page 5 to the last page.
                if (!int.TryParse(a.Length == 0 ? "1" : a, out first)
                    || !int.TryParse(b.Length == 0 ? pageCount.ToString(CultureInfo.InvariantCulture) : b, out last))
                { problem = $"\"{part}\" isn't a range of pages."; return null; }
            }
            if (first < 1 || last > pageCount || first > last)
            {
                problem = pageCount == 1 ? "This PDF has only page 1." : $"Pages go from 1 to {pageCount:N0}; \"{part}\" is outside that.";
                return null;
            }
            for (var p = first; p <= last; p++) pages.Add(p - 1);
        }
        // This is reached when every part was empty, such as text that holds only commas.
        if (pages.Count == 0) { problem = "Type the pages, for example 1-3, 5."; return null; }
        return pages.ToList();
    }
}
