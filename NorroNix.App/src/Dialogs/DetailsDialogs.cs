/*
 * Three modal dialogs on a shared Dialog base: each constructor fills Body with a paragraph, input
 * controls, a hidden problem line where needed, and buttons that close the dialog with a result
 * object or null. Each static AskAsync builds a fresh dialog and awaits ShowDialog against the
 * owner window, so callers get a typed result or null after Cancel. TextBoxDialog carries its size
 * and colour choices between calls in static properties. TitleLanguageDialog turns the chosen list
 * entry back into a language code through the shared Languages table. A primary button that finds
 * empty input shows the problem line and keeps the dialog open.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace NorroNix.App.Dialogs;

/// <summary>Asks what to put in a new text box.</summary>
internal sealed class TextBoxDialog : Dialog
{
    /// <summary>
    /// Point sizes in the same order as the size list, so a selected index picks its size straight
    /// back out; for example, index 4 is 12 pt.
    /// </summary>
    private static readonly double[] Sizes = { 8, 9, 10, 11, 12, 14, 16, 18, 20, 24, 28, 36, 48, 72 };
    /// <summary>
    /// List order is display order, and LastColour stores an index into this array, so reordering
    /// entries changes which colour a remembered choice points at.
    /// </summary>
    private static readonly (string Name, NorroNix.Engine.InkColor Color)[] Colours =
    {
        ("Black", NorroNix.Engine.InkColor.Black),
        ("Dark blue", new NorroNix.Engine.InkColor(0x00, 0x26, 0x43)),
        ("Blue", new NorroNix.Engine.InkColor(0x00, 0x6F, 0xB9)),
        ("Red", new NorroNix.Engine.InkColor(0xA8, 0x23, 0x2B)),
        ("Green", new NorroNix.Engine.InkColor(0x00, 0x79, 0x56)),
        ("Grey", new NorroNix.Engine.InkColor(0x5A, 0x67, 0x7A)),
    };
    private readonly TextBox _text;
    private readonly ComboBox _size;
    private readonly ComboBox _colour;
    private readonly TextBlock _problem;

    /// <summary>Remembers the last choices, so stamping several text boxes in a row is a run of presses, not a round of decisions.</summary>
    private static double LastSize { get; set; } = 12;
    /// <summary>
    /// Defaults to 0, the first entry, Black; both Last properties are static, so every dialog
    /// instance shares them.
    /// </summary>
    private static int LastColour { get; set; }

    private TextBoxDialog(double lastSize, int lastColour) : base("Add a text box", 600)
    {
        _problem = new TextBlock { FontSize = 14, TextWrapping = TextWrapping.Wrap, IsVisible = false };
        Body.Children.Add(Paragraph("Type the words. They wrap onto new lines to fit the box you drew; press Enter to start a new line yourself."));
        // The length cap comes from the engine's PdfDocument limit, so the typed words cannot
        // exceed what the engine accepts.
        _text = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 140, MaxHeight = 320, FontSize = 16, Padding = new Thickness(10, 8), MaxLength = NorroNix.Engine.PdfDocument.MaxTextBoxChars };
        AutomationProperties.SetName(_text, "Text box words");
        Body.Children.Add(_text);

        _size = new ComboBox { FontSize = 15, MinWidth = 120 };
        foreach (double s in Sizes) _size.Items.Add($"{s:0} pt");
        // IndexOf returns -1 for a size not in the table, and Max turns that into index 0 (8 pt);
        // the default 12 is found at index 4.
        _size.SelectedIndex = Math.Max(0, Array.IndexOf(Sizes, lastSize));
        AutomationProperties.SetName(_size, "Text size");

        _colour = new ComboBox { FontSize = 15, MinWidth = 160 };
        foreach (var (name, _) in Colours) _colour.Items.Add(name);
        // Clamp keeps a stale or out-of-range remembered index pointing at a real entry.
        _colour.SelectedIndex = Math.Clamp(lastColour, 0, Colours.Length - 1);
        AutomationProperties.SetName(_colour, "Text colour");

        var options = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 24 };
        options.Children.Add(Labelled("Size", _size));
        options.Children.Add(Labelled("Colour", _colour));
        Body.Children.Add(options);
        Body.Children.Add(_problem);

        AddButton("Add", primary: true, () =>
        {
            // Whitespace-only words are rejected: the problem line appears, focus returns to the
            // text, and the dialog stays open.
            if (string.IsNullOrWhiteSpace(_text.Text)) { _problem.Text = "Type the words for the text box first."; _problem.IsVisible = true; _text.Focus(); return; }
            // Max guards a SelectedIndex of -1 by falling back to the first entry; the remembered
            // choices are updated only here, so Cancel leaves them as they were.
            LastSize = Sizes[Math.Max(0, _size.SelectedIndex)];
            LastColour = Math.Max(0, _colour.SelectedIndex);
            // The words are passed on exactly as typed, untrimmed, with the colour looked up by
            // the saved index.
            Close(new TextBoxChoice(_text.Text, LastSize, Colours[LastColour].Color));
        });
        AddButton("Cancel", primary: false, () => Close(null));

        // Focusing the text on open lets the user start typing at once.
        Opened += (_, _) => _text.Focus();
    }

    /// <summary>Asks for a text box's words, and how big and what color to set them.</summary>
    public static Task<TextBoxChoice?> AskAsync(Window owner) => new TextBoxDialog(LastSize, LastColour).ShowDialog<TextBoxChoice?>(owner);
}

/// <summary>Asks for some words: a single line, or a block of lines when <paramref name="multiline"/> is set.</summary>
internal sealed class TextPromptDialog : Dialog
{
    private readonly TextBox _text;

    private TextPromptDialog(string title, string message, string initial, bool multiline) : base(title, 560)
    {
        Body.Children.Add(Paragraph(message));
        // Single-line mode turns off Enter and wrapping and drops the minimum height to 0, so the
        // box sizes to one line.
        _text = new TextBox { Text = initial, AcceptsReturn = multiline, TextWrapping = multiline ? TextWrapping.Wrap : TextWrapping.NoWrap, MinHeight = multiline ? 120 : 0,
            FontSize = 16, Padding = new Thickness(10, 8), MaxLength = 10000 };
        AutomationProperties.SetName(_text, title);
        Body.Children.Add(_text);
        // A null Text becomes an empty string, so OK with nothing typed still differs from
        // Cancel's null.
        AddButton("OK", primary: true, () => Close(_text.Text ?? ""));
        AddButton("Cancel", primary: false, () => Close(null));
        // Selecting all the initial text means the first keystroke replaces it.
        Opened += (_, _) => { _text.Focus(); _text.SelectAll(); };
    }

    /// <summary>Shows the prompt and returns the typed words, or null if Cancel/Escape.</summary>
    public static Task<string?> AskAsync(Window owner, string title, string message, string initial = "", bool multiline = false) =>
        new TextPromptDialog(title, message, initial, multiline).ShowDialog<string?>(owner);
}

/// <summary>The title and language recorded with an accessible PDF.</summary>
internal sealed record TitleLanguage(string Title, string Language);

/// <summary>Asks for the title and language, shown once when the document is made accessible.</summary>
internal sealed class TitleLanguageDialog : Dialog
{
    // A PDF reader speaks the title with the voice chosen for this tag, so the tag has to match the document's words.
    internal static readonly (string Code, string Name)[] Languages =
    {
        ("en-US", "English (United States)"), ("es-US", "Spanish (United States)"), ("en-GB", "English (United Kingdom)"),
        ("fr-CA", "French (Canada)"), ("fr-FR", "French (France)"), ("de-DE", "German"), ("it-IT", "Italian"),
        ("pt-BR", "Portuguese (Brazil)"), ("zh-CN", "Chinese (Simplified)"), ("zh-TW", "Chinese (Traditional)"),
        ("vi-VN", "Vietnamese"), ("ko-KR", "Korean"), ("ja-JP", "Japanese"), ("tl-PH", "Tagalog"), ("ar", "Arabic"), ("ru-RU", "Russian"),
    };

    private readonly TextBox _title;
    private readonly ComboBox _language;
    private readonly TextBlock _problem;

    private TitleLanguageDialog(string title, string language) : base("Make this PDF accessible", 600)
    {
        _problem = new TextBlock { FontSize = 14, TextWrapping = TextWrapping.Wrap, IsVisible = false };
        Body.Children.Add(Paragraph("Screen readers announce the title when the PDF opens, and read its words in the voice for its language."));

        _title = new TextBox { Text = title, FontSize = 16, Padding = new Thickness(10, 8), MaxLength = 300 };
        AutomationProperties.SetName(_title, "Title");
        Body.Children.Add(Labelled("Title", _title, "What the document is, in a few words, for example “Lease agreement for 12 Oak Street”."));

        _language = new ComboBox { FontSize = 15, MinWidth = 300 };
        foreach (var (_, name) in Languages) _language.Items.Add(name);
        // Codes are compared ignoring case; an unknown code gives -1, and the next line falls back
        // to the first entry, en-US.
        int preferred = Array.FindIndex(Languages, l => string.Equals(l.Code, language, StringComparison.OrdinalIgnoreCase));
        _language.SelectedIndex = preferred >= 0 ? preferred : 0;
        AutomationProperties.SetName(_language, "Language");
        Body.Children.Add(Labelled("Language of its words", _language));

        Body.Children.Add(_problem);
        AddButton("Continue", primary: true, () =>
        {
            // A blank or whitespace-only title keeps the dialog open and returns focus to the
            // title box.
            if (string.IsNullOrWhiteSpace(_title.Text)) { _problem.Text = "Type a title."; _problem.IsVisible = true; _title.Focus(); return; }
            // The title is trimmed before it is returned, and the code is read from Languages at
            // the selected index, or index 0 if nothing is selected.
            Close(new TitleLanguage(_title.Text.Trim(), Languages[Math.Max(0, _language.SelectedIndex)].Code));
        });
        AddButton("Cancel", primary: false, () => Close(null));

        // Selecting the starting title lets the user overwrite it by simply typing.
        Opened += (_, _) => { _title.Focus(); _title.SelectAll(); };
    }

    /// <summary>Asks for the title and language, starting from <paramref name="title"/> and <paramref name="language"/>.</summary>
    public static Task<TitleLanguage?> AskAsync(Window owner, string title, string language) => new TitleLanguageDialog(title, language).ShowDialog<TitleLanguage?>(owner);
}
