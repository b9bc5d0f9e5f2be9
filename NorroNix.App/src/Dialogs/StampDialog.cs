/*
 * Lets the user pick a stamp, either one of the preset cards or up to 40 typed words, and choose
 * whether today's date and their name go under it. Clicking a card clears the typed words. Typing
 * words removes the highlight from every card, but _chosen still remembers the last card. Result
 * turns the dialog's state into a StampChoice when the primary button is pressed, and Cancel
 * closes it with null. AskAsync shows the dialog and returns that value.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using NorroNix.Engine;

namespace NorroNix.App.Dialogs;

/// <summary>What to stamp, and how it should look.</summary>
internal sealed record StampChoice(string Title, string? Detail, InkColor Color);

/// <summary>
/// A stamp isn't an annotation: it's drawn into the page like a watermark, so it can't be moved
/// afterwards. That's why it gets its own dialog.
/// </summary>
internal sealed class StampDialog : Dialog
{
    /// <summary>
    /// Card order on screen follows this array, and _chosen indexes into it; titles are drawn
    /// upper-cased on the cards but returned as written here.
    /// </summary>
    internal static readonly (string Title, InkColor Color)[] Presets =
    [
        ("Approved", new InkColor(0x00, 0x79, 0x56)),
        ("Paid", new InkColor(0x00, 0x79, 0x56)),
        ("Received", new InkColor(0x00, 0x4D, 0x88)),
        ("Reviewed", new InkColor(0x00, 0x4D, 0x88)),
        ("Draft", new InkColor(0x3D, 0x52, 0x73)),
        ("Copy", new InkColor(0x3D, 0x52, 0x73)),
        ("Confidential", new InkColor(0xA8, 0x23, 0x2B)),
        ("Rejected", new InkColor(0xA8, 0x23, 0x2B)),
        ("Void", new InkColor(0xA8, 0x23, 0x2B)),
    ];

    readonly List<Button> _cards;
    readonly TextBox _custom;
    readonly CheckBox _date;
    readonly CheckBox _name;
    /// <summary>
    /// The person's name after trimming, or null when none was given or it is blank; the name
    /// checkbox can only be used when this is set.
    /// </summary>
    readonly string? _person;

    /// <summary>
    /// Index into Presets of the highlighted card, or of the card highlighted last while custom
    /// words are in use; every read goes through Math.Max(_chosen, 0).
    /// </summary>
    int _chosen;

    StampDialog(string? person) : base("Add a stamp", 640)
    {
        _cards = new List<Button>();
        _custom = new TextBox { FontSize = 16, Width = 280, MaxLength = 40, Watermark = "For example: Entered" };
        _date = new CheckBox { Content = "Add today's date", IsChecked = true, FontSize = 16 };
        _person = String.IsNullOrWhiteSpace(person) ? null : person.Trim();
        _name = new CheckBox
        {
            Content = _person is null ? "Add my name (set it in My details)" : $"Add my name ({_person})",
            IsChecked = _person is not null,
            IsEnabled = _person is not null,
            FontSize = 16
        };

        Body.Children.Add(Paragraph("Choose a stamp, then click on the page where it goes."));

        var row = new WrapPanel { Orientation = Orientation.Horizontal };
        for (int i = 0; i < Presets.Length; i++)
        {
            var (title, color) = Presets[i];
            // A copy of i is taken for each card because the loop variable is shared by every
            // iteration, and each click handler would otherwise see Presets.Length.
            int index = i;
            var card = new Button
            {
                Margin = new Thickness(0, 0, 10, 10),
                Padding = new Thickness(4),
                Background = Brushes.White,
                Content = new Border
                {
                    Width = 160,
                    Height = 50,
                    CornerRadius = new CornerRadius(8),
                    BorderThickness = new Thickness(3),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(color.R, color.G, color.B)),
                    Child = new TextBlock
                    {
                        Text = title.ToUpperInvariant(),
                        FontWeight = FontWeight.Bold,
                        FontSize = 18,
                        Foreground = new SolidColorBrush(Color.FromRgb(color.R, color.G, color.B)),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    }
                }
            };
            AutomationProperties.SetName(card, title + " stamp");
            card.Click += (_, _) =>
            {
                _custom.Text = "";   // a preset and typed words are the same choice, not both
                // Clearing the text first fires TextChanged, which re-highlights the previous
                // card; calling Choose afterwards makes the clicked card the one that stays
                // highlighted.
                Choose(index);
            };
            _cards.Add(card);
            row.Children.Add(card);
        }
        Body.Children.Add(row);

        var custom = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        custom.Children.Add(new TextBlock
        {
            Text = "Or your own words",
            FontSize = 16,
            VerticalAlignment = VerticalAlignment.Center
        });
        custom.Children.Add(_custom);
        AutomationProperties.SetName(_custom, "Your own stamp words");
        // Typed words pass −1, which unhighlights every card without changing _chosen; picking
        // Draft, typing "Entered", then erasing it highlights Draft again.
        _custom.TextChanged += (_, _) => Choose(String.IsNullOrWhiteSpace(_custom.Text) ? Math.Max(_chosen, 0) : -1);
        Body.Children.Add(custom);

        Body.Children.Add(_date);
        Body.Children.Add(_name);

        AddButton("Choose where it goes", primary: true, () => Close(Result()));
        AddButton("Cancel", primary: false, () => Close(null));

        // The first preset starts out highlighted and chosen, so Result has a preset to fall back
        // on even if nothing is clicked.
        Choose(0);
    }

    public static Task<StampChoice?> AskAsync(Window owner, string? person) =>
        new StampDialog(person).ShowDialog<StampChoice?>(owner);

    void Choose(int index)
    {
        // A negative index only affects the highlight, so the remembered preset stays valid.
        if (index >= 0) _chosen = index;
        for (int i = 0; i < _cards.Count; i++)
        {
            // The highlighted card gets a 3-pixel dark border, and the rest get a 1-pixel
            // transparent one.
            _cards[i].BorderBrush = i == index ? new SolidColorBrush(Color.Parse("#002643")) : Brushes.Transparent;
            _cards[i].BorderThickness = new Thickness(i == index ? 3 : 1);
        }
    }

    StampChoice Result()
    {
        // Words that are only spaces trim to empty, so the highlighted preset is used instead.
        string? custom = _custom.Text?.Trim();
        string title;
        InkColor color;
        if (!String.IsNullOrEmpty(custom))
        {
            title = custom;
            // Typed words always get this one fixed colour; only presets carry their own colour.
            color = new InkColor(0x00, 0x4D, 0x88);
        }
        else
        {
            (title, color) = Presets[Math.Max(_chosen, 0)];
        }

        var details = new List<string>();
        // The date uses the current culture's month name and is taken at the moment the dialog
        // closes.
        if (_date.IsChecked == true) details.Add(DateTime.Now.ToString("MMM d, yyyy", CultureInfo.CurrentCulture));
        if (_name.IsChecked == true && _person is not null) details.Add(_person);

        // Date and name are joined with a middle dot; with neither ticked the detail is null
        // rather than an empty string.
        return new StampChoice(title, details.Count == 0 ? null : String.Join(" · ", details), color);
    }
}
