/*
 * Shows a dialog for splitting the open PDF into several files and returns the chosen cuts as a
 * list of page ranges, or null on Cancel. The constructor filters the selected pages into sorted
 * split points and builds three radio choices. Every change to a choice or to the size box runs
 * Update, which asks Ranges for the current list and shows a preview. Update also enables the
 * split button only when that list would give a sensible number of files. Pressing the button
 * computes the ranges again and closes the dialog with them, which is what AskAsync returns.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace NorroNix.App.Dialogs;

/// <summary>
/// How the pages are divided up. Every page, every few pages, or starting at the pages
/// selected in the thumbnails. The result is a list of <see cref="PageRange"/> that the engine cuts the
/// file into; one file per range.
/// </summary>
internal sealed class SplitDialog : Dialog
{
    readonly int _pageCount;
    readonly IReadOnlyList<int> _starts;

    readonly RadioButton _everyPage;
    readonly RadioButton _everyN;
    readonly TextBox _size;
    readonly RadioButton _atSelected;
    readonly TextBlock _preview;
    readonly Button _split;

    SplitDialog(int pageCount, IReadOnlyCollection<int> selected) : base("Split into separate files", 560)
    {
        _pageCount = pageCount;
        // Only indexes from 1 to pageCount − 1 are kept, since a cut before the first page or past
        // the end makes no new file; the list is also deduplicated and sorted, so selected {3, 0,
        // 3, 12} with 10 pages gives [3].
        _starts = selected.Where(s => s > 0 && s < pageCount).Distinct().Order().ToList();

        _everyPage = new RadioButton { Content = "Every page as its own file", GroupName = "split", FontSize = 16 };
        _everyN = new RadioButton { Content = "Every", GroupName = "split", FontSize = 16, VerticalAlignment = VerticalAlignment.Center };
        _size = new TextBox { Text = "2", Width = 80, FontSize = 16, HorizontalContentAlignment = HorizontalAlignment.Center };
        _atSelected = new RadioButton
        {
            GroupName = "split",
            FontSize = 16
        };
        _preview = new TextBlock { FontSize = 15, TextWrapping = TextWrapping.Wrap };

        Body.Children.Add(Paragraph("NorroNix saves the parts as new PDFs in a folder you choose. This PDF stays as it is."));
        Body.Children.Add(_everyPage);

        var rule = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        rule.Children.Add(_everyN);
        rule.Children.Add(_size);
        rule.Children.Add(new TextBlock { Text = "pages", FontSize = 16, VerticalAlignment = VerticalAlignment.Center });
        Body.Children.Add(rule);

        // Indexes are zero-based, so they are shown plus one, with at most eight listed and "…"
        // after them; [3, 7] reads "(4, 8)".
        _atSelected.Content = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Text = _starts.Count == 0
                ? "A new file at each selected page (select pages after page 1 to use this)"
                : "A new file at each selected page (" +
                  String.Join(", ", _starts.Take(8).Select(s => (s + 1).ToString(CultureInfo.CurrentCulture))) +
                  (_starts.Count > 8 ? "…" : "") + ")"
        };
        // With no usable split points this choice cannot be picked, and the constructor then
        // checks "every page" instead.
        _atSelected.IsEnabled = _starts.Count > 0;
        Body.Children.Add(_atSelected);

        Body.Children.Add(_preview);
        AutomationProperties.SetName(_size, "How many pages in each file");

        _split = AddButton("Choose a folder and split", primary: true, () =>
        {
            var ranges = Ranges();
            // The button is disabled whenever Update rejects the ranges; this check still refuses
            // null or a single range, which would just copy the PDF.
            if (ranges is not null && ranges.Count > 1)
                Close(ranges);
        });
        AddButton("Cancel", primary: false, () => Close(null));

        (_starts.Count > 0 ? _atSelected : _everyPage).IsChecked = true;

        // These handlers are attached after the initial choice is checked, and Update is then
        // called once explicitly so the preview and button start out in sync.
        _everyPage.IsCheckedChanged += (_, _) => Update();
        _everyN.IsCheckedChanged += (_, _) => Update();
        _atSelected.IsCheckedChanged += (_, _) => Update();
        // Clicking into the size box selects the "Every N" choice, so typing a number always
        // previews that rule.
        _size.GotFocus += (_, _) => _everyN.IsChecked = true;
        _size.TextChanged += (_, _) =>
        {
            // The mode switches only while the box has focus, so a text change made without focus
            // in the box leaves the current choice alone.
            if (_size.IsFocused) _everyN.IsChecked = true;
            Update();
        };
        Update();
    }

    public static Task<IReadOnlyList<PageRange>?> AskAsync(Window owner, int pageCount, IReadOnlyCollection<int> selected) =>
        new SplitDialog(pageCount, selected).ShowDialog<IReadOnlyList<PageRange>?>(owner);

    // What the dialog is asking the engine to do, or null if what's typed doesn't make sense.
    IReadOnlyList<PageRange>? Ranges()
    {
        if (_everyPage.IsChecked == true) return PageRanges.EveryN(_pageCount, 1);
        if (_atSelected.IsChecked == true) return PageRanges.StartingAt(_pageCount, _starts);

        // Text that doesn't parse in the current culture, or a count of zero or less, gives null:
        // "abc" or "0" makes the preview ask for a number.
        if (!Int32.TryParse(_size.Text?.Trim(), NumberStyles.Integer, CultureInfo.CurrentCulture, out int n) || n <= 0)
            return null;
        return PageRanges.EveryN(_pageCount, n);
    }

    void Update()
    {
        // The cases are tested in order: null, more than MaxFiles, one or none, up to three (all
        // listed), then more (first two, "…", and the last).
        var ranges = Ranges();
        (_preview.Text, bool ok) = ranges switch
        {
            null => ("Type how many pages should go in each file.", false),
            { Count: > PageRanges.MaxFiles } many =>
                ($"That would make {many.Count:N0} files, more than NorroNix makes at once ({PageRanges.MaxFiles:N0}).", false),
            { Count: <= 1 } => ("That would make just one file, the same as this PDF.", false),
            { Count: <= 3 } few =>
                ($"This makes {few.Count:N0} files: {String.Join(", ", few)}.", true),
            { } many =>
                ($"This makes {many.Count:N0} files: {many[0]}, {many[1]} … {many[^1]}.", true),
        };
        // This is the only place the split button is enabled or disabled.
        _split.IsEnabled = ok;
    }
}
