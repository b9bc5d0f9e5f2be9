/*
 * Overlays one placed picture on a page-sized canvas as a frame with a transparent, focusable
 * body, plus four corner handles when the picture is selected. An unselected outline only asks to
 * be selected, by click, Enter or Space. A selected one lets the pointer start a move or a corner
 * resize and lets the keyboard nudge, scale or delete the picture. Results leave through the
 * Selected, Moved and DeleteRequested events, and a pointer drag reports its box only on release.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using NorroNix.Engine;

namespace NorroNix.App;

/// <summary>A placed picture's selectable, draggable, resizable frame.</summary>
internal sealed partial class PictureOutline : Canvas
{
    static readonly IBrush Stroke = new SolidColorBrush(Color.FromArgb(204, 221, 116, 0), 1);
    static readonly IBrush SelectedStroke = new SolidColorBrush(Color.Parse("#004D88"), 1);
    static readonly IBrush Fill = new SolidColorBrush(Color.FromArgb(20, 221, 116, 0), 1);
    static readonly IBrush SelectedFill = new SolidColorBrush(Color.FromArgb(31, 0, 111, 185), 1);

    readonly PagePicture _picture;
    readonly bool _selected;
    readonly Size _page;
    readonly Rectangle _frame;
    readonly Border _body;
    PageRect _box;
    (Point Origin, PageRect Box, int Corner)? _drag;
    bool _dragged;
    const double Handle = 14;

    public PictureOutline(PagePicture picture, bool selected, Size page)
    {
        _picture = picture;
        _selected = selected;
        _page = page;
        _box = picture.Bounds;
        Width = page.Width;
        Height = page.Height;
        // The frame ignores the pointer, so presses reach the body and handles instead.
        _frame = new Rectangle
        {
            Stroke = selected ? SelectedStroke : Stroke,
            StrokeThickness = selected ? 2.5 : 1.5,
            StrokeDashArray = selected ? null : [4.0, 3.0],
            Fill = selected ? SelectedFill : Fill,
            IsHitTestVisible = false,
        };
        _body = new()
        {
            Background = Brushes.Transparent,
            Cursor = new(selected ? StandardCursorType.SizeAll : StandardCursorType.Hand),
            Focusable = true,
        };
        ToolTip.SetTip(_body, selected
            ? "Drag to move; drag a corner to resize; Delete removes it"
            : "Click to select this picture");
        AutomationProperties.SetName(_body,
            $"""
            Picture, {picture.PixelWidth:N0} by {picture.PixelHeight:N0} pixels{(selected ? ", selected" : "")}
            """);
        Children.Add(_frame);
        Children.Add(_body);
        _body.PointerPressed += (_, e) => Press(e, -1);
        _body.PointerMoved += (_, e) => Drag(e);
        _body.PointerReleased += (_, e) => Release(e);
        _body.KeyDown += (_, e) => Key(e);
        // Focus thickens the frame to 3, and losing focus restores the thickness chosen by the
        // selection state.
        _body.GotFocus += (_, _) => _frame.StrokeThickness = 3;
        _body.LostFocus += (_, _) => _frame.StrokeThickness = selected ? 2.5 : 1.5;
        if (selected)
            for (var i = 0; i < 4; i++)
            {
                // Handles 0 and 3 share one diagonal resize cursor and 1 and 2 the other. Tag
                // holds the index.
                var h = new Rectangle
                {
                    Width = Handle,
                    Height = Handle,
                    Fill = Brushes.White,
                    Stroke = SelectedStroke,
                    StrokeThickness = 2,
                    Cursor = new(i is 0 or 3 ? StandardCursorType.TopLeftCorner : StandardCursorType.TopRightCorner),
                    Tag = i,
                };
                // A for loop shares one i across iterations, so each handler captures its own
                // copy. Without it every handle would report corner 4.
                var which = i;
                h.PointerPressed += (_, e) => Press(e, which);
                h.PointerMoved += (_, e) => Drag(e);
                h.PointerReleased += (_, e) => Release(e);
                Children.Add(h);
            }
        Layout();
    }

    /// <summary>This page's picture frame was clicked.</summary>
    public event Action? Selected;
    /// <summary>This page's picture moved to its final position.</summary>
    public event Action<PageRect>? Moved;
    /// <summary>Delete or Backspace was pressed on the selected picture.</summary>
    public event Action? DeleteRequested;

    void Press(PointerPressedEventArgs e, int corner)
    {
        // Only the left button acts. Focus moves to the body so that later keyboard commands apply
        // to the picture the pointer chose.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        e.Handled = true;
        _body.Focus();
        // The first press on an unselected outline only asks to select it and starts no drag.
        if (!_selected)
        {
            Selected?.Invoke();
            return;
        }
        _drag = (e.GetPosition(this), _box, corner);
        _dragged = false;
        // Capture on the pressed element keeps move and release events coming to it even after the
        // pointer leaves its bounds.
        e.Pointer.Capture((IInputElement)e.Source!);
    }

    void Release(PointerReleasedEventArgs e)
    {
        // A release with no drag started is ignored, and a press and release that never set
        // _dragged end without raising Moved.
        if (_drag is null) return;
        _drag = null;
        e.Pointer.Capture(null);
        if (_dragged)
            Moved?.Invoke(_box);
    }

    void Key(KeyEventArgs e)
    {
        // An unselected frame takes only the commands that select it, so the
        // pointer and the keyboard always agree on what Delete will remove.
        if (e.Key is global::Avalonia.Input.Key.Enter or global::Avalonia.Input.Key.Space && !_selected)
        {
            e.Handled = true;
            Selected?.Invoke();
            return;
        }
        if (!_selected) return;
        // Arrow keys shift both edges by 0.01 in PageRect units, or 0.002 with Shift. The shift
        // starts from the picture's stored bounds, not _box, and nothing clamps the result here.
        var step = e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? 0.002 : 0.01;
        var b = _picture.Bounds;
        var next = e.Key switch
        {
            global::Avalonia.Input.Key.Left => new PageRect(b.Left - step, b.Top, b.Right - step, b.Bottom),
            global::Avalonia.Input.Key.Right => new PageRect(b.Left + step, b.Top, b.Right + step, b.Bottom),
            global::Avalonia.Input.Key.Up => new PageRect(b.Left, b.Top - step, b.Right, b.Bottom - step),
            global::Avalonia.Input.Key.Down => new PageRect(b.Left, b.Top + step, b.Right, b.Bottom + step),
            global::Avalonia.Input.Key.Add or global::Avalonia.Input.Key.OemPlus => Scaled(b, 1.05),
            global::Avalonia.Input.Key.Subtract or global::Avalonia.Input.Key.OemMinus => Scaled(b, 1 / 1.05),
            _ => (PageRect?)null,
        };
        // Delete and Backspace are checked after the switch and request removal even though they
        // produce no rectangle. Keys with no case leave the event unhandled.
        if (e.Key is global::Avalonia.Input.Key.Delete or global::Avalonia.Input.Key.Back)
        {
            e.Handled = true;
            DeleteRequested?.Invoke();
        }
        else if (next is { } moved)
        {
            e.Handled = true;
            Moved?.Invoke(moved);
        }
    }

    /// <summary>
    /// Scales about the centre so both sides move evenly: a span from 0.2 to 0.4 with factor 1.05
    /// has centre 0.3 and half-width 0.105, giving 0.195 to 0.405.
    /// </summary>
    static PageRect Scaled(PageRect b, double factor)
    {
        var cx = (b.Left + b.Right) / 2;
        var cy = (b.Top + b.Bottom) / 2;
        var halfWidth = b.Width * factor / 2;
        var halfHeight = b.Height * factor / 2;
        return new(cx - halfWidth, cy - halfHeight, cx + halfWidth, cy + halfHeight);
    }

    /// <summary>Give this picture keyboard focus.</summary>
    public void FocusPicture() => _body.Focus();
}
