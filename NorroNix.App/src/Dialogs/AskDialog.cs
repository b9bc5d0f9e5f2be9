/*
 * Builds a modal question window and hands the trimmed question plus a hand-over flag back to the
 * awaiting caller. The constructor adds suggestion buttons that fill the text box, and it picks
 * the intro text and the button set by whether the assistant is installed. Every finishing button
 * goes through Finish, which refuses blank input. Cancel closes with no value, so the awaited task
 * yields null. AskAsync is the only way to create and show the window.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using NorroNix.App.Assistant;
using static NorroNix.App.Assistant.AskAssistant;

namespace NorroNix.App.Dialogs;

/// <summary>
/// The "Ask about this PDF" window: a question box, suggested questions, and buttons. The
/// assistant that will answer is named so the user always knows which one is being asked.
/// </summary>
internal sealed class AskDialog : Dialog
{
    private readonly TextBox _question;

    private AskDialog(string fileName, bool makoBotInstalled) : base("Ask about this PDF", 600)
    {
        _question = new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            MinHeight = 110,
            FontSize = 16,
            Padding = new Thickness(10, 8),
            Watermark = "For example: what am I agreeing to on page 4?",
        };

        // The intro and the buttons further down branch on the same flag, so the wording promises
        // a hand-over only when a hand-over button exists.
        var intro = makoBotInstalled
            ? $"Ask MakoBot about {fileName}. MakoBot comes to the front with your question ready: press "
            + "Ctrl+V, then Enter."
            : $"Your question about {fileName} is copied, with where the file is, ready to paste into your "
            + "AI assistant.";
        Body.Children.Add(Paragraph(intro));

        AutomationProperties.SetName(_question, "Your question");
        Body.Children.Add(_question);

        // Suggested questions, one click each.
        var suggestions = new WrapPanel { Orientation = Orientation.Horizontal };
        // Suggestions, imported statically, supplies (label, question) pairs, and each pair
        // becomes one chip.
        foreach (var (label, question) in Suggestions)
        {
            // The border falls back to gray when the application has no LineBrush resource or that
            // resource isn't a brush.
            var chip = new Button
            {
                Content = label,
                Classes = { "bar" },
                FontSize = 15,
                Margin = new Thickness(0, 0, 8, 8),
                Padding = new Thickness(14, 6),
                BorderThickness = new Thickness(1),
                CornerRadius = new Avalonia.CornerRadius(16),
                BorderBrush = Application.Current?.TryFindResource("LineBrush", out var line) == true && line is Avalonia.Media.IBrush brush
                    ? brush : Avalonia.Media.Brushes.Gray,
            };
            // A click replaces whatever was typed rather than appending to it, then refocuses the
            // box so the user can edit or submit at once.
            chip.Click += (_, _) =>
            {
                _question.Text = question;
                _question.Focus();
            };
            suggestions.Children.Add(chip);
        }
        Body.Children.Add(suggestions);

        Body.Children.Add(new TextBlock
        {
            Text = "Only what you ask, the file's name and where it is are passed along. MakoBot reads the file "
                 + "as it is saved.",
            FontSize = 13,
            Classes = { "secondary" },
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
        });

        // When installed, the two finishing buttons differ only in the flag; otherwise the single
        // copy button makes HandOver false in every result.
        if (makoBotInstalled)
        {
            AddButton("Ask MakoBot", primary: true, () => Finish(true));
            AddButton("Just copy it", primary: false, () => Finish(false));
        }
        else
        {
            AddButton("Copy question", primary: true, () => Finish(false));
        }
        // Closing without a value completes ShowDialog's task with null, which callers read as
        // cancel.
        AddButton("Cancel", primary: false, () => Close());

        Opened += (_, _) => _question.Focus();
    }

    /// <summary>Opens the dialog. Null if the user cancels; otherwise the question and whether to hand it over.</summary>
    public static Task<(string Question, bool HandOver)?> AskAsync(
        Window owner, string fileName, bool makoBotInstalled) =>
        new AskDialog(fileName, makoBotInstalled).ShowDialog<(string, bool)?>(owner);

    private void Finish(bool handOver)
    {
        // Whitespace-only text keeps the window open. Accepted text is trimmed, so "  hi " is
        // returned as "hi".
        if (string.IsNullOrWhiteSpace(_question.Text))
        {
            _question.Focus();
            return;
        }
        Close((_question.Text.Trim(), handOver));
    }
}
