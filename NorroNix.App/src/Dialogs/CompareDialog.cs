/*
 * Builds a modal window where the reader picks an older and a newer file to compare, with the
 * newer one filled in from the caller's path. Each row's Choose button opens a file picker and
 * writes the result into one of two path fields. ShowChoices then copies both fields into the
 * visible labels and tooltips. Compare checks the fields and closes with a CompareChoice, Cancel
 * closes with null, and AskAsync awaits whichever comes first.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;

namespace NorroNix.App.Dialogs;

/// <summary>Choosing the two versions of a document to compare.</summary>
internal sealed class CompareDialog : Dialog
{
    /// <summary>
    /// The labels show only file names; the full path goes into each label's tooltip through
    /// ShowChoices.
    /// </summary>
    readonly TextBlock _older;
    readonly TextBlock _newer;
    /// <summary>
    /// Hidden until Compare finds a problem, and hidden again whenever a new file is picked.
    /// </summary>
    readonly TextBlock _problem;
    readonly IStorageFolder _start;
    /// <summary>
    /// Null means not chosen yet, which ShowChoices shows as "Not chosen yet".
    /// </summary>
    string? _olderPath;
    string? _newerPath;

    CompareDialog(string newer, IStorageFolder start)
        : base("Compare two PDFs", width: 640)
    {
        _start = start;
        // Only the newer side starts filled; the older one stays null, so Compare refuses until
        // the reader picks it.
        _newerPath = newer;

        Body.Children.Add(Paragraph(
            "See what changed between two versions of a document: words added, removed or reworded, and anything " +
            "that looks different, such as a picture or a signature. The newer version opens with every change highlighted."));

        // The assignment inside the call stores the label in _older before Row places it, and the
        // setter lambda lets Row write the picked path back into _olderPath.
        Body.Children.Add(Row("Older version", _older = new TextBlock { FontSize = 15, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center },
            () => _olderPath, p => _olderPath = p));
        Body.Children.Add(Row("Newer version", _newer = new TextBlock { FontSize = 15, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center },
            () => _newerPath, p => _newerPath = p));

        var swap = new Button { Content = "Swap older and newer" };
        swap.Classes.Add("bar");
        swap.HorizontalAlignment = HorizontalAlignment.Left;
        // Handlers run in the order they were added, so the paths swap before the labels refresh;
        // if one side is null, the null simply moves to the other row.
        swap.Click += (_, _) => (_olderPath, _newerPath) = (_newerPath, _olderPath);
        swap.Click += (_, _) => ShowChoices();
        Body.Children.Add(swap);

        _problem = new TextBlock { FontSize = 14, TextWrapping = TextWrapping.Wrap, IsVisible = false };
        Body.Children.Add(_problem);

        AddButton("Compare", primary: true, () =>
        {
            // Checks run in order: older missing, newer missing, then the same file. Full paths
            // are compared ignoring case, so C:\Docs\Report.pdf and c:\docs\..\docs\REPORT.pdf
            // both normalize to one path and count as the same file.
            string? problem = _olderPath == null ? "Choose the older version."
                            : _newerPath == null ? "Choose the newer version."
                            : string.Equals(Path.GetFullPath(_olderPath), Path.GetFullPath(_newerPath), StringComparison.OrdinalIgnoreCase)
                                ? "Those are the same file. Choose two different versions."
                                : null;
            // The dialog stays open with the message shown, so the reader can fix the choice.
            if (problem != null) { _problem.Text = problem; _problem.IsVisible = true; return; }
            // Both paths are known to be non-null here because the checks above returned first
            // otherwise.
            Close(new CompareChoice(_olderPath!, _newerPath!));
        });
        AddButton("Cancel", primary: false, () => Close(null));

        ShowChoices();
    }

    /// <summary>Asks the reader to choose the two versions to compare.</summary>
    public static Task<CompareChoice?> AskAsync(Window owner, string openPath, IStorageFolder start)
        => new CompareDialog(openPath, start).ShowDialog<CompareChoice?>(owner);

    /// <summary>
    /// Lays out a three-column grid: the label in a fixed 150-wide column, the chosen name filling
    /// the middle, and the Choose button sized to fit.
    /// </summary>
    Control Row(string label, TextBlock shown, Func<string?> get, Action<string> set)
    {
        var choose = new Button { Content = "Choose…" };
        choose.Classes.Add("bar");
        choose.VerticalAlignment = VerticalAlignment.Center;
        // Gives screen readers a name such as "Choose the older version".
        AutomationProperties.SetName(choose, "Choose the " + label.ToLowerInvariant());
        choose.Click += async (_, _) =>
        {
            var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Choose the " + label.ToLowerInvariant(),
                AllowMultiple = false,
                SuggestedStartLocation = _start,
                FileTypeFilter = new[] { new FilePickerFileType("PDF documents") { Patterns = new[] { "*.pdf" } },
                    new FilePickerFileType("Office documents") { Patterns = Creating.OfficeConverter.Patterns } }
            });
            // A cancelled picker returns an empty list, and a file with no local path is ignored;
            // in both cases the earlier choice stays.
            if (files.Count > 0 && files[0].TryGetLocalPath() is { } path)
            {
                set(path);
                // A new pick hides any earlier message, because it may no longer apply.
                _problem.IsVisible = false;
                ShowChoices();
            }
        };

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("150,*,Auto"), Margin = new Thickness(0, 4) };
        grid.Children.Add(new TextBlock { Text = label, FontSize = 15, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center });
        Grid.SetColumn(shown, 1);
        grid.Children.Add(shown);
        Grid.SetColumn(choose, 2);
        grid.Children.Add(choose);
        return grid;
    }

    /// <summary>
    /// The labels do not follow the path fields on their own, so this must run after every change
    /// to them.
    /// </summary>
    void ShowChoices()
    {
        // For example, C:\Docs\Report v2.pdf shows as "Report v2.pdf".
        _older.Text = _olderPath == null ? "Not chosen yet" : Path.GetFileName(_olderPath);
        _newer.Text = _newerPath == null ? "Not chosen yet" : Path.GetFileName(_newerPath);
        // A null path sets no tooltip text for a row not yet chosen.
        ToolTip.SetTip(_older, _olderPath);
        ToolTip.SetTip(_newer, _newerPath);
    }
}
