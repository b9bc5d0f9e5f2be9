/*
 * End-to-end tests that drive the real MainWindow under Avalonia's headless platform with
 * simulated mouse, keyboard, drag-and-drop and button clicks. Each test builds or writes a small
 * PDF, performs one editing job through the window and its dialogs, and then checks the written
 * file independently through the command-line tool (reached through the `cli` extern alias) or
 * through PdfDocument. Every wait goes through Until, which pumps the dispatcher until a condition
 * holds or 20 seconds pass. File and folder choices are queued on Pickers.Answers just before the
 * press that asks for them.
 */
extern alias cli;

using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Platform.Storage;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using NorroNix.App;
using NorroNix.App.Dialogs;
using NorroNix.Engine;
using System.Reflection;

namespace NorroNix.Tests.App;

/// <summary>The editing jobs, each done through the real window the way a person does it.</summary>
public sealed class EditingJobsTests
{
    /// <summary>Runs the window's loop, timers included, until <paramref name="done"/> holds.</summary>
    private static void Until(Func<bool> done)
    {
        // The deadline is absolute, so one slow condition fails the test after 20 seconds instead
        // of hanging it. The condition is checked before any pumping, so a condition that already
        // holds returns at once.
        var until = DateTime.UtcNow.AddSeconds(20);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < until, "Timed out waiting for the window.");
            // The token source cancels itself after 20 milliseconds, so each pass runs queued work
            // and due timers for a short slice and then re-checks the condition.
            Dispatcher.UIThread.MainLoop(new CancellationTokenSource(20).Token);
        }
    }

    /// <summary>
    /// Pickers.Use is called before the window is built, ahead of any picker the tests later answer
    /// through Pickers.Answers.
    /// </summary>
    private static MainWindow Start()
    {
        Pickers.Use();
        var window = new MainWindow();
        // Showing the window lets layout run; Click and the tile waits depend on controls getting
        // non-zero Bounds.
        window.Show();
        return window;
    }

    private static MainWindow Open(string path, int pages)
    {
        var window = Start();
        window.OpenOnStartup(path);
        var panel = window.FindControl<StackPanel>("PagesPanel")!;
        // A load counts as finished only when exactly `pages` PageView controls are in the panel;
        // a different count times out.
        Until(() => panel.GetVisualDescendants().OfType<PageView>().Count() == pages);
        return window;
    }

    private static T Named<T>(Window window, string name) where T : Control => window.FindControl<T>(name)!;

    /// <summary>A press and release of the left button in the middle of <paramref name="control"/>.</summary>
    private static void Click(Window window, Control control, RawInputModifiers modifiers = RawInputModifiers.None)
    {
        // Until a control is laid out its width is zero, and the computed midpoint would land at
        // its corner rather than on it.
        Until(() => control.Bounds.Width > 0);
        var at = control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), window)!.Value;
        window.MouseDown(at, MouseButton.Left, modifiers);
        window.MouseUp(at, MouseButton.Left, modifiers);
        // Running pending jobs lets click handlers finish, so an assertion on status text right
        // after a click sees their result.
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>A button by its words (a dialog's) or its name (a panel's icon buttons).</summary>
    private static void Press(Visual within, string name) => within.GetVisualDescendants().OfType<Button>()
        .First(b => Equals(b.Content, name) || AutomationProperties.GetName(b) == name)
        .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>A press at the first point (in PDF points from the top left) of <paramref name="page"/>, moves through the rest, a release at the last.</summary>
    private static void Drag(Window window, PageView page, params (double X, double Y)[] points)
    {
        // PDF points become overlay pixels by scaling with the shown size; a 612-point-wide page
        // shown 918 pixels wide maps x = 73 to 73 / 612 × 918 = 109.5.
        Point At((double X, double Y) p) => page.Overlay.TranslatePoint(
            new Point(p.X / page.WidthPoints * page.ShownSize.Width, p.Y / page.HeightPoints * page.ShownSize.Height), window)!.Value;
        window.MouseDown(At(points[0]), MouseButton.Left);
        // Moves carry the left-button modifier so the window treats them as a drag. A single point
        // gives a press and release in one place, which the note tool uses.
        foreach (var point in points.Skip(1)) window.MouseMove(At(point), RawInputModifiers.LeftMouseButton);
        window.MouseUp(At(points[^1]), MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>The dialog of that kind the window opened, once it's up.</summary>
    private static T DialogOf<T>(Window window) where T : Window
    {
        T? dialog = null;
        // The lambda stores the match as it searches, so the dialog found on the successful check
        // is the one returned.
        Until(() => (dialog = window.OwnedWindows.OfType<T>().FirstOrDefault()) is not null);
        return dialog!;
    }

    /// <summary>Types into a dialog's text box and presses its OK.</summary>
    private static void Answer(Window window, string text)
    {
        var dialog = DialogOf<TextPromptDialog>(window);
        // Single throws unless the prompt holds exactly one text box.
        dialog.GetVisualDescendants().OfType<TextBox>().Single().Text = text;
        Press(dialog, "OK");
        // Waiting for the dialog to leave OwnedWindows keeps a later DialogOf call from finding
        // this closed dialog.
        Until(() => !window.OwnedWindows.Contains(dialog));
    }

    private static void Save(Window window)
    {
        // Ctrl+S goes through the window's key handling; the wait then requires status text
        // starting with "Saved".
        window.KeyPress(Key.S, RawInputModifiers.Control, PhysicalKey.S, "s");
        Until(() => Named<TextBlock>(window, "StatusText").Text!.StartsWith("Saved"));
    }

    /// <summary>What the command line says of a PDF.</summary>
    private static string Cli(params string[] args)
    {
        var output = new StringWriter();
        // A non-zero exit code fails the test before the captured output is read.
        Assert.Equal(0, cli::NorroNix.Cli.Cli.Run(args, output));
        return output.ToString();
    }

    [AvaloniaFact]
    public void EditTextChangesAParagraphAndSaysWhyATurnedOneCant()
    {
        // Two text objects: the first Tm is an identity matrix placing text at (72, 720); the
        // second, 0 1 -1 0, turns its text a quarter turn, which the editor reports as not
        // editable.
        const string content = "BT /F1 24 Tf 1 0 0 1 72 720 Tm (Straight words) Tj 0 1 -1 0 300 300 Tm (Turned words) Tj ET";
        // /Length uses the string's length, which equals its byte count only because the content
        // is ASCII.
        var path = TestPdf.Write(TestPdf.Build([
            "<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [4 0 R] /Count 1 >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /Font << /F1 3 0 R >> >> /Contents 5 0 R >>",
            $"<< /Length {content.Length} >>\nstream\n{content}\nendstream"]));
        var window = Open(path, 1);
        Click(window, Named<ToggleButton>(window, "EditTextToggle"));
        var page = Named<StackPanel>(window, "PagesPanel");
        List<ParagraphOutline> outlines = [];
        // The list is refreshed on each check, so once two outlines exist the latest snapshot is
        // kept for the clicks below.
        Until(() => (outlines = page.GetVisualDescendants().OfType<ParagraphOutline>().ToList()).Count == 2);

        var turned = outlines.Single(o => AutomationProperties.GetName(o)!.StartsWith("Can't edit"));
        Click(window, turned);
        // Clicking the turned paragraph opens no editor; the refusal, mentioning "turned", appears
        // in the status text.
        Assert.Contains("turned", Named<TextBlock>(window, "StatusText").Text);

        Click(window, outlines.Single(o => o != turned));
        var edit = Named<StackPanel>(window, "EditContent");
        var box = edit.GetVisualDescendants().OfType<TextBox>().Single();
        Assert.Equal("Straight words", box.Text);
        box.Text = "Goodbye planet";
        // Apply is pressed only after the "Shown on the page" preview appears, which shows the
        // edit was taken in.
        Until(() => edit.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text?.StartsWith("Shown on the page") == true));
        Press(edit, "Apply");
        Until(() => Named<TextBlock>(window, "StatusText").Text!.StartsWith("Paragraph changed"));
        Save(window);
        window.Close();

        // Reading the saved file back through the command line confirms the change was written,
        // not just shown.
        var text = Cli("text", path);
        Assert.Contains("Goodbye planet", text);
        Assert.DoesNotContain("Straight", text);
    }

    [AvaloniaFact]
    public void OrganizePagesSelectsTurnsDeletesInsertsMovesExtractsAndSplits()
    {
        var folder = Directory.CreateTempSubdirectory("norronix-organize").FullName;
        var path = TestPdf.Write(TestPdf.Pages("Alpha", "Bravo", "Charlie"), folder);
        var other = Path.Combine(folder, "other.pdf");
        File.WriteAllBytes(other, TestPdf.Pages("Delta", "Echo"));
        var window = Open(path, 3);
        Click(window, Named<ToggleButton>(window, "OrganizeToggle"));
        var grid = Named<WrapPanel>(window, "OrganizeGrid");
        var status = Named<TextBlock>(window, "OrganizeStatus");
        OrganizeTile Tile(int index) => grid.Children.OfType<OrganizeTile>().ElementAt(index);
        void Bar(string button) => Named<Button>(window, button).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Until(() => grid.Children.Count == 3 && Tile(2).Bounds.Width > 0);

        // Shift-click extends from Alpha to Charlie, selecting all three; Ctrl-click then toggles
        // Bravo off, leaving Alpha and Charlie.
        Click(window, Tile(0));
        Click(window, Tile(2), RawInputModifiers.Shift);
        Assert.Equal("3 pages selected", status.Text);
        Click(window, Tile(1), RawInputModifiers.Control);
        Assert.Equal("2 pages selected", status.Text);
        Bar("OrganizeRotateRightButton");      // Alpha and Charlie turned right
        // A plain click replaces the selection with Alpha alone, so only Alpha turns back.
        Click(window, Tile(0));
        Bar("OrganizeRotateLeftButton");       // Alpha back upright
        Click(window, Tile(1));
        Bar("OrganizeDeleteButton");           // Alpha, Charlie
        Until(() => grid.Children.Count == 2);
        Bar("OrganizeBlankButton");            // Alpha, Charlie, blank
        Until(() => grid.Children.Count == 3);
        // The answer is queued before Insert so the picker supplies other.pdf, whose two pages end
        // up after the blank.
        Pickers.Answers.Enqueue(other);
        Bar("OrganizeInsertButton");           // Alpha, Charlie, blank, Delta, Echo
        Until(() => grid.Children.Count == 5 && Tile(4).Bounds.Width > 0);

        // Delta and Echo, still selected, dragged to the front.
        var from = Tile(4).TranslatePoint(new Point(Tile(4).Bounds.Width / 2, Tile(4).Bounds.Height / 2), window)!.Value;
        // The drop point is 4 pixels in from the first tile's left edge, so Delta and Echo (pages
        // 4-5) land before page 1.
        var to = Tile(0).TranslatePoint(new Point(4, Tile(0).Bounds.Height / 2), window)!.Value;
        window.MouseDown(from, MouseButton.Left);
        // The press becomes a drag in two moves: a short step left, then the jump to the drop
        // point.
        window.MouseMove(from + new Point(-20, 0), RawInputModifiers.LeftMouseButton);
        window.MouseMove(to, RawInputModifiers.LeftMouseButton);
        window.MouseUp(to, MouseButton.Left);
        Until(() => Named<TextBlock>(window, "StatusText").Text!.StartsWith("Moved pages 4-5 to pages 1-2"));

        var extracted = Path.Combine(folder, "extracted.pdf");
        Pickers.Answers.Enqueue(extracted);
        Bar("OrganizeExtractButton");
        Until(() => File.Exists(extracted));
        // Delta and Echo are still selected after the move, so Extract writes just those two
        // pages.
        Assert.Matches("(?s)Delta.*Echo", Cli("text", extracted));

        var parts = Directory.CreateDirectory(Path.Combine(folder, "parts")).FullName;
        Bar("OrganizeSplitButton");
        var split = DialogOf<SplitDialog>(window);
        // With one page per file, the five pages give five files in the chosen folder.
        split.GetVisualDescendants().OfType<RadioButton>().First(r => Equals(r.Content, "Every page as its own file")).IsChecked = true;
        Pickers.Answers.Enqueue(parts);
        Press(split, "Choose a folder and split");
        Until(() => Directory.GetFiles(parts).Length == 5);

        Bar("OrganizeDoneButton");
        // Done returns to the page view, which must then show all five pages before saving.
        Assert.True(Named<ScrollViewer>(window, "PagesScroller").IsVisible);
        Until(() => Named<StackPanel>(window, "PagesPanel").GetVisualDescendants().OfType<PageView>().Count() == 5);
        Save(window);
        window.Close();

        var text = Cli("text", path);
        Assert.Matches("(?s)Delta.*Echo.*Alpha.*Charlie", text);
        Assert.DoesNotContain("Bravo", text);
        using var saved = PdfDocument.Open(path).Document!;
        Assert.Equal(5, saved.PageCount);
        // Page indices here count from zero: Delta, Echo, Alpha, Charlie, blank, so index 2 is
        // Alpha back at 612 × 792 and index 3 is Charlie turned to 792 × 612.
        Assert.Equal((612, 792), saved.GetPageSize(2));   // Alpha, turned right then left
        Assert.Equal((792, 612), saved.GetPageSize(3));   // Charlie, turned right
    }

    [AvaloniaFact]
    public void CombineFilesAddsReordersRemovesAndWritesTheirPagesInOrder()
    {
        var folder = Directory.CreateTempSubdirectory("norronix-combine").FullName;
        string Pdf(string name, params string[] pages)
        {
            var path = Path.Combine(folder, name);
            File.WriteAllBytes(path, TestPdf.Pages(pages));
            return path;
        }
        var (a, b, c) = (Pdf("a.pdf", "Alpha"), Pdf("b.pdf", "Bravo one", "Bravo two"), Pdf("c.pdf", "Charlie"));
        var combined = Path.Combine(folder, "combined.pdf");
        var window = Start();
        // Combining needs no open document, so the window is only started.
        Press(Named<StackPanel>(window, "ToolList"), "Combine files");
        var dialog = DialogOf<CombineDialog>(window);
        Pickers.Answers.Enqueue(a);
        Press(dialog, "Add files");
        var dropped = new DataObject();
        // b.pdf and c.pdf arrive as dropped files, going through enter, over and drop in that
        // order as a real drag does, after a.pdf came from the picker.
        dropped.Set(DataFormats.Files, new[] { Pickers.File(b), Pickers.File(c) });
        foreach (var step in new[] { RawDragEventType.DragEnter, RawDragEventType.DragOver, RawDragEventType.Drop })
            dialog.DragDrop(new Point(50, 50), step, dropped, DragDropEffects.Copy);
        Until(() => dialog.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == "3 files, combined in this order."));
        // From a, b, c, moving c up gives a, c, b, and removing a leaves c then b: three pages in
        // all.
        Press(dialog, "Move c.pdf up");
        Press(dialog, "Remove a.pdf");

        Pickers.Answers.Enqueue(combined);
        Press(dialog, "Combine");
        Until(() => Named<TextBlock>(window, "StatusText").Text!.StartsWith("Combined 2 files (3 pages)"));
        window.Close();

        var text = Cli("text", combined);
        Assert.Matches("(?s)Charlie.*Bravo one.*Bravo two", text);
        Assert.DoesNotContain("Alpha", text);
    }

    [AvaloniaFact]
    public void CommentsMarkWordsAddANoteAndADrawingInColourAndThePanelEditsAndDeletes()
    {
        var path = TestPdf.Write(TestPdf.Pages("Highlight these words\nUnderline that line\nStrike this line out"));
        var window = Open(path, 1);
        Press(Named<StackPanel>(window, "ToolList"), "Add comments");
        var page = Named<StackPanel>(window, "PagesPanel").GetVisualDescendants().OfType<PageView>().Single();
        var panel = Named<StackPanel>(window, "CommentsContent");
        var status = Named<TextBlock>(window, "StatusText");
        void Tool(string name) => Click(window, Named<ToggleButton>(window, name));
        // Dragging waits until the comment bar is up and the page has rendered pixels.
        Until(() => Named<Border>(window, "CommentsBar").IsVisible && page.HasPixels);

        // Lines of 24-point text with baselines 72, 102 and 132 points from the top, from 72 points in.
        Drag(window, page, (73, 64), (330, 64));
        Until(() => status.Text!.StartsWith("Highlighted"));
        Tool("CommentUnderlineButton");
        Drag(window, page, (73, 94), (330, 94));
        Until(() => status.Text!.StartsWith("Underlined"));
        Tool("CommentStrikeButton");
        // The red swatch is chosen before the strike-out, so that comment carries the colour
        // checked at the end.
        Press(Named<StackPanel>(window, "CommentColors"), "Red comments");
        Drag(window, page, (73, 124), (330, 124));
        Until(() => status.Text!.StartsWith("Struck out"));
        Tool("CommentNoteButton");
        // A single-point press places the note, then the text prompt supplies its words.
        Drag(window, page, (400, 400));
        Answer(window, "Check this please");
        Until(() => status.Text!.StartsWith("Sticky note added"));
        Tool("CommentDrawButton");
        // Four points make a zigzag stroke.
        Drag(window, page, (100, 500), (150, 540), (200, 500), (250, 540));
        Until(() => status.Text!.StartsWith("Drawing added"));

        // The panel heading counts the five comments before the edit and delete.
        Until(() => panel.Children.OfType<TextBlock>().FirstOrDefault()?.Text == "COMMENTS (5)");
        Press(panel, "Edit note (Note, page 1)");
        Answer(window, "Changed note");
        Until(() => status.Text!.StartsWith("Note changed"));
        Press(panel, "Delete (Underline, page 1)");
        Until(() => panel.Children.OfType<TextBlock>().FirstOrDefault()?.Text == "COMMENTS (4)");
        Save(window);
        window.Close();

        var listed = Cli("comments", path);
        // "Changed note" shows the edited text was saved. "Underline" being absent shows the
        // delete stuck.
        foreach (var kind in new[] { "Highlight", "Strikethrough", "Note", "Drawing", "Changed note" }) Assert.Contains(kind, listed);
        Assert.DoesNotContain("Underline", listed);
        using var saved = PdfDocument.Open(path).Document!;
        Assert.Equal(new InkColor(224, 52, 61), saved.Comments().Single(c => c.KindName == "Strikethrough").Color);
    }

    [AvaloniaFact]
    public void ProtectWritesACopyThatAsksForThePasswordAndOffersACopyWithoutIt()
    {
        var path = TestPdf.Write(TestPdf.Pages("Private words"));
        // ChangeExtension replaces ".pdf", so x.pdf gives x.locked.pdf and x.unlocked.pdf beside
        // it.
        var (locked, unlocked) = (Path.ChangeExtension(path, ".locked.pdf"), Path.ChangeExtension(path, ".unlocked.pdf"));
        var window = Open(path, 1);
        var status = Named<TextBlock>(window, "StatusText");
        var tools = Named<StackPanel>(window, "ToolList");
        Press(tools, "Protect a PDF");
        var protect = DialogOf<ProtectDialog>(window);
        // Every text box in the dialog gets the same password.
        foreach (var box in protect.GetVisualDescendants().OfType<TextBox>()) box.Text = "open sesame 42";
        Pickers.Answers.Enqueue(locked);
        Press(protect, "Save protected copy…");
        Until(() => status.Text!.StartsWith("Saved a password-protected copy"));
        // The locked copy is checked both ways: opening without a password reports NeedsPassword,
        // and the command line reads it with one.
        Assert.Equal(OpenStatus.NeedsPassword, PdfDocument.Open(locked).Status);
        Assert.Contains("Private words", Cli("text", locked, "--password", "open sesame 42"));

        // Reopening in the same window must route through the password view before the document
        // shows.
        window.OpenOnStartup(locked);
        Until(() => Named<Grid>(window, "PasswordView").IsVisible);
        Named<TextBox>(window, "PasswordBox").Text = "open sesame 42";
        Press(Named<Grid>(window, "PasswordView"), "Open");
        Until(() => Named<Control>(window, "DocumentView").IsVisible);
        Press(tools, "Protect a PDF");
        Pickers.Answers.Enqueue(unlocked);
        // With a password-opened document, Protect shows a different dialog offering an
        // unprotected copy.
        Press(DialogOf<Dialog>(window), "Save a copy without the password");
        Until(() => status.Text == "Saved " + Path.GetFileName(unlocked) + ", which opens without a password.");
        window.Close();

        Assert.Contains("Private words", Cli("text", unlocked));
    }

    [AvaloniaFact]
    public void RedactMarksAnAreaSelectedWordsAndFoundWordsAndApplyRemovesThem()
    {
        var path = TestPdf.Write(TestPdf.Pages("Secret word is banana\nPublic line stays\nAccount 12345 is private", "Page two has banana too"));
        var window = Open(path, 2);
        var status = Named<TextBlock>(window, "StatusText");
        var page = Named<StackPanel>(window, "PagesPanel").GetVisualDescendants().OfType<PageView>().First();
        Press(Named<StackPanel>(window, "ToolList"), "Redact a PDF");
        Until(() => Named<Border>(window, "RedactBar").IsVisible && page.HasPixels);

        // Lines of 24-point text with baselines 72 and 132 points from the top, from 72 points in.
        Click(window, Named<ToggleButton>(window, "RedactAreaButton"));
        // The box runs from (66, 46) to (156, 80), around "Secret" on the line whose baseline is
        // 72 points down.
        Drag(window, page, (66, 46), (110, 60), (156, 80));                  // a box over "Secret"
        Click(window, Named<ToggleButton>(window, "RedactTextButton"));
        // Selecting along the third line at y = 124 covers "12345".
        Drag(window, page, (168, 124), (200, 124), (229, 124));              // "12345" selected
        Click(window, Named<Button>(window, "RedactFindButton"));
        Answer(window, "banana");
        // "banana" appears once on each page, so the search marks two places, bringing the list to
        // four: the area, the selection and the two finds.
        Until(() => status.Text!.StartsWith("Marked 2 places"));
        Assert.Contains(Named<StackPanel>(window, "RedactContent").Children.OfType<TextBlock>(), t => t.Text == "MARKED FOR REDACTION (4)");

        Click(window, Named<Button>(window, "RedactApplyButton"));
        // Redaction goes through a confirming dialog; the status then reports both pages changed.
        Press(DialogOf<Dialog>(window), "Black out for good");
        Until(() => status.Text!.StartsWith("Redacted 2 pages"));
        Save(window);
        window.Close();

        var text = Cli("text", path);
        // The saved text must lack every marked word: the area, the selection and both finds.
        foreach (var gone in new[] { "Secret", "12345", "banana" }) Assert.DoesNotContain(gone, text);
    }
}
