/*
 * Draws one paragraph's outline on the page preview as a rounded rectangle in a focusable border.
 * A click, Enter, Space or a screen reader's invoke all become the single Activated event. The
 * fill is fixed when the outline is built, from whether the paragraph is the active one, while
 * Style redraws the stroke each time focus comes or goes. The automation peer reports the outline
 * as a button so assistive tools can invoke it.
 */
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using NorroNix.Engine;

namespace NorroNix.App;

/// <summary>
/// A paragraph's outline on the preview: a focusable, screen-reader-named
/// element that edits it when clicked or activated.
/// </summary>
internal sealed class ParagraphOutline : Border
{
    readonly Rectangle _shape;
    readonly bool _active;
    readonly IBrush _stroke, _focusStroke;

    /// <summary>Create the outline for one editable block.</summary>
    public ParagraphOutline(PageParagraph paragraph, bool active,
        IBrush fill, IBrush activeFill, IBrush stroke, IBrush focusStroke)
    {
        _active = active;
        _stroke = stroke;
        _focusStroke = focusStroke;
        _shape = new()
        {
            Fill = active ? activeFill : fill,
            RadiusX = 2,
            RadiusY = 2,
        };
        Child = _shape;
        Focusable = true;
        Cursor = new(paragraph.CanEdit ? StandardCursorType.Hand : StandardCursorType.Arrow);
        ToolTip.SetTip(this,
            paragraph.CanEdit ? "Click to change these words" : paragraph.CannotEdit);
        // Newlines become spaces so the spoken name stays on one line, and text over 60 characters
        // is cut: an 80-character paragraph is read as its first 60 characters followed by an
        // ellipsis.
        var words = paragraph.Text.Replace('\n', ' ');
        AutomationProperties.SetName(this,
            (paragraph.CanEdit ? "" : "Can't edit: ") +
            (words.Length > 60 ? words[..60] + "…" : words));
        Style(false);
        // Any left, right or middle press activates, editable or not, and is marked handled so it
        // goes no further.
        PointerPressed += (_, e) => { e.Handled = true; Activate(); };
        KeyDown += (_, e) =>
        {
            if (e.Key is Key.Enter or Key.Space)
            {
                e.Handled = true;
                Activate();
            }
        };
        GotFocus += (_, _) => Style(true);
        LostFocus += (_, _) => Style(false);
    }

    /// <summary>This paragraph's outline was activated.</summary>
    public event Action? Activated;

    /// <summary>Activate this paragraph as if it had been clicked.</summary>
    public void Activate() => Activated?.Invoke();

    void Style(bool focused)
    {
        // Active wins over focus: an active outline is solid at 2.5 in the focus stroke, a focused
        // inactive one is solid at 2, and any other is dashed at 1 in the plain stroke.
        _shape.Stroke = _active || focused ? _focusStroke : _stroke;
        _shape.StrokeThickness = _active ? 2.5 : focused ? 2 : 1;
        _shape.StrokeDashArray = _active || focused ? null : [3.0, 2.0];
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new OutlinePeer(this);

    /// <summary>A paragraph outline does the one thing its name promises when invoked.</summary>
    sealed class OutlinePeer(ParagraphOutline owner) : ControlAutomationPeer(owner),
        global::Avalonia.Automation.Provider.IInvokeProvider
    {
        public void Invoke() => owner.Activate();
        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Button;
        protected override bool IsContentElementCore() => true;
        protected override bool IsControlElementCore() => true;
    }
}
