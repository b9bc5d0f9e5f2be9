/*
 * Collects an export choice in a modal window: one of four formats, all pages or a typed range,
 * and a picture quality, returned as an ExportChoice or null on cancel. Each control's change
 * calls Update, which rebuilds the choice through Current, shows the quality row only for picture
 * formats, enables Export only when the choice is valid and shows either a summary or the
 * page-range problem. Export runs Current again before closing.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace NorroNix.App.Dialogs;

/// <summary>What the user chose to save, in the format they chose.</summary>
/// <remarks><paramref name="Dpi"/> matters only when the format is pictures.</remarks>
internal sealed record ExportChoice(
    ExportFormat Format,
    IReadOnlyList<int> Pages,
    int Dpi)
{
    public bool IsPictures
        => Format is ExportFormat.Png or ExportFormat.Jpeg;

    /// <summary>
    /// Jpeg and any format not listed above both map to ".jpg".
    /// </summary>
    public string Extension => Format switch
    {
        ExportFormat.Word => ".docx",
        ExportFormat.Text => ".txt",
        ExportFormat.Png => ".png",
        _ => ".jpg",
    };
}

/// <summary>
/// Export, without asking the user to know what "export" means: they
/// choose what to take out of their document, say which pages, how good
/// the pictures should be, and the save dialog does the rest.
/// </summary>
internal sealed class ExportDialog : Dialog
{
    private readonly int _pageCount;
    private readonly RadioButton _word, _text, _png, _jpeg;
    private readonly RadioButton _allPages, _somePages;
    private readonly TextBox _range;
    private readonly ComboBox _quality;
    private readonly TextBlock _preview;
    private readonly Button _export;
    private readonly StackPanel _qualityRow;

    /// <summary>
    /// The order must match the combo box items, because Current indexes this array with the
    /// combo's SelectedIndex.
    /// </summary>
    private static readonly (string Label, int Dpi)[] Qualities =
    [
        ("For the screen (96 dpi)", 96),
        ("Standard (150 dpi)", 150),
        ("For printing (300 dpi)", 300),
    ];

    private ExportDialog(int pageCount) : base("Export a PDF", width: 620)
    {
        _pageCount = pageCount;

        _word = Choice("Word document (.docx): the words and paragraphs, ready to edit");
        _text = Choice("Plain text (.txt)");
        _png = Choice("Pictures of the pages (.png): sharpest, larger files");
        _jpeg = Choice("Pictures of the pages (.jpg): smaller files, for email and the web");

        // Starting on All pages means the first choice covers every page without any typing.
        _allPages = new RadioButton
        {
            Content = "All pages",
            GroupName = "pages",
            FontSize = 16,
            IsChecked = true,
        };
        _somePages = new RadioButton
        {
            Content = "Pages",
            GroupName = "pages",
            FontSize = 16,
            VerticalAlignment = VerticalAlignment.Center,
        };
        _range = new TextBox
        {
            Width = 220,
            FontSize = 16,
            Watermark = "for example 1-3, 5",
        };

        _quality = new ComboBox
        {
            FontSize = 16,
            MinWidth = 280,
        };
        foreach (var (label, _) in Qualities)
        {
            _quality.Items.Add(label);
        }
        // Index 1 selects 150 dpi as the default quality.
        _quality.SelectedIndex = 1;
        _qualityRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Children =
            {
                new TextBlock
                {
                    Text = "Picture quality",
                    FontSize = 16,
                    VerticalAlignment = VerticalAlignment.Center,
                },
                _quality,
            },
        };
        AutomationProperties.SetName(_quality, "Picture quality");

        _preview = new TextBlock
        {
            FontSize = 15,
            TextWrapping = TextWrapping.Wrap,
        };

        Body.Children.Add(Paragraph("NorroNix saves a copy in the format you choose. This PDF stays as it is."));
        foreach (var choice in new RadioButton[] { _word, _text, _png, _jpeg })
        {
            Body.Children.Add(choice);
        }
        // This is set before any handlers are attached, so it raises no Update; the Update call at
        // the end sets the initial state.
        _word.IsChecked = true;

        Body.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Margin = new Avalonia.Thickness(0, 8, 0, 0),
            Children = { _allPages, _somePages, _range },
        });
        AutomationProperties.SetName(_range, "Which pages");
        Body.Children.Add(_qualityRow);
        Body.Children.Add(_preview);

        // Current is evaluated again rather than trusting the button's enabled state, so only a
        // valid choice is ever returned.
        _export = AddButton("Export", true, () =>
        {
            if (Current() is { } choice)
            {
                Close(choice);
            }
        });
        AddButton("Cancel", false, () => Close(null));

        // Handlers are attached only now, after _export and _preview exist, because Update uses
        // both.
        foreach (var choice in new RadioButton[] { _word, _text, _png, _jpeg })
        {
            choice.IsCheckedChanged += (_, _) => Update();
        }
        // Both are watched: checking one raises its event before the group unchecks the other,
        // which still reads as checked then.
        _allPages.IsCheckedChanged += (_, _) => Update();
        _somePages.IsCheckedChanged += (_, _) => Update();
        // Focusing the range box switches to Pages, whose IsCheckedChanged handler then runs
        // Update.
        _range.GotFocus += (_, _) => _somePages.IsChecked = true;
        _range.TextChanged += (_, _) => Update();
        _quality.SelectionChanged += (_, _) => Update();
        Update();
    }

    /// <summary>What to export, or null if the user cancelled.</summary>
    public static Task<ExportChoice?> AskAsync(Window owner, int pageCount)
        => new ExportDialog(pageCount).ShowDialog<ExportChoice?>(owner);

    private static RadioButton Choice(string text) => new()
    {
        Content = new TextBlock
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap,
        },
        GroupName = "format",
        FontSize = 16,
    };

    /// <summary>
    /// Falls back to Word whenever none of the other three is checked.
    /// </summary>
    private ExportFormat Format =>
        _text.IsChecked == true ? ExportFormat.Text :
        _png.IsChecked == true ? ExportFormat.Png :
        _jpeg.IsChecked == true ? ExportFormat.Jpeg :
        ExportFormat.Word;

    private ExportChoice? Current()
        => Current(out _);

    private ExportChoice? Current(out string? problem)
    {
        problem = null;
        // All pages yields zero-based indices, e.g. 3 pages gives [0, 1, 2]; with 0 pages the list
        // is empty yet still counts as valid.
        var pages = _somePages.IsChecked == true
            ? PageRanges.Parse(_range.Text, _pageCount, out problem)
            : Enumerable.Range(0, _pageCount).ToList();
        // A null list means the typed range was rejected, and problem carries the reason that
        // Update displays.
        if (pages is null)
        {
            return null;
        }
        // The clamp turns SelectedIndex -1, meaning nothing selected, into the 96 dpi entry
        // instead of an out-of-range read.
        return new ExportChoice(Format, pages, Qualities[Math.Clamp(_quality.SelectedIndex, 0, Qualities.Length - 1)].Dpi);
    }

    private void Update()
    {
        var pictures = Format is ExportFormat.Png or ExportFormat.Jpeg;
        _qualityRow.IsVisible = pictures;

        var choice = Current(out var problem);
        // Export stays disabled while the page range is invalid.
        _export.IsEnabled = choice is not null;
        if (choice is null)
        {
            // Shows the reason the range was rejected in place of the summary.
            _preview.Text = problem;
            return;
        }

        // N0 adds group separators, so 1200 pages reads "1,200 pages" in cultures that group with
        // commas.
        var howMany = choice.Pages.Count == 1 ? "1 page" : $"{choice.Pages.Count:N0} pages";
        // For PNG with 3 pages this reads "Saves 3 pages as 3 pictures in a folder you choose.";
        // text formats add a note that layout and pictures are left out.
        _preview.Text = pictures
            ? $"Saves {howMany} as {(choice.Pages.Count == 1 ? "a picture" : $"{choice.Pages.Count:N0} pictures")} in a folder you choose."
            : $"Saves {howMany} as one {(choice.Format == ExportFormat.Word ? "Word document" : "text file")}. Pictures and the exact layout aren't included; for a perfect copy of how pages look, choose pictures.";
    }
}
