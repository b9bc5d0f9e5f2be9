/*
 * Shows a modal window with three large card buttons, one for each way of making a PDF, plus a
 * page-size list. There is no OK button: clicking a card closes the dialog at once with a
 * CreateChoice that pairs the card's CreateSource with the current page size, while Cancel closes
 * with null. The officeAvailable flag changes only the office card's description, and that card
 * can still be clicked either way.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using NorroNix.Engine;

namespace NorroNix.App.Dialogs;

/// <summary>
/// PageSize is carried with every source, including Office, although the list is labelled for
/// pictures and scans.
/// </summary>
internal sealed record CreateChoice(CreateSource Source, PicturePageSize PageSize);

/// <summary>Choosing how a new PDF gets made.</summary>
internal sealed class CreateDialog : Dialog
{
    /// <summary>
    /// Each card's click handler reads this list, so it holds the page size at the moment a card is
    /// clicked.
    /// </summary>
    readonly ComboBox _pageSize;

    CreateDialog(bool officeAvailable) : base("Create a PDF", width: 620)
    {
        Body.Children.Add(Paragraph("Make a new PDF from:"));

        Body.Children.Add(Choice("image", "Pictures or photos", "JPEG, PNG and other pictures, one per page, in the order you choose them.", CreateSource.Pictures));
        Body.Children.Add(Choice("scan-text", "A scanner", "Scans from the glass or the document feeder, straight into a PDF.", CreateSource.Scanner));
        // Only the wording depends on officeAvailable; the card and its source stay the same.
        Body.Children.Add(Choice("file-text", "A Word, Excel or PowerPoint file",
            officeAvailable
                ? "Converted by the office program on this computer, exactly as it prints."
                : "Needs Microsoft Office or LibreOffice (free) on this computer.",
            CreateSource.Office));

        _pageSize = new ComboBox { FontSize = 16, MinWidth = 260 };
        // The item order must match the switch in Choice: index 1 maps to A4, index 2 to
        // SameAsPicture, and anything else to Letter.
        _pageSize.Items.Add("Letter (8.5 × 11 in)");
        _pageSize.Items.Add("A4");
        _pageSize.Items.Add("The size of each picture");
        // Letter is preselected.
        _pageSize.SelectedIndex = 0;
        AutomationProperties.SetName(_pageSize, "Page size for pictures and scans");

        var pageSizeRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        pageSizeRow.Children.Add(new TextBlock { Text = "Page size for pictures and scans", FontSize = 15, VerticalAlignment = VerticalAlignment.Center });
        pageSizeRow.Children.Add(_pageSize);
        Body.Children.Add(pageSizeRow);

        // Cancel is the only footer button; a choice is made by clicking a card.
        AddButton("Cancel", primary: false, () => Close(null));
    }

    /// <summary>Asks how the new PDF should be made; null when the reader cancels.</summary>
    public static Task<CreateChoice?> AskAsync(Window owner, bool officeAvailable)
        => new CreateDialog(officeAvailable).ShowDialog<CreateChoice?>(owner);

    /// <summary>A big choice that closes the dialog with that source and the chosen page size.</summary>
    Button Choice(string icon, string title, string description, CreateSource source)
    {
        // The icon takes an auto-sized column, and the title and description fill the rest.
        var content = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        content.Children.Add(new Icons.IconView(icon, 26) { Margin = new Thickness(4, 0, 16, 0), VerticalAlignment = VerticalAlignment.Center });
        var text = new StackPanel { Spacing = 2 };
        text.Children.Add(new TextBlock { Text = title, FontSize = 17, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap });
        text.Children.Add(new TextBlock { Text = description, FontSize = 14, TextWrapping = TextWrapping.Wrap, Classes = { "secondary" } });
        Grid.SetColumn(text, 1);
        content.Children.Add(text);

        // NaN width and height let the layout size the card, and stretching makes it fill the
        // dialog's width.
        var button = new Button { Content = content, Width = double.NaN, Height = double.NaN, Margin = new Thickness(0, 0, 0, 10), HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(14, 12) };
        button.Classes.Add("card");
        AutomationProperties.SetName(button, title);
        // The page size is read at click time. For example, with "A4" (index 1) selected, clicking
        // the scanner card gives CreateChoice(Scanner, A4); index 0 or no selection (-1) gives
        // Letter.
        button.Click += (_, _) => Close(new CreateChoice(source, _pageSize.SelectedIndex switch { 1 => PicturePageSize.A4, 2 => PicturePageSize.SameAsPicture, _ => PicturePageSize.Letter }));
        return button;
    }
}
