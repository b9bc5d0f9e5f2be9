using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace NorroNix.App.Dialogs;

/// <summary>A mouse-and-touch drawing pad that captures a hand-written name as
/// strokes. Strokes are kept in the pad's pixel coordinates and handed out in
/// 0..1 coordinates by <see cref="Normalized"/>, so the recorded shape is
/// independent of the pad's pixel size.</summary>
internal sealed class InkCanvas : Control
{
    private static readonly IPen InkPen = new Pen(new SolidColorBrush(Color.Parse("#1A2E6E")), 3.0, null, PenLineCap.Round, PenLineJoin.Round);
    private static readonly IPen GuidePen = new Pen(new SolidColorBrush(Color.Parse("#cfd9e5")), 1.5, DashStyle.Dash);
    private readonly List<List<Point>> _strokes = new();
    private List<Point>? _current;

    public InkCanvas()
    {
        Cursor = new Cursor(StandardCursorType.Cross);
        Focusable = true;
    }

    public event EventHandler? Changed;

    /// <summary>True until the applicant draws something.</summary>
    public bool IsEmpty => _strokes.All(s => s.Count == 0);

    public void Clear()
    {
        _strokes.Clear();
        _current = null;
        InvalidateVisual();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>The drawing as normalized strokes — each stroke is a list of
    /// <c>[x, y]</c> points in 0..1 (top-left origin) within the ink's padded
    /// bounds — plus the ink's aspect ratio. An empty canvas gives no strokes and
    /// an aspect of 3.</summary>
    public (List<List<double[]>> Strokes, double Aspect) Normalized()
    {
        var all = _strokes.SelectMany(s => s).ToList();
        // With no points there is nothing to measure, so the default aspect of 3 is returned.
        if (all.Count == 0) return (new(), 3);
        const double Pad = 4;
        var minX = all.Min(p => p.X) - Pad;
        var minY = all.Min(p => p.Y) - Pad;
        // Four pixels of padding surround the ink, and Max(1, …) keeps a lone point from dividing
        // by zero. For example, ink spanning x 10..110 and y 20..50 gives a width of 108, a height
        // of 38 and an aspect of about 2.84.
        var width = Math.Max(1, all.Max(p => p.X) + Pad - minX);
        var height = Math.Max(1, all.Max(p => p.Y) + Pad - minY);
        var normalized = _strokes
            .Where(s => s.Count > 0)
            .Select(s => s.Select(p => new[] { (p.X - minX) / width, (p.Y - minY) / height }).ToList())
            .ToList();
        // The aspect is clamped to 0.5..12, so a single vertical or horizontal line can't give an
        // extreme ratio.
        return (normalized, Math.Clamp(width / height, 0.5, 12));
    }

    public override void Render(DrawingContext context)
    {
        context.FillRectangle(Brushes.White, new Rect(Bounds.Size));
        // A gentle baseline so the applicant knows where to write.
        var baseline = Bounds.Height * 0.72;
        context.DrawLine(GuidePen, new Point(24, baseline), new Point(Bounds.Width - 24, baseline));
        foreach (var stroke in _strokes)
        {
            if (stroke.Count == 1)
            {
                // A tap makes a one-point stroke with no segment to draw, so it is shown as a dot
                // of the pen's width.
                context.DrawEllipse(InkPen.Brush, null, stroke[0], InkPen.Thickness / 2, InkPen.Thickness / 2);
                continue;
            }
            for (var i = 1; i < stroke.Count;i++)
                context.DrawLine(InkPen, stroke[i - 1], stroke[i]);
        }
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        // The limit counts points across all strokes. Once it is reached, a new press starts no
        // stroke at all.
        if (_strokes.Sum(s => s.Count) >= MaxPoints)
            return;
        _current = new List<Point> { e.GetPosition(this) };
        _strokes.Add(_current);
        // Capture makes the release reach this control even outside it, so the stroke is always
        // ended.
        e.Pointer.Capture(this);
        InvalidateVisual();
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (_current is null) return;  // button not down, or over its limit.
        // Past the limit, moves are dropped but the stroke stays current until release, so Changed
        // still fires once.
        if (_strokes.Sum(s => s.Count) >= MaxPoints)
            return;
        var raw = e.GetPosition(this);
        // Capture keeps moves arriving when the pointer leaves the pad, so points are clamped to
        // its bounds.
        var point = new Point(Math.Clamp(raw.X, 0, Bounds.Width), Math.Clamp(raw.Y, 0, Bounds.Height));
        // Thin the stroke: only keep points that have actually moved.
        if (_current.Count == 0 || Distance(_current[^1], point) >= 1.2)
        {
            _current.Add(point);
            InvalidateVisual();
        }
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (_current is null) return;
        _current = null;
        // Changed fires only when a stroke ends or on Clear, not for every point.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>How many pen samples the pad will keep: far more than a signature
    /// needs.</summary>
    private const int MaxPoints = 15_000;

    private static double Distance(Point a, Point b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
}
