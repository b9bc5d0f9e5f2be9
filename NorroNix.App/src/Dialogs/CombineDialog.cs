/*
 * Builds a modal list of PDF paths that the user can add to, reorder and trim before combining
 * them. Paths come from the initial list, the file picker or a drag-and-drop. The picker and the
 * drop both go through Add, which keeps only .pdf names and stops at MaxFiles. Every change to
 * _paths is followed by Rebuild, which discards and recreates all rows, the Combine button state
 * and the hint, so the screen always matches _paths. Combine closes with a copy of the order and
 * Cancel closes with null.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using NorroNix.App.Icons;

namespace NorroNix.App.Dialogs;

/// <summary>
/// Lets the reader pick the PDFs to combine and put them in order. Each file has exactly
/// three ways to move: up, down, or away.
/// </summary>
internal sealed class CombineDialog : Dialog
{
    /// <summary>
    /// Upper bound on the list length: Add stops adding once it is reached, and Rebuild shows the
    /// limit message at this count or more.
    /// </summary>
    public const int MaxFiles = 500;

    /// <summary>The spacing the rows and the add button are laid out by, and the size of their text and icons.</summary>
    private const double PanelSpacing = 12, Pad = 16, TextSize = 16;

    /// <summary>
    /// The chosen order and the single source the rows are drawn from; the same path may appear
    /// more than once.
    /// </summary>
    private readonly List<string> _paths;
    private readonly IStorageFolder _startFolder;
    private readonly StackPanel _list;
    private readonly TextBlock _hint;
    private readonly Button _combine;

    private CombineDialog(IEnumerable<string> initial, IStorageFolder startFolder) : base("Combine files")
    {
        _list = new StackPanel { Spacing = PanelSpacing / 3 };
        _hint = new TextBlock { FontSize = 15, Classes = { "secondary" }, TextWrapping = TextWrapping.Wrap };

        // Initial paths are copied as given, without the extension filter or the cap that Add
        // applies.
        _paths = [.. initial];
        _startFolder = startFolder;

        Body.Children.Add(Paragraph(
            "Add the PDFs to join, in the order they should appear. You can also drag files here. The files themselves aren't changed: NorroNix saves the result as a new PDF."));
        Body.Children.Add(new ScrollViewer { Content = _list, MaxHeight = 380 });

        var add = new Button
        {
            Classes = { "bar" },
            FontSize = TextSize,
            Padding = new Thickness(Pad, Pad / 2),
            HorizontalAlignment = HorizontalAlignment.Left,
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = PanelSpacing / 3,
                Children =
                {
                    new IconView("plus", TextSize),
                    new TextBlock { Text = "Add files…", VerticalAlignment = VerticalAlignment.Center },
                },
            },
        };
        AutomationProperties.SetName(add, "Add files");
        add.Click += async (_, _) => await AddFromPickerAsync();
        Body.Children.Add(add);
        Body.Children.Add(_hint);

        // ToList returns a fresh list, so the caller's result doesn't share the dialog's own list.
        _combine = AddButton("Combine", primary: true, () => Close(_paths.ToList()));
        AddButton("Cancel", primary: false, () => Close(null));

        DragDrop.SetAllowDrop(this, true);
        // Drag events only bubble, so the dialog hears them as they rise from the control under the
        // pointer; a drag is accepted only if at least one item has a local path.
        AddHandler(DragDrop.DragOverEvent, (_, e) =>
            e.DragEffects = e.Data.GetFiles()?.Any(f => f.TryGetLocalPath() is not null) == true
                ? DragDropEffects.Copy
                : DragDropEffects.None, Avalonia.Interactivity.RoutingStrategies.Bubble);
        // A drop with no file items adds nothing, and items without a local path are skipped
        // before Add sees them.
        AddHandler(DragDrop.DropEvent, (_, e) =>
            Add(e.Data.GetFiles()?.Select(f => f.TryGetLocalPath()).OfType<string>() ?? []),
            Avalonia.Interactivity.RoutingStrategies.Bubble);

        Rebuild();
    }

    /// <summary>
    /// Awaiting the returned task yields the ordered paths on Combine, or null on Cancel.
    /// </summary>
    public static Task<List<string>?> AskAsync(Window owner, IEnumerable<string> initial, IStorageFolder startFolder)
        => new CombineDialog(initial, startFolder).ShowDialog<List<string>?>(owner);

    private async Task AddFromPickerAsync()
    {
        IReadOnlyList<IStorageFile> files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            SuggestedStartLocation = _startFolder,
            Title = "Add PDFs to combine",
            AllowMultiple = true,
            FileTypeFilter = [new FilePickerFileType("PDF documents") { Patterns = ["*.pdf"] }],
        });
        // Picked files without a local path are dropped here; the rest still pass through Add's
        // extension check and cap.
        Add(files.Select(f => f.TryGetLocalPath()).OfType<string>());
    }

    private void Add(IEnumerable<string> paths)
    {
        // The extension check ignores case, so "Report.PDF" passes. For example, with 498 paths
        // and five PDFs dropped, two are added and the loop stops.
        foreach (string path in paths.Where(p => p.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)))
        {
            if (_paths.Count >= MaxFiles) break;
            _paths.Add(path);
        }
        Rebuild();
    }

    private void Rebuild()
    {
        _list.Children.Clear();
        for (int i = 0; i < _paths.Count; i++)
        {
            // A per-iteration copy for the lambdas: the for variable is shared across iterations,
            // so capturing i would make every button act on its final value, _paths.Count.
            int index = i;
            string name = Path.GetFileName(_paths[i])!;
            // The columns hold the position number, the name and folder, then the up, down and
            // remove buttons; the number sits in column 0 by default.
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto,Auto"), Margin = new Thickness(0, 2) };

            row.Children.Add(new TextBlock { Text = $"{i + 1}.", FontSize = TextSize, Width = 36, VerticalAlignment = VerticalAlignment.Center, Classes = { "secondary" } });

            var names = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
            names.Children.Add(new TextBlock { Text = name, FontSize = TextSize, FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
            names.Children.Add(new TextBlock { Text = Path.GetDirectoryName(_paths[i]) ?? "", FontSize = 13, Classes = { "secondary" }, TextTrimming = TextTrimming.CharacterEllipsis });
            Grid.SetColumn(names, 1);
            row.Children.Add(names);

            // The first row can't move up and the last row can't move down, so both indexes passed
            // to Swap stay inside the list.
            row.Children.Add(RowButton(2, "chevron-up", $"Move {name} up", i > 0, () => Swap(index, index - 1)));
            row.Children.Add(RowButton(3, "chevron-down", $"Move {name} down", i < _paths.Count - 1, () => Swap(index, index + 1)));
            row.Children.Add(RowButton(4, "x", $"Remove {name}", true, () => { _paths.RemoveAt(index); Rebuild(); }));

            _list.Children.Add(row);
        }

        // Combining needs at least two files.
        _combine.IsEnabled = _paths.Count >= 2;
        // The arms are checked top to bottom: 0 and 1 ask for more, 2 to 499 report the count, and
        // 500 or more falls to the last arm.
        _hint.Text = _paths.Count switch
        {
            0 => "No files yet. Add at least two PDFs.",
            1 => "Add at least one more PDF.",
            < MaxFiles => $"{_paths.Count} files, combined in this order.",
            _ => $"That's the most NorroNix combines at once ({MaxFiles}).",
        };
    }

    /// <summary>
    /// Builds one icon button for a row. The name serves as both tooltip and accessible name, so
    /// screen readers hear which file the button acts on.
    /// </summary>
    private Button RowButton(int column, string icon, string name, bool enabled, Action click)
    {
        var button = new Button
        {
            Classes = { "bar" },
            Content = new IconView(icon, TextSize),
            IsEnabled = enabled,
            Margin = new Thickness(4, 0, 0, 0),
        };
        ToolTip.SetTip(button, name);
        AutomationProperties.SetName(button, name);
        button.Click += (_, _) => click();
        Grid.SetColumn(button, column);
        return button;
    }

    /// <summary>
    /// Tuple assignment swaps the two entries in place; redrawing afterwards renumbers the rows and
    /// updates which move buttons are enabled.
    /// </summary>
    private void Swap(int a, int b)
    {
        (_paths[a], _paths[b]) = (_paths[b], _paths[a]);
        Rebuild();
    }
}
