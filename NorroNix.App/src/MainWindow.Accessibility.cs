using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using NorroNix.Engine;

namespace NorroNix.App;

public partial class MainWindow : Window
{
    // ---------------------------------------------------------------------
    // Accessibility
    // The check results and the figure list are filled by the background scan.
    // ---------------------------------------------------------------------

    /// <summary>Runs the accessibility checks off the render thread and shows them at the side.</summary>
    /// <remarks>
    /// Both the checks and the figure list run on a background task, so the window stays responsive.
    /// </remarks>
    private async Task CheckAccessibilityAsync()
    {
        var document = _document;
        if (document == null) return;
        // Every other side mode is closed first, since they share the right-hand column and the
        // page marks that this panel takes over.
        ExitEditText();
        ExitOrganize();
        ExitComments();
        ExitRedact();
        ExitPrepareForm();
        ExitCompare();
        ShowFillSign(false);
        EndPlacement();

        ShowProgress("Checking accessibility…", 30);
        var (checks, figures) = await InBackground(() =>
            (document.CheckAccessibility(), document.GetFigures()), ([], []));
        HideProgress();
        // The await can outlast the file it started on; comparing against the captured document
        // drops results that belong to a file no longer open, instead of showing them against
        // another one.
        if (_document != document) return;              // the file was closed meanwhile

        _accessibility = checks;
        _figures = figures;
        _currentFigure = null;
        AccessibilityPanel.IsVisible = true;
        // The panel reuses the fill-and-sign width for the side column.
        ViewerGrid.ColumnDefinitions[2].Width = new GridLength(FillSignWidth);
        BuildAccessibilityPanel();
        ShowFigureMarks();
        // Anything not Passed counts, so advice items are included in the number that need
        // attention.
        var failing = checks.Count(c => c.Status != AccessibilityStatus.Passed);
        StatusText.Text = failing == 0
            ? "Accessibility: every check passed."
            : $"Accessibility: {failing:N0} of {checks.Count:N0} checks need attention. The panel on the right says what each means and what fixes it.";
    }

    /// <summary>Closes the accessibility panel.</summary>
    private void ExitAccessibility()
    {
        if (_accessibility == null) return;
        _accessibility = null;
        _figures = [];
        _currentFigure = null;
        AccessibilityPanel.IsVisible = false;
        // The side column collapses only when no other panel still needs it; otherwise it keeps
        // its width.
        if (!FillSignPanel.IsVisible && !EditPanel.IsVisible && !CommentsPanel.IsVisible
            && !RedactPanel.IsVisible && !ComparePanel.IsVisible)
            ViewerGrid.ColumnDefinitions[2].Width = new GridLength(0);
        // The figure outlines are drawn through the compare marks, so they are cleared here; a
        // compare view that is still open loses its marks as well.
        foreach (var page in _pages) page.SetCompareMarks([], []);
    }

    /// <summary>Outlines the pictures that need a description.</summary>
    /// <remarks>
    /// Uses the page's compare marks, which draw outlined boxes; the current picture is highlighted.
    /// </remarks>
    private void ShowFigureMarks()
    {
        var blue = Color.Parse("#006fb9");
        foreach (var page in _pages)
        {
            // Pictures with empty bounds get no outline. The third item flags the undescribed
            // ones, so a picture with only whitespace for a description still counts as needing
            // one.
            var marks = _figures.Where(f => f.PageIndex == page.Index && !f.Bounds.IsEmpty)
                .Select(f => (f.Bounds, blue, string.IsNullOrWhiteSpace(f.Description))).ToList();
            // The index is checked against the list length because the figure list can be replaced
            // by a new scan while the current index still points into the old one.
            var current = _currentFigure is { } i && i < _figures.Count && _figures[i].PageIndex == page.Index
                ? [_figures[i].Bounds] : (PageRect[])[];
            page.SetCompareMarks(marks, current);
        }
    }

    /// <summary>Rebuilds the accessibility panel from the current results.</summary>
    private void BuildAccessibilityPanel()
    {
        AccessibilityContent.Children.Clear();
        if (_accessibility == null) return;

        AccessibilityContent.Children.Add(SectionHeading("ACCESSIBILITY"));
        var passed = _accessibility.Count(c => c.Status == AccessibilityStatus.Passed);
        AccessibilityContent.Children.Add(new TextBlock
        {
            Text = passed == _accessibility.Count
                ? $"All {_accessibility.Count:N0} checks passed."
                : $"{passed:N0} of {_accessibility.Count:N0} checks passed.",
            FontSize = 16, FontWeight = FontWeight.SemiBold, Foreground = Brush("InkBrush")
        });
        AccessibilityContent.Children.Add(PanelText(
            "Whether people who use a screen reader, a magnifier or only the keyboard can use this PDF: the checks behind Section 508 and PDF/UA."));

        // One button that applies everything that can be applied without asking. Describing
        // the pictures needs the person and is done in the figure list below.
        var fixable = _accessibility
            .Where(c => c.Status != AccessibilityStatus.Passed
                        && (IsAutomatic(c.Fix) || (c.Fix == AccessibilityFix.RecognizeText && TextRecognition.Language != null)))
            .ToList();
        // Text recognition joins the one-click fix only when a recognition language is set, since
        // it can't run without one.
        if (fixable.Count > 0)
            AccessibilityContent.Children.Add(PanelButton("sparkles", "Fix everything NorroNix can", true,
                () => FixAccessibilityAsync(fixable.Select(c => c.Fix).ToHashSet())));

        // The checks that still need something come first, the ones that pass after them.
        foreach (var check in _accessibility.OrderBy(c => c.Status == AccessibilityStatus.Passed))
            AccessibilityContent.Children.Add(CheckRow(check));

        if (_figures.Count > 0)
        {
            AccessibilityContent.Children.Add(SectionHeading("PICTURES"));
            AccessibilityContent.Children.Add(PanelText(
                "Say what each picture shows or why it's there, in a sentence (“Bar chart: sales doubled in 2025”). A picture that's only decoration can say “Decoration”."));
            // A scanned book can have hundreds; the list stops at 300 rows, while the
            // outlines on the pages still show all of them.
            for (var i = 0; i < _figures.Count && i < 300; i++)
                AccessibilityContent.Children.Add(FigureRow(i));
        }

        AccessibilityContent.Children.Add(PanelButton("search", "Check again", false, CheckAccessibilityAsync));
        AccessibilityContent.Children.Add(PanelButton("check", "Done", false, () =>
        {
            ExitAccessibility();
            StatusText.Text = "Closed the accessibility check.";
            return Task.CompletedTask;
        }));
    }

    /// <summary>Whether a fix can be applied on the spot, without asking anything.</summary>
    private static bool IsAutomatic(AccessibilityFix fix) => fix is AccessibilityFix.Tags or AccessibilityFix.Title
        or AccessibilityFix.Language or AccessibilityFix.FieldDescriptions or AccessibilityFix.TabOrder
        or AccessibilityFix.LinkDescriptions or AccessibilityFix.Bookmarks;

    private Border CheckRow(AccessibilityCheck check)
    {
        // Any status other than Passed or Warning is treated as a failure and shown in red.
        var (icon, colour) = check.Status switch
        {
            AccessibilityStatus.Passed => ("check", Color.Parse("#007956")),
            AccessibilityStatus.Warning => ("circle-alert", Color.Parse("#8a4b00")),
            _ => ("circle-alert", Color.Parse("#a8232b")),
        };
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        grid.Children.Add(new Icons.IconView(icon, IconSize)
        {
            Foreground = new SolidColorBrush(colour),
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 2, 10, 0)
        });
        var text = new StackPanel { Spacing = 3 };
        text.Children.Add(new TextBlock
        {
            Text = check.Name + check.Status switch
            {
                AccessibilityStatus.Passed => "",
                AccessibilityStatus.Warning => " · worth doing",
                _ => " · needs fixing"
            },
            FontSize = 15, FontWeight = FontWeight.SemiBold, Foreground = new SolidColorBrush(colour),
            TextWrapping = TextWrapping.Wrap
        });
        text.Children.Add(new TextBlock
        {
            Text = check.Detail, FontSize = 14, TextWrapping = TextWrapping.Wrap, Foreground = Brush("InkBrush")
        });
        if (check.Status != AccessibilityStatus.Passed)
        {
            // Not every check has a fix that can be applied here; those get just the page button.
            Button? apply = check.Fix switch
            {
                AccessibilityFix.RecognizeText => PanelButton("scan-text", "Make the scanned pages readable", false,
                    async () => { await RecognizeTextAsync(); await CheckAccessibilityAsync(); }),
                AccessibilityFix.DescribePictures => PanelButton("image", "Describe the pictures (below)", false,
                    () =>
                    {
                        // If every picture is described, FirstOrDefault yields the default tuple
                        // whose index is 0, so the first picture gets selected.
                        SelectFigure(_figures.Select((f, i) => (f, i))
                            .FirstOrDefault(x => string.IsNullOrWhiteSpace(x.f.Description)).i, true);
                        return Task.CompletedTask;
                    }),
                _ when IsAutomatic(check.Fix) => PanelButton("check",
                    check.Fix switch
                    {
                        AccessibilityFix.Tags => "Tag it", AccessibilityFix.Title => "Set the title",
                        AccessibilityFix.Language => "Set the language", AccessibilityFix.FieldDescriptions => "Describe the fields",
                        AccessibilityFix.TabOrder => "Fix the tab order", AccessibilityFix.LinkDescriptions => "Describe the links",
                        _ => "Make bookmarks from the headings"
                    }, false, () => FixAccessibilityAsync(new HashSet<AccessibilityFix> { check.Fix })),
                _ => null
            };
            if (apply != null)
            {
                apply.Margin = new Thickness(0, 4, 0, 0);
                text.Children.Add(apply);
            }
            if (check.Pages is { Count: > 0 })
            {
                // The page is copied into a local so the click handler keeps the value from when
                // the row was built. Pages are zero-based, hence the plus one in the label.
                var first = check.Pages[0];
                // Takes the person to the first page where the check found the problem.
                var show = new Button { Content = $"Go to page {check.Pages[0] + 1}", HorizontalAlignment = HorizontalAlignment.Left };
                show.Classes.Add("bar");
                show.Click += (_, _) => GoToPage(first);
                text.Children.Add(show);
            }
        }
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);
        // A failing row gets a faint tint of its own status colour, with alpha 16 of 255, about
        // 6%.
        return new Border
        {
            Child = grid, Padding = new Thickness(12, 10),
            CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1),
            BorderBrush = Brush("LineBrush"),
            Background = check.Status == AccessibilityStatus.Passed ? Brushes.White
                       : new SolidColorBrush(Color.FromArgb(16, colour.R, colour.G, colour.B))
        };
    }

    private Border FigureRow(int index)
    {
        var figure = _figures[index];
        var stack = new StackPanel { Spacing = 6 };

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        grid.Children.Add(new TextBlock
        {
            Text = $"Picture on page {figure.PageIndex + 1}" +
                   (string.IsNullOrWhiteSpace(figure.Description) ? " · not described" : ""),
            FontSize = 14, FontWeight = FontWeight.SemiBold,
            Foreground = Brush(string.IsNullOrWhiteSpace(figure.Description) ? "InkBrush" : "Ink2Brush"),
            VerticalAlignment = VerticalAlignment.Center
        });
        var show = new Button { Content = "Show", HorizontalAlignment = HorizontalAlignment.Right };
        show.Classes.Add("bar");
        // The row reads "Picture on page 4 · not described", which says which picture but
        // also that it still needs a description; the button needs to say which one it
        // shows, since a screen reader that lists the page's buttons sees several "Show"s.
        AutomationProperties.SetName(show, $"Show the picture on page {figure.PageIndex + 1}");
        show.Click += (_, _) => SelectFigure(index, true);
        Grid.SetColumn(show, 1);
        grid.Children.Add(show);
        stack.Children.Add(grid);

        // Return is turned off so the description stays a single line, and it is capped at 1000
        // characters.
        var box = new TextBox
        {
            Text = figure.Description ?? "", FontSize = 14, TextWrapping = TextWrapping.Wrap,
            AcceptsReturn = false, MaxLength = 1000, Watermark = "What the picture shows"
        };
        // A screen reader announces a text box as "edit, blank"; with the page number it
        // says which of the document's pictures the box is for when the person tabs through.
        AutomationProperties.SetName(box, $"Description of the picture on page {figure.PageIndex + 1}");
        // Focusing the box also selects its picture, so tabbing to the row shows it without a click.
        box.GotFocus += (_, _) => SelectFigure(index, false);
        stack.Children.Add(box);
        // The box text is read when the button is pressed, not when the row is built, so whatever
        // the person typed is what gets saved.
        stack.Children.Add(PanelButton("check", "Save the description", false,
            () => DescribeFigureAsync(figure, box.Text ?? "")));

        // The selected picture's row gets a 2-pixel accent border, so the panel is rebuilt
        // whenever the selection changes from a button.
        return new Border
        {
            Child = stack, Padding = new Thickness(10, 8), CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(_currentFigure == index ? 2 : 1),
            BorderBrush = _currentFigure == index ? Brush("AccentBrush") : Brush("LineBrush")
        };
    }

    /// <summary>Marks a picture as the one being described and shows it.</summary>
    private void SelectFigure(int index, bool rebuild = true)
    {
        // An out-of-range index is ignored, so a stale row or an empty list does nothing.
        if (index < 0 || index >= _figures.Count) return;
        _currentFigure = index;
        GoToPage(_figures[index].PageIndex);
        ShowFigureMarks();
        // Focus-driven selection passes false. Rebuilding the panel would replace the text box
        // that just took focus.
        if (rebuild) BuildAccessibilityPanel();
    }

    private async Task AskAboutPdfAsync()
    {
        if (_document is not { } document || _documentPath is not { } path)
        {
            StatusText.Text = "Open a PDF first, then ask about it.";
            return;
        }
        if (document.IsModified)
        {
            var answer = await NorroNix.App.Dialogs.Dialog.AskAsync(this, "Save your changes first?",
                "MakoBot reads the PDF as it is saved, so it won't see changes you haven't saved yet.",
                "Save and continue", "Continue without saving", "Cancel");
            // A closed dialog counts as Cancel. Choosing to save stops here too if the save fails,
            // so nothing is sent from an unsaved state the person asked to save.
            if (answer is null or "Cancel" || answer == "Save and continue" && !await SaveAsync())
                return;
        }

        var makoBot = Assistant.AskAssistant.FindMakoBot();
        var asked = await Dialogs.AskDialog.AskAsync(this, Path.GetFileName(path), makoBot != null);
        // Nothing is sent if the dialog is dismissed or the document changed while it was open.
        if (asked is not var (question, openMakoBot) || _document != document) return;

        // Pages are shown one-based, so the current page index has one added.
        var message = Assistant.AskAssistant.Compose(Path.GetFullPath(path), _currentPage + 1, document.PageCount, question);
        // The clipboard can be unavailable; in that case the message just isn't copied, yet the
        // status below is still shown.
        if (Clipboard is { } clipboard) await clipboard.SetTextAsync(message);
        // MakoBot is opened only if it was both found and asked for; any other case falls back to
        // the plain copy message.
        if (openMakoBot && makoBot != null)
        {
            StatusText.Text = Assistant.AskAssistant.OpenMakoBot(makoBot, message)
                ? "MakoBot is coming to the front with your question copied: press Ctrl+V, then Enter."
                : "NorroNix couldn't start MakoBot. Your question is copied: open MakoBot, press Ctrl+V, then Enter.";
        }
        else StatusText.Text = "Your question is copied, with where the PDF is. Paste it into your AI assistant.";
    }
}
