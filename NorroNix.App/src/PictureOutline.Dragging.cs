using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using NorroNix.Engine;

namespace NorroNix.App;

internal sealed partial class PictureOutline
{
    /// <summary>How far, in pixels, the pointer must travel before a press becomes a drag.</summary>
    const double DragStart = 3;

    /// <summary>
    /// Moves the picture (corner -1) or resizes it from a corner, working from the box saved at
    /// the press. Corners are 0 top left, 1 top right, 2 bottom left, 3 bottom right; a resize
    /// keeps the opposite corner where it is and the picture's proportions, so it never comes out
    /// stretched. Both keep the picture on the page.
    /// </summary>
    void Drag(PointerEventArgs e)
    {
        if (_drag is not { } drag || _page.Width <= 0 || _page.Height <= 0) return;
        e.Handled = true;
        var at = e.GetPosition(this);
        // A hand that shakes a little while clicking doesn't move the picture.
        if (!_dragged && Math.Abs(at.X - drag.Origin.X) < DragStart && Math.Abs(at.Y - drag.Origin.Y) < DragStart)
            return;
        _dragged = true;
        var dx = (at.X - drag.Origin.X) / _page.Width;
        var dy = (at.Y - drag.Origin.Y) / _page.Height;
        var b = drag.Box;
        if (drag.Corner < 0 || b.Width <= 0 || b.Height <= 0)
        {
            dx = Math.Max(Math.Min(dx, 1 - b.Right), -b.Left);
            dy = Math.Max(Math.Min(dy, 1 - b.Bottom), -b.Top);
            _box = new PageRect(b.Left + dx, b.Top + dy, b.Right + dx, b.Bottom + dy);
        }
        else
        {
            bool left = drag.Corner is 0 or 2, top = drag.Corner is 0 or 1;
            var anchorX = left ? b.Right : b.Left;
            var anchorY = top ? b.Bottom : b.Top;
            var x = (left ? b.Left : b.Right) + dx;
            var y = (top ? b.Top : b.Bottom) + dy;
            // The larger of the two stretches wins, so the corner follows the pointer on the side
            // it was pulled furthest.
            var scale = Math.Max(Math.Abs(x - anchorX) / b.Width, Math.Abs(y - anchorY) / b.Height);
            // Never smaller than two handles across, and never past the page's edges.
            var smallest = 2 * Handle / Math.Min(b.Width * _page.Width, b.Height * _page.Height);
            var largest = Math.Min((left ? anchorX : 1 - anchorX) / b.Width, (top ? anchorY : 1 - anchorY) / b.Height);
            scale = Math.Min(Math.Max(scale, smallest), Math.Max(largest, smallest));
            var width = b.Width * scale;
            var height = b.Height * scale;
            _box = new PageRect(left ? anchorX - width : anchorX, top ? anchorY - height : anchorY,
                left ? anchorX : anchorX + width, top ? anchorY : anchorY + height);
        }
        Layout();
    }

    /// <summary>Puts the frame, the body and the corner handles where the working box is on the page.</summary>
    void Layout()
    {
        var left = _box.Left * _page.Width;
        var top = _box.Top * _page.Height;
        var width = Math.Max(0, _box.Width * _page.Width);
        var height = Math.Max(0, _box.Height * _page.Height);
        foreach (Control part in new Control[] { _frame, _body })
        {
            SetLeft(part, left);
            SetTop(part, top);
            part.Width = width;
            part.Height = height;
        }
        // Each handle is centred on its corner of the box.
        foreach (var child in Children)
        {
            if (child is not Rectangle { Tag: int corner } handle) continue;
            SetLeft(handle, (corner is 0 or 2 ? left : left + width) - Handle / 2);
            SetTop(handle, (corner is 0 or 1 ? top : top + height) - Handle / 2);
        }
    }
}
