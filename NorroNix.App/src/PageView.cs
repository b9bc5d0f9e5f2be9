/*
 * Shows one document page as an Avalonia control: a rendered bitmap at the bottom, then a stack of
 * canvases for find highlights, selection, comparison marks, ink, redactions, field placement,
 * form fields, pictures and paragraph outlines. Callers push state in through the Set methods, and
 * most of them store their lists and call Redraw, which rebuilds every overlay from scratch. All
 * rectangles arrive as page fractions and are scaled by ShownSize, which depends on the Width and
 * Height that SetDisplayWidth sets. ShowPixels copies a rendered page into a bitmap, and Release
 * frees it and brings the placeholder back. Clicks on fields, paragraphs and pictures leave the
 * control as events.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Media.Imaging;
using NorroNix.Engine;

namespace NorroNix.App;

/// <summary>
/// One page of the document: the image plus the overlays that ride on top of it.
/// Find flags, the match under the cursor, and a drag selection.
/// </summary>
internal sealed class PageView : Border
{
    private readonly Image _image;
    private readonly TextBlock _placeholder;
    /// <summary>
    /// _fields, _paragraphs and _pictureLayer are plain canvases that take pointer input, while the
    /// other canvases are made pass-through in the constructor.
    /// </summary>
    private readonly Canvas _highlights, _selection, _fields, _placement, _paragraphs, _pictureLayer;
    private IReadOnlyList<PagePicture> _pictureList = [];
    private PagePicture? _selectedPicture;

    private readonly Canvas _ink, _compare, _redactions;
    private WriteableBitmap? _bitmap;
    private IReadOnlyList<PageParagraph> _paragraphList = [];
    private PageParagraph? _activeParagraph;
    /// <summary>
    /// Every rectangle here is in page fractions from 0 to 1, and Box turns them into control
    /// pixels when drawing.
    /// </summary>
    private IReadOnlyList<PageRect> _matchRects = [], _currentRects = [], _selectionRects = [];
    private IReadOnlyList<FormField> _fieldList = [];
    private FormField? _activeField;
    private PageRect? _placementRect;
    private IReadOnlyList<PageRect> _redactionMarks = [];
    /// <summary>
    /// Each comparison mark carries its own colour and whether its outline is dashed, and
    /// _compareCurrent picks out the ones to draw stronger.
    /// </summary>
    private IReadOnlyList<(PageRect Rect, Color Colour, bool Dashed)> _compareMarks = [];
    private IReadOnlyList<PageRect> _compareCurrent = [];

    public PageView(int index, double widthPoints, double heightPoints)
    {
        _image = new Image { Stretch = Stretch.Fill };

        // Overlays that should not swallow clicks are made invisible to hit testing, so presses on
        // _ink, _redactions and _placement fall through to Overlay beneath them.
        Canvas PassThrough() => new() { IsHitTestVisible = false };
        _highlights = PassThrough();
        _selection = PassThrough();
        _fields = new Canvas();
        _placement = PassThrough();
        _paragraphs = new Canvas();
        _pictureLayer = new Canvas();
        _ink = PassThrough();
        _compare = PassThrough();
        _redactions = PassThrough();

        Index = index;
        WidthPoints = widthPoints;
        HeightPoints = heightPoints;

        // The caption shows the page number counting from 1, and N0 adds group separators, so
        // index 1233 reads "Page 1,234" in an English culture.
        _placeholder = new TextBlock
        {
            Text = $"Page {index + 1:N0}",
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = new SolidColorBrush(Color.Parse("#3d5273")),
        };

        // A transparent brush, unlike a null background, makes this panel hit-testable across the
        // whole page, and the I-beam cursor shows that text can be selected here.
        Overlay = new Panel
        {
            Background = Brushes.Transparent,
            Cursor = new Cursor(StandardCursorType.Ibeam),
        };

        // Children of a Panel stack in the order they are added, with later ones on top. The
        // placeholder goes first, so the image covers it once pixels arrive.
        var stack = new Panel();
        stack.Children.Add(_placeholder);
        stack.Children.Add(_image);
        stack.Children.Add(_highlights);
        stack.Children.Add(_selection);
        stack.Children.Add(_compare);
        stack.Children.Add(Overlay);
        stack.Children.Add(_ink);
        stack.Children.Add(_redactions);
        stack.Children.Add(_placement);
        stack.Children.Add(_fields);
        stack.Children.Add(_pictureLayer);
        stack.Children.Add(_paragraphs); // topmost: paragraph outlines win edit-mode clicks

        Background = Brushes.White;
        BorderBrush = new SolidColorBrush(Color.Parse("#cfd9e5"));
        BorderThickness = new Thickness(1);
        BoxShadow = BoxShadows.Parse("0 2 8 0 #1A1D3554");
        Child = stack;

        AutomationProperties.SetName(this, $"Page {index + 1}");
    }

    public int Index { get; }
    protected override AutomationPeer OnCreateAutomationPeer() => new PagePeer(this);

    public double WidthPoints { get; }
    public double HeightPoints { get; }
    public Panel Overlay { get; }
    /// <summary>
    /// These events are raised by handlers that Redraw attaches to each freshly built field,
    /// paragraph and picture element.
    /// </summary>
    public event Action<FormField>? FieldClicked;
    public event Action<PageParagraph>? ParagraphClicked;
    public event Action<PagePicture>? PictureSelected;
    public event Action<PagePicture, PageRect>? PictureMoved;
    public event Action<PagePicture>? PictureDeleteRequested;

    public void SetPictures(IReadOnlyList<PagePicture> pictures, PagePicture? selected)
    {
        _pictureList = pictures;
        _selectedPicture = selected;
        // The open picture rides above the paragraphs so its frame is what
        // gets dragged rather than the text block around it.
        _pictureLayer.ZIndex = selected is null ? 0 : 1;
        Redraw();
    }

    public void SetParagraphs(IReadOnlyList<PageParagraph> paragraphs, PageParagraph? active)
    {
        _paragraphList = paragraphs;
        _activeParagraph = active;
        Redraw();
    }

    public bool HasPixels => _bitmap is not null;
    /// <summary>The size the page is actually drawn at, as laid out.</summary>
    public Size ShownSize => new(Math.Max(1, Width - 2), Math.Max(1, Height - 2));

    public void SetDisplayWidth(double width)
    {
        // Whole pixels, so the image exactly fills its frame and every overlay
        // scales from the same size. A fractional width left a one-pixel seam of
        // page colour down the right and bottom.
        Width = Math.Round(width);
        // Height follows the page's aspect ratio. For a 612 × 792 point page at width 800, the
        // height is round(800 × 1.294) = 1035, and Redraw then rescales every overlay to the new
        // size.
        Height = Math.Round(width * (HeightPoints / WidthPoints));
        Redraw();
    }

    public void ShowPixels(RenderedPage page)
    {
        // Any earlier bitmap is freed before a new one is made, so re-rendering a page does not
        // leave two native images alive.
        Release();
        // The bitmap is 96 DPI, BGRA and premultiplied, so page.Pixels must already be in that
        // byte layout.
        var bitmap = new WriteableBitmap(
            new PixelSize(page.Width, page.Height), new Vector(96, 96),
            PixelFormat.Bgra8888, AlphaFormat.Premul);
        using (var framebuffer = bitmap.Lock())
        {
            // Only Width × 4 bytes of visible pixels are copied per row, and each row is copied on
            // its own because the source Stride and the framebuffer's RowBytes can differ. A
            // 100-pixel row copies 400 bytes even if either stride is wider.
            int rowBytes = page.Width * 4;
            for (int y = 0; y < page.Height; y++)
            {
                System.Runtime.InteropServices.Marshal.Copy(
                    page.Pixels, y * page.Stride, framebuffer.Address + y * framebuffer.RowBytes, rowBytes);
            }
        }
        _bitmap = bitmap;
        _image.Source = bitmap;
        _placeholder.IsVisible = false;
    }

    public void ShowProblem()
    {
        Release();
        // Release has already made the placeholder visible, so the message appears in place of the
        // page. A later ShowPixels hides it again.
        _placeholder.Text = $"Page {Index + 1:N0} couldn't be displayed. It may be damaged.";
    }

    /// <summary>
    /// Gives the pixels back. The wrapper frees its native image when finalised;
    /// this makes it immediate, so scrolling through a long document stays cheap.
    /// </summary>
    public void Release()
    {
        // The image lets go of the bitmap before it is disposed, so it never draws a freed image.
        _image.Source = null;
        _bitmap?.Dispose();
        _bitmap = null;
        _placeholder.IsVisible = true;
    }

    public void SetMatches(IReadOnlyList<PageRect> all, IReadOnlyList<PageRect> current)
    {
        _matchRects = all;
        _currentRects = current;
        Redraw();
    }

    public void SetSelection(IReadOnlyList<PageRect> rects)
    {
        _selectionRects = rects;
        Redraw();
    }

    public void SetFields(IReadOnlyList<FormField> fields, FormField? active)
    {
        _fieldList = fields;
        _activeField = active;
        Redraw();
    }

    /// <summary>While placing, the fields get out of the way so the page takes the click.</summary>
    public void SetPlacing(bool placing)
    {
        // Only hit testing changes here, so no redraw is needed and the layers keep showing.
        _fields.IsHitTestVisible = !placing;
        _paragraphs.IsHitTestVisible = !placing;
        _pictureLayer.IsHitTestVisible = !placing;
    }

    public void SetPlacement(PageRect? rect)
    {
        _placementRect = rect;
        Redraw();
    }

    /// <summary>
    /// The stroke being drawn, before pressure becomes geometry.
    /// </summary>
    public void SetInkPreview(IReadOnlyList<(double x, double y)>? points, Color color, double thickness)
    {
        _ink.Children.Clear();
        // The layer is cleared first, so passing null or a single point removes the preview, since
        // at least two points are needed to draw a line.
        if (points is null || points.Count <= 1)
            return;
        var size = ShownSize;
        _ink.Children.Add(new Polyline
        {
            Points = points.Select(p => new Point(p.x * size.Width, p.y * size.Height)).ToList(),
            Stroke = new SolidColorBrush(color),
            StrokeThickness = thickness,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round,
        });
    }

    /// <summary>
    /// Redaction boxes. `dragging` is the one being drawn, until
    /// the mouse goes up and it becomes a real mark.
    /// </summary>
    public void SetRedactionMarks(IReadOnlyList<PageRect> marks, PageRect? dragging = null)
    {
        // The rectangle being dragged is appended to a new list and the caller's list is left
        // alone. Only the redaction layer is redrawn, which keeps a drag cheap.
        _redactionMarks = dragging is null ? marks : [.. marks, dragging.Value];
        DrawRedactionMarks();
    }

    private void DrawRedactionMarks()
    {
        _redactions.Children.Clear();
        foreach (var rect in _redactionMarks)
        {
            var box = Box(rect, RedactFill);
            box.Stroke = RedactStroke;
            box.StrokeThickness = 2;
            // Redaction boxes get square corners, overriding the rounding that Box gives every
            // rectangle.
            box.RadiusX = box.RadiusY = 0;
            _redactions.Children.Add(box);
        }
    }

    /// <summary>
    /// The marks showing changed spans between two copies: a wash and an
    /// outline in each change's own colour, the current ones drawn stronger.
    /// </summary>
    public void SetCompareMarks(IReadOnlyList<(PageRect Rect, Color Colour, bool Dashed)> marks,
        IReadOnlyList<PageRect> current)
    {
        _compareMarks = marks;
        _compareCurrent = current;
        Redraw();
    }

    private void DrawCompareMarks()
    {
        _compare.Children.Clear();
        foreach (var (rect, colour, dashed) in _compareMarks)
        {
            // A mark counts as current when its rectangle equals one in _compareCurrent. Current
            // marks get a fill alpha of 85 instead of 48 and a thicker stroke.
            bool current = _compareCurrent.Contains(rect);
            var box = Box(rect, new SolidColorBrush(
                Color.FromArgb((byte)(current ? 85 : 48), colour.R, colour.G, colour.B)));
            box.Stroke = new SolidColorBrush(colour);
            box.StrokeThickness = current ? 3 : 1.5;
            if (dashed) box.StrokeDashArray = [4, 3];
            _compare.Children.Add(box);
        }
    }

    /// <summary>
    /// Page fractions — 0 to 1 of the page — for a point on this control.
    /// </summary>
    public (double X, double Y) ToPageFraction(Point point)
    {
        var size = ShownSize;
        // Points outside the page are clamped to its edges, so a drag ending at X = −20 gives a
        // fraction of 0.
        return (Math.Clamp(point.X / size.Width, 0, 1), Math.Clamp(point.Y / size.Height, 0, 1));
    }

    private void Redraw()
    {
        // Draw clears the highlight layer first. The current matches are then added on top of all
        // the matches in a stronger brush, so they stand out even where they overlap.
        Draw(_highlights, _matchRects, MatchBrush);
        foreach (var rect in _currentRects)
            _highlights.Children.Add(Box(rect, CurrentMatchBrush));
        Draw(_selection, _selectionRects, SelectionBrush);
        DrawCompareMarks();
        DrawRedactionMarks();

        _placement.Children.Clear();
        if (_placementRect is { } placing)
        {
            var box = Box(placing, PlacementFill);
            box.Stroke = ActiveFieldStroke;
            box.StrokeThickness = 2;
            box.StrokeDashArray = [4, 3];
            _placement.Children.Add(box);
        }

        _paragraphs.Children.Clear();
        var view = ShownSize;
        foreach (var paragraph in _paragraphList)
        {
            // A hair beyond the stated rectangle: glyph boxes rarely reach their
            // own base line, which left descenders sitting under the outline.
            var rect = paragraph.Bounds;
            // PageRect is built from left, top, right and bottom. Each edge is pushed out and
            // clamped to the page, so a left edge of 0.1 becomes 0.096.
            var outline = new PageRect(Math.Max(0, rect.Left - 0.004), Math.Max(0, rect.Top - 0.003),
                Math.Min(1, rect.Right + 0.004), Math.Min(1, rect.Bottom + 0.003));
            var element = new ParagraphOutline(
                paragraph, paragraph.SameAs(_activeParagraph),
                ParagraphFill, FieldFill,
                paragraph.CanEdit ? ParagraphStroke : LockedStroke, ActiveFieldStroke)
            {
                Width = Math.Max(4, outline.Width * view.Width),
                Height = Math.Max(4, outline.Height * view.Height),
            };
            Canvas.SetLeft(element, outline.Left * view.Width);
            Canvas.SetTop(element, outline.Top * view.Height);
            // The foreach variable is fresh on each pass, so each handler reports its own
            // paragraph.
            element.Activated += () => ParagraphClicked?.Invoke(paragraph);
            _paragraphs.Children.Add(element);
        }

        // The chosen picture's new outline keeps the keyboard focus the old ones had, so Delete
        // acts on it right after the click that chose it.
        bool focused = _pictureLayer.IsKeyboardFocusWithin;
        _pictureLayer.Children.Clear();
        foreach (var picture in _pictureList)
        {
            var outline = new PictureOutline(
                picture, _selectedPicture?.ObjectIndex == picture.ObjectIndex, view);
            outline.Selected += () => PictureSelected?.Invoke(picture);
            outline.Moved += box => PictureMoved?.Invoke(picture, box);
            outline.DeleteRequested += () => PictureDeleteRequested?.Invoke(picture);
            _pictureLayer.Children.Add(outline);
            if (focused && _selectedPicture?.ObjectIndex == picture.ObjectIndex) outline.FocusPicture();
        }

        _fields.Children.Clear();
        foreach (var field in _fieldList)
        {
            // Fields with no area are not drawn and so cannot be clicked.
            if (field.Rect.IsEmpty)
                continue;
            // Fields are matched by AnnotIndex, so an active field from an earlier list still
            // highlights its match.
            bool active = _activeField?.AnnotIndex == field.AnnotIndex;
            var box = Box(field.Rect, FieldFill);
            box.Stroke = active ? ActiveFieldStroke : FieldStroke;
            box.StrokeThickness = active ? 3 : 1.5;
            box.Cursor = new Cursor(StandardCursorType.Hand);
            // Marking the press handled stops it bubbling further up once the field has reported
            // the click.
            box.PointerPressed += (_, e) => { e.Handled = true; FieldClicked?.Invoke(field); };
            ToolTip.SetTip(box, field.Label);
            _fields.Children.Add(box);
        }
    }

    private void Draw(Canvas canvas, IReadOnlyList<PageRect> rects, IBrush brush)
    {
        canvas.Children.Clear();
        foreach (var rect in rects)
            canvas.Children.Add(Box(rect, brush));
    }

    /// <summary>
    /// Turns a page-fraction rectangle into control pixels. For a shown width of 610, a rectangle
    /// at left 0.25 with width 0.5 lands at x 152.5 and is 305 wide. The floor of 1 keeps
    /// zero-width rectangles visible.
    /// </summary>
    private Rectangle Box(PageRect rect, IBrush brush)
    {
        var size = ShownSize;
        var box = new Rectangle
        {
            Fill = brush,
            Width = Math.Max(1, rect.Width * size.Width),
            Height = Math.Max(1, rect.Height * size.Height),
            RadiusX = 2,
            RadiusY = 2,
        };
        Canvas.SetLeft(box, rect.Left * size.Width);
        Canvas.SetTop(box, rect.Top * size.Height);
        return box;
    }

    private static readonly IBrush MatchBrush
        = new SolidColorBrush(Color.FromArgb(0x66, 0xff, 0xd2, 0x3f));
    private static readonly IBrush CurrentMatchBrush
        = new SolidColorBrush(Color.FromArgb(0x88, 0xf5, 0x8a, 0x07));
    private static readonly IBrush SelectionBrush
        = new SolidColorBrush(Color.FromArgb(0x55, 0x3a, 0x94, 0xd6));
    private static readonly IBrush FieldFill
        = new SolidColorBrush(Color.FromArgb(0x1f, 0x3a, 0x94, 0xd6));
    private static readonly IBrush FieldStroke
        = new SolidColorBrush(Color.FromArgb(0xcc, 0x3a, 0x94, 0xd6));
    private static readonly IBrush ActiveFieldStroke = new SolidColorBrush(Color.Parse("#004d88"));
    private static readonly IBrush PlacementFill
        = new SolidColorBrush(Color.FromArgb(0x26, 0x00, 0x6f, 0xb9));
    private static readonly IBrush ParagraphFill
        = new SolidColorBrush(Color.FromArgb(0x10, 0x3a, 0x94, 0xd6));
    private static readonly IBrush ParagraphStroke
        = new SolidColorBrush(Color.FromArgb(0x99, 0x3a, 0x94, 0xd6));
    private static readonly IBrush LockedStroke
        = new SolidColorBrush(Color.FromArgb(0x88, 0x7a, 0x8a, 0xa0));
    private static readonly IBrush RedactFill = new SolidColorBrush(Color.FromArgb(0x55, 0, 0, 0));
    private static readonly IBrush RedactStroke = new SolidColorBrush(Color.Parse("#a8232b"));

    /// <summary>
    /// The peer reports the page to accessibility tools as a document element named "Page n", with
    /// an automation id that has no space.
    /// </summary>
    private sealed class PagePeer(PageView owner) : ControlAutomationPeer(owner)
    {
        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Document;
        protected override string? GetNameCore() => $"Page {owner.Index + 1}";
        protected override string GetAutomationIdCore() => $"Page{owner.Index + 1}";
        protected override bool IsContentElementCore() => true;
        protected override bool IsControlElementCore() => true;
    }
}
