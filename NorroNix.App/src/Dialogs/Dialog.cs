/*
 * Builds modal windows that stack a heading, a Body panel for content and a right-aligned Buttons
 * row, in that order. Subclasses fill Body and call AddButton, and each button's action picks the
 * result by passing a value to Close, which ShowDialog hands back to the awaiting caller. AskAsync
 * uses the class directly, turning each answer into a button that closes with its own caption.
 * Escape closes with null.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace NorroNix.App.Dialogs;

/// <summary>
/// A single-purpose dialog: a title, the content, and the buttons, in
/// one consistent style. Answers are whatever the caller's buttons say;
/// closing without one leaves the result null.
/// </summary>
internal class Dialog : Window
{
    protected StackPanel Body { get; } = new() { Spacing = 14 };
    protected StackPanel Buttons { get; } = new()
    {
        Orientation = Orientation.Horizontal,
        Spacing = 10,
        HorizontalAlignment = HorizontalAlignment.Right,
        Margin = new Avalonia.Thickness(0, 10, 0, 0),
    };

    /// <summary>
    /// The width stays fixed while SizeToContent.Height lets the window grow to fit Body, and
    /// CanResize stops the user from changing either.
    /// </summary>
    protected Dialog(string title, double width = 560)
    {
        Title = title;
        Width = width;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;

        Content = new StackPanel
        {
            Margin = new Avalonia.Thickness(28, 24),
            Spacing = 14,
            Children =
            {
                new TextBlock { Text = title, Classes = { "h2" } },
                Body,
                Buttons,
            },
        };

        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                // Marking the key handled before closing keeps Escape from travelling further; the
                // result is null, as when the window is closed from its frame.
                e.Handled = true;
                Close(null);
            }
        };
        // Runs once the window is open, after the buttons added before showing are already in
        // place.
        Opened += (_, _) => App.NameButtons(this);
    }

    /// <summary>
    /// Buttons appear left to right in call order; the primary one gets wider side padding, 24
    /// against 18.
    /// </summary>
    protected Button AddButton(string text, bool primary, Action onClick)
    {
        var button = new Button
        {
            Content = text,
            Classes = { primary ? "primary" : "bar" },
            Padding = new Avalonia.Thickness(primary ? 24 : 18, 10),
            FontSize = 16,
        };
        button.Click += (_, _) => onClick();
        Buttons.Children.Add(button);
        return button;
    }

    protected static TextBlock Paragraph(string text) => new()
    {
        Text = text,
        Classes = { "secondary" },
        TextWrapping = TextWrapping.Wrap,
        FontSize = 16,
    };

    protected static StackPanel Labelled(string label, Control input, string? hint = null)
    {
        var panel = new StackPanel { Spacing = 4 };
        panel.Children.Add(new TextBlock { Text = label, FontWeight = FontWeight.SemiBold, FontSize = 15 });
        panel.Children.Add(input);
        // The hint line is added only when a hint is given, so labelled inputs without one stay
        // two lines tall.
        if (hint is not null)
        {
            panel.Children.Add(new TextBlock
            {
                Text = hint,
                Classes = { "secondary" },
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
            });
        }
        return panel;
    }

    /// <summary>
    /// A question with buttons: used wherever we must interrupt but not
    /// panic. Returns the caption of the button that was pressed.
    /// </summary>
    public static async Task<string?> AskAsync(
        Window owner, string title, string message, params string[] answers)
    {
        var dialog = new Dialog(title, width: 520);
        dialog.Body.Children.Add(Paragraph(message));
        for (var i = 0; i < answers.Length; i++)
        {
            // The copy is needed because the loop's i is one variable shared by every lambda;
            // reading answers[i] at click time would use answers.Length and throw.
            var answer = answers[i];
            // Only the first answer is styled primary, so ("Save", "Discard") makes Save the
            // highlighted button.
            dialog.AddButton(answer, primary: i == 0, () => dialog.Close(answer));
        }
        // Yields the pressed caption, or null after Escape or closing the window; with no answers,
        // those are the only ways out.
        return await dialog.ShowDialog<string?>(owner);
    }

    /// <summary>
    /// The single "OK" answer is discarded; the caller only waits for the window to close.
    /// </summary>
    public static async Task ShowMessageAsync(Window owner, string title, string message)
        => await AskAsync(owner, title, message, "OK");
}
