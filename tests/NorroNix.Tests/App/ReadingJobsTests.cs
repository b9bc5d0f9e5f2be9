/*
 * Drives the main window headlessly through reading tasks, one test per task. Each test builds a
 * PDF, opens it in a new MainWindow and acts through raised routed events and headless key and
 * mouse input, then asserts on named controls, window titles, the clipboard or the saved file.
 * Controls are found by name, and buttons by their text or automation name; dialogs are found as
 * windows owned by the main window. WaitFor, from AppStartTests, waits on a condition for work
 * that finishes later, and where the UI settles at once the tests run the dispatcher's queued jobs
 * instead. Tests that answer file pickers call Pickers.Use first and queue answers before the
 * click that opens a picker.
 */
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using NorroNix.App;
using NorroNix.Engine;
using NorroNix.Licensing;
using static NorroNix.Tests.App.AppStartTests;

namespace NorroNix.Tests.App;

/// <summary>Reading a PDF in the app: home, opening, the viewer, find, copy, saving, About, licence, Ask, Print.</summary>
[Collection("Environment")]
public sealed class ReadingJobsTests
{
    /// <summary>
    /// Page texts for Book, one string per page. Ignoring case, "hello" occurs twice on page 1,
    /// once as "HELLO" on page 2, not at all on page 3 and once on page 4, which gives the find
    /// test 4 matches; with case matched there are 3.
    /// </summary>
    private static readonly string[] Texts =
        ["Alpha page one\nhello World hello", "Beta page two\nHELLO again", "Gamma page three\nno match", "Delta page four\nhello end"];

    /// <summary>Four pages with a bookmark to each ("Chapter 1" to "Chapter 4").</summary>
    private static string Book()
    {
        // Item i is object 13 + i under the outline root at 12, with Prev 12 + i and Next 14 + i.
        // For example, Chapter 2 (i = 1) is object 14 with Prev 13, Next 15 and a destination of
        // object 4 + 2·1 = 6. The first item gets no Prev and the last no Next.
        var outline = Enumerable.Range(0, 4).Select(i =>
            $"<< /Title (Chapter {i + 1}) /Parent 12 0 R {(i > 0 ? $"/Prev {12 + i} 0 R" : "")} {(i < 3 ? $"/Next {14 + i} 0 R" : "")} /Dest [{4 + 2 * i} 0 R /XYZ 0 792 0] >>");
        // The root's /First 13, /Last 16 and /Count 4 have to agree with the item numbering built
        // above, and the catalog gains /Outlines 12 0 R so the bookmarks are found.
        return TestPdf.Write(TestPdf.Pages(Texts, "/Outlines 12 0 R", "",
            ["<< /Type /Outlines /First 13 0 R /Last 16 0 R /Count 4 >>", .. outline]));
    }

    /// <summary>
    /// Opens path as a start-up file. It returns only once the document view is visible, at least
    /// one page view exists and the first page is placed in the window (TranslatePoint gives null
    /// until it shares a visual root with it). It then runs pending jobs so layout has settled
    /// before the caller clicks or translates points.
    /// </summary>
    private static MainWindow Open(string path)
    {
        var window = new MainWindow();
        window.Show();
        window.OpenOnStartup(path);
        WaitFor(() => window.FindControl<Control>("DocumentView")!.IsVisible && Pages(window).Count > 0
                      && Pages(window)[0].TranslatePoint(default, window) is not null);
        Dispatcher.UIThread.RunJobs();
        return window;
    }

    private static T Get<T>(Window window, string name) where T : Control => window.FindControl<T>(name)!;
    private static List<PageView> Pages(Window window) => Get<StackPanel>(window, "PagesPanel").GetLogicalDescendants().OfType<PageView>().ToList();
    /// <summary>
    /// Raises Click straight on the button, with no pointer input, so its handlers start on the
    /// test thread; work they start asynchronously still needs a wait.
    /// </summary>
    private static void Click(Control button) => button.RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
    /// <summary>
    /// Only a KeyDown on the target, with no KeyUp or text input; this is enough for handlers that
    /// look at Key.
    /// </summary>
    private static void Key(Control target, Key key) => target.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = key });
    /// <summary>
    /// Matches on string content or automation name; First throws when nothing under root matches,
    /// which fails the test.
    /// </summary>
    private static Avalonia.Controls.Button Button(ILogical root, string text) => root.GetLogicalDescendants().OfType<Avalonia.Controls.Button>()
        .First(b => b.Content as string == text || Avalonia.Automation.AutomationProperties.GetName(b) == text);

    /// <summary>
    /// Reads a private instance field by reflection to inspect page state with no public accessor;
    /// a wrong name fails with a null reference.
    /// </summary>
    private static object? Field(object owner, string name) =>
        owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(owner);

    /// <summary>
    /// Waits for at least one owned window and returns the last one in OwnedWindows.
    /// </summary>
    private static Window Dialog(Window owner)
    {
        WaitFor(() => owner.OwnedWindows.Count > 0);
        return owner.OwnedWindows[^1];
    }

    /// <summary>
    /// The current page as the page-number box shows it, counting from 1.
    /// </summary>
    private static string Page(Window window) => Get<TextBox>(window, "PageNumberBox").Text!;

    [AvaloniaFact]
    public void HomeListsToolsByTabSearchesThemAndRunsTheChosenOne()
    {
        var window = Open(Book());
        Click(Get<Avalonia.Controls.Button>(window, "HomeButton"));
        var list = Get<StackPanel>(window, "ToolList");
        string[] Listed() => list.Children.Select(b => Avalonia.Automation.AutomationProperties.GetName(b)!).ToArray();

        // The E-Sign tab narrows the list to its four tools in this order; All tools resets the
        // tab filter before the search is tried.
        Click(Button(Get<WrapPanel>(window, "TabsPanel"), "E-Sign"));
        Assert.Equal(["Fill & Sign", "Prepare a form", "Add a stamp", "Use a certificate"], Listed());
        Click(Button(Get<WrapPanel>(window, "TabsPanel"), "All tools"));

        var search = Get<TextBox>(window, "SearchBox");
        // A query that matches no tool empties the list and shows the no-tools text. Escape then
        // clears the search, and every tool in Tools.All is listed again.
        search.Text = "zzqq";
        Dispatcher.UIThread.RunJobs();
        Assert.Empty(Listed());
        Assert.True(Get<Control>(window, "NoToolsText").IsVisible);
        Key(search, Avalonia.Input.Key.Escape);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(Tools.All.Count, Listed().Length);

        // A partial word leaves one tool, and Enter runs that single listed tool: its panel opens
        // while the document stays shown.
        search.Text = "accessib";
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(["Check accessibility"], Listed());
        Key(search, Avalonia.Input.Key.Enter);
        WaitFor(() => Get<Control>(window, "AccessibilityPanel").IsVisible);
        Assert.True(Get<Control>(window, "DocumentView").IsVisible);

        Click(Get<Avalonia.Controls.Button>(window, "HomeButton"));
        // Cards on the home page run tools as well; Organize pages shows the organize bar.
        Click(Button(Get<WrapPanel>(window, "CardsPanel"), "Organize pages"));
        WaitFor(() => Get<Control>(window, "OrganizeBar").IsVisible);
        window.Close();
    }

    /// <summary>A dropped file opens; it is then a recent file after a restart, and opens from there; a pinned folder lists it.</summary>
    [AvaloniaFact]
    public void OpensByDropRecentFilesAndPinnedFolders()
    {
        var path = Book();
        // Use also clears queued answers, so the path has to be queued after it and before the
        // Open click.
        Pickers.Use();
        var window = new MainWindow();
        window.Show();
        Pickers.Answers.Enqueue(path);
        Click(Get<Avalonia.Controls.Button>(window, "OpenButton"));
        WaitFor(() => Get<Control>(window, "DocumentView").IsVisible);
        Click(Get<Avalonia.Controls.Button>(window, "HomeButton"));
#pragma warning disable CS0618 // the path of a dropped file, as the desktop hands it over
        var data = new DataObject();
        data.Set(DataFormats.FileNames, new[] { path });
#pragma warning restore CS0618
        // The drop is raised on the window itself, with no pointer position, while the home page
        // is showing.
        window.RaiseEvent(new DragEventArgs(DragDrop.DropEvent, data, window, default, KeyModifiers.None));
        WaitFor(() => Get<Control>(window, "DocumentView").IsVisible);
        window.Close();

        // A new window is a restart: the list is read back from the per-user folder.
        window = new MainWindow();
        window.Show();
        // Recent entries carry the full file path as their tooltip, which is how this file's entry
        // is told apart from the others.
        Click(Get<StackPanel>(window, "RecentList").Children.OfType<Avalonia.Controls.Button>().First(b => ToolTip.GetTip(b) as string == path));
        WaitFor(() => Get<Control>(window, "DocumentView").IsVisible);
        Click(Get<Avalonia.Controls.Button>(window, "HomeButton"));

        var folder = Path.GetDirectoryName(path)!;
        // The folder picker takes the queued directory. The pinned card then shows the folder path
        // as text and lists this file as a button whose tooltip is the file path.
        Pickers.Answers.Enqueue(folder);
        Click(Get<Avalonia.Controls.Button>(window, "PinFolderButton"));
        WaitFor(() => Get<WrapPanel>(window, "PinnedPanel").GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == folder));
        var card = Get<WrapPanel>(window, "PinnedPanel").Children.Cast<Control>()
            .First(c => c.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == folder));
        Click(card.GetLogicalDescendants().OfType<Avalonia.Controls.Button>().First(b => ToolTip.GetTip(b) as string == path));
        WaitFor(() => Get<Control>(window, "DocumentView").IsVisible);
        Click(Get<Avalonia.Controls.Button>(window, "HomeButton"));
        // Unpinning takes the card away at once, so the assertion needs no wait.
        Click(card.GetLogicalDescendants().OfType<Avalonia.Controls.Button>().First(b => ToolTip.GetTip(b) as string == "Unpin this folder"));
        Assert.DoesNotContain(Get<WrapPanel>(window, "PinnedPanel").GetLogicalDescendants().OfType<TextBlock>(), t => t.Text == folder);
        window.Close();
    }

    [AvaloniaFact]
    public void AsksForThePasswordAndTurnsAwayWhatIsNotAPdf()
    {
        // Book is opened through the engine only to write a password-protected copy into a new
        // temp folder; the plain document is disposed once the copy is written.
        var plain = PdfDocument.Open(Book(), null).Document!;
        var locked = Path.Combine(Directory.CreateTempSubdirectory("norronix").FullName, "locked.pdf");
        File.WriteAllBytes(locked, plain.ProtectedCopy("pw").Bytes);
        plain.Dispose();

        var window = new MainWindow();
        window.Show();
        window.OpenOnStartup(locked);
        WaitFor(() => Get<Control>(window, "PasswordView").IsVisible);
        // A wrong password keeps the password view and shows the error; the right one then opens
        // the document.
        Get<TextBox>(window, "PasswordBox").Text = "wrong";
        Click(Get<Avalonia.Controls.Button>(window, "PasswordOpenButton"));
        var error = Get<TextBlock>(window, "PasswordError");
        WaitFor(() => error.IsVisible);
        Assert.Equal("That password isn't right. Check it and try again.", error.Text);
        Get<TextBox>(window, "PasswordBox").Text = "pw";
        Click(Get<Avalonia.Controls.Button>(window, "PasswordOpenButton"));
        WaitFor(() => Get<Control>(window, "DocumentView").IsVisible);

        // A file with a .pdf name but plain-text content is turned away in the message bar, with
        // the file name in front of the message.
        var notes = Path.Combine(Path.GetDirectoryName(locked)!, "notes.pdf");
        File.WriteAllText(notes, "not a pdf");
        window.OpenOnStartup(notes);
        WaitFor(() => Get<Control>(window, "MessageBar").IsVisible);
        Assert.Equal("notes.pdf: This file isn't a PDF, or it's too damaged to open.", Get<TextBlock>(window, "MessageText").Text);
        window.Close();
    }

    /// <summary>A PDF opened while another's pages are still being drawn gets its own pages and thumbnails drawn.</summary>
    [AvaloniaFact]
    public void OpeningAnotherPdfWhileDrawingDrawsTheNewOne()
    {
        // Four pages that take a while to draw, each crossed by many lines.
        var lines = string.Concat(Enumerable.Repeat("0 0 m 612 792 l 612 0 m 0 792 l S ", 3000));
        // Catalog 1, page tree 2, one content stream 3 and four pages (4 to 7) that all draw it.
        // The stream repeats two diagonals 3000 times, so each page is slow to render.
        var slow = TestPdf.Write(TestPdf.Build(["<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [4 0 R 5 0 R 6 0 R 7 0 R] /Count 4 >>",
            $"<< /Length {lines.Length} >>\nstream\n{lines}\nendstream",
            .. Enumerable.Repeat("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Contents 3 0 R >>", 4)]));
        var window = new MainWindow();
        window.Show();
        window.OpenOnStartup(slow);
        // Waiting for the first page's progress message makes the second open happen while drawing
        // is still under way.
        WaitFor(() => Get<Control>(window, "ProgressPanel").IsVisible && Get<TextBlock>(window, "ProgressText").Text == "Drawing page 1 of 4");
        window.OpenOnStartup(TestPdf.Write(TestPdf.Pages("Other")));
        // The list pattern needs exactly one page view, and it must have pixels; the thumbnail
        // panel needs exactly one image, and it must have a source. Pages or thumbnails left over
        // from the four-page document would fail both checks.
        WaitFor(() => Pages(window) is [{ HasPixels: true }]
                      && Get<StackPanel>(window, "ThumbnailPanel").GetLogicalDescendants().OfType<Image>().Single().Source is not null);
        window.Close();
    }

    [AvaloniaFact]
    public void ViewerPagesZoomsAndGoesToThumbnailsAndBookmarks()
    {
        var window = Open(Book());
        Assert.True(Get<Avalonia.Controls.Button>(window, "NextPageButton").IsEnabled);
        Click(Get<Avalonia.Controls.Button>(window, "NextPageButton"));
        Assert.Equal("2", Page(window));
        Click(Get<Avalonia.Controls.Button>(window, "PrevPageButton"));
        Assert.Equal("1", Page(window));
        Get<TextBox>(window, "PageNumberBox").Text = "3";
        Key(Get<TextBox>(window, "PageNumberBox"), Avalonia.Input.Key.Enter);
        Assert.Equal("3", Page(window));
        // Thumbnails and bookmarks are buttons in page order: thumbnail child 3 is page 4, and
        // bookmark child 1 is Chapter 2, whose destination is page 2.
        Click((Avalonia.Controls.Button)Get<StackPanel>(window, "ThumbnailPanel").Children[3]);
        Assert.Equal("4", Page(window));
        Click((Avalonia.Controls.Button)Get<StackPanel>(window, "BookmarkPanel").Children[1]);
        Assert.Equal("2", Page(window));

        var zoom = Get<ComboBox>(window, "ZoomBox");
        var page = Pages(window)[0];
        // 816 is the 612 pt page width at 96 px per 72 pt, so at 150% the page is 1224 px wide.
        zoom.SelectedItem = "150%";
        Assert.Equal(816 * 1.5, page.Width, 1);
        // From 150%, Zoom in gives 200%; two steps out then give 150% and then 125%.
        Click(Get<Avalonia.Controls.Button>(window, "ZoomInButton"));
        Assert.Equal("200%", zoom.SelectedItem);
        Click(Get<Avalonia.Controls.Button>(window, "ZoomOutButton"));
        Click(Get<Avalonia.Controls.Button>(window, "ZoomOutButton"));
        Assert.Equal("125%", zoom.SelectedItem);
        // Fit page keeps the whole page inside the viewport; Fit width brings the page width to
        // within 100 px of the viewport width.
        zoom.SelectedItem = "Fit page";
        var viewport = Get<ScrollViewer>(window, "PagesScroller").Viewport;
        Assert.True(page.Height <= viewport.Height && page.Width < viewport.Width);
        zoom.SelectedItem = "Fit width";
        Assert.True(page.Width > viewport.Width - 100);

        // Two-page view wraps pages in row panels, and the first row holds pages 1 and 2.
        Get<ToggleButton>(window, "TwoPageToggle").IsChecked = true;
        Assert.Equal(2, ((StackPanel)Get<StackPanel>(window, "PagesPanel").Children[0]).Children.Count);
        window.Close();
    }

    [AvaloniaFact]
    public void FindCountsHighlightsStepsAndMatchesCase()
    {
        var window = Open(Book());
        window.KeyPress(Avalonia.Input.Key.F, RawInputModifiers.Control, PhysicalKey.F, "f");
        Assert.True(Get<Control>(window, "FindBar").IsVisible);
        var status = Get<TextBlock>(window, "FindStatus");
        Get<TextBox>(window, "FindBox").Text = "hello";
        Key(Get<TextBox>(window, "FindBox"), Avalonia.Input.Key.Enter);
        // Enter searches ignoring case: 2 + 1 + 0 + 1 = 4 matches, and the first one becomes
        // current.
        WaitFor(() => status.Text == "1 of 4");
        Assert.Equal([2, 1, 0, 1], Pages(window).Select(p => ((IReadOnlyList<PageRect>)Field(p, "_matchRects")!).Count));
        // Two Next steps from match 1 reach match 3, the first match on page 2, so the view moves
        // to page 2. Prev then goes back to match 2, the second match on page 1.
        Click(Get<Avalonia.Controls.Button>(window, "FindNextButton"));
        Click(Get<Avalonia.Controls.Button>(window, "FindNextButton"));
        Assert.Equal("3 of 4", status.Text);
        Assert.Equal("2", Page(window));
        Click(Get<Avalonia.Controls.Button>(window, "FindPrevButton"));
        Assert.Equal("2 of 4", status.Text);
        // Matching case drops page 2's "HELLO", so the total falls to 3.
        Get<CheckBox>(window, "MatchCaseBox").IsChecked = true;
        WaitFor(() => status.Text?.EndsWith("of 3") == true);
        window.Close();
    }

    [AvaloniaFact]
    public async Task SelectedWordsAreCopied()
    {
        var window = Open(Book());
        var page = Pages(window)[0];
        // "Alpha page one" runs from x = 72 pt on the line at y = 720 pt (24 pt type), of 612 x 792.
        Point At(double x, double y) => page.Overlay.TranslatePoint(new Point(page.ShownSize.Width * x / 612, page.ShownSize.Height * (792 - y) / 792), window)!.Value;
        // Points are in PDF units with y growing upward. With the page shown at 816 × 1056, At(74,
        // 728) is x = 816·74/612 ≈ 98.7 and y = 1056·(792 − 728)/792 ≈ 85.3 on the overlay.
        window.MouseDown(At(74, 728), MouseButton.Left);
        // The press at 74 pt falls just past the line's 72 pt start; moving through a midpoint
        // before the release drags a selection across the line.
        window.MouseMove(At(150, 728));
        window.MouseMove(At(230, 728));
        window.MouseUp(At(230, 728), MouseButton.Left);
        // Ctrl+C copies the selection, and the status is awaited before the clipboard is read.
        window.KeyPress(Avalonia.Input.Key.C, RawInputModifiers.Control, PhysicalKey.C, "c");
        WaitFor(() => Get<TextBlock>(window, "StatusText").Text!.StartsWith("Copied"));
        Assert.Equal("Alpha page one", await window.Clipboard!.GetTextAsync());
        window.Close();
    }

    [AvaloniaFact]
    public void SavesSavesAsUndoesAndAsksBeforeClosingAChange()
    {
        var path = Book();
        Pickers.Use();
        var window = Open(path);
        Get<ToggleButton>(window, "OrganizeToggle").IsChecked = true;
        WaitFor(() => Get<Control>(window, "OrganizeBar").IsVisible);
        Click(Get<Avalonia.Controls.Button>(window, "OrganizeDeleteButton"));  // page 1 is selected on entering
        Assert.StartsWith("• ", window.Title);
        // Ctrl+S writes back to the opened path with no picker. The unsaved marker goes, and the
        // file now has 3 pages.
        window.KeyPress(Avalonia.Input.Key.S, RawInputModifiers.Control, PhysicalKey.S, "s");
        WaitFor(() => !window.Title!.StartsWith("• "));
        Assert.Equal(3, PdfDocument.Open(path, null).Document!.PageCount);

        var copy = Path.Combine(Path.GetDirectoryName(path)!, "copy.pdf");
        // Ctrl+Shift+S asks the save picker, which takes copy.pdf, and the title then names the
        // copy.
        Pickers.Answers.Enqueue(copy);
        window.KeyPress(Avalonia.Input.Key.S, RawInputModifiers.Control | RawInputModifiers.Shift, PhysicalKey.S, "S");
        WaitFor(() => window.Title == "copy.pdf – NorroNix");
        Assert.Equal("copy.pdf – NorroNix", window.Title);

        Click(Get<Avalonia.Controls.Button>(window, "OrganizeDoneButton"));
        // Undo brings the deleted page back, so the count reads 4 again and the copy is marked
        // unsaved.
        window.KeyPress(Avalonia.Input.Key.Z, RawInputModifiers.Control, PhysicalKey.Z, "z");
        Assert.Equal("of 4", Get<TextBlock>(window, "PageCountText").Text);
        Assert.Equal("• copy.pdf – NorroNix", window.Title);

        // Closing the document with a change asks first; Cancel keeps the document open and still
        // unsaved.
        Click(Get<Avalonia.Controls.Button>(window, "CloseDocumentButton"));
        var ask = Dialog(window);
        Assert.Contains(ask.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text == "Save your changes?");
        Click(Button(ask, "Cancel"));
        WaitFor(() => window.OwnedWindows.Count == 0);
        Assert.True(Get<Control>(window, "DocumentView").IsVisible);
        Assert.Equal("• copy.pdf – NorroNix", window.Title);
        window.Close();  // closing NorroNix asks too
        // Don't save lets the window finish closing.
        Click(Button(Dialog(window), "Don't save"));
        WaitFor(() => !window.IsVisible);
    }

    [AvaloniaFact]
    public void AboutShowsTheVersionAndLicenceAndAnswersTheUpdateCheck()
    {
        var window = new MainWindow();
        window.Show();
        Click(Get<Avalonia.Controls.Button>(window, "AboutButton"));
        var about = Dialog(window);
        var texts = () => about.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
        Assert.Contains(AppInfo.Version, texts());
        Assert.Contains("Free for personal use.", texts());
        // The update check's outcome depends on the network, so any of three messages passes; the
        // wait is given 30 as its limit.
        Click(Button(about, "Check for updates"));
        // Here GitHub can't be reached; wherever it can, it answers that nothing is published yet.
        WaitFor(() => texts().Any(t => t?.StartsWith("Couldn't reach GitHub") == true || t?.StartsWith("GitHub took too long") == true
                                       || t?.StartsWith("No NorroNix release") == true), 30);
        about.Close();
        window.Close();
    }

    [AvaloniaFact]
    public void LicenceBannerKeyDialogAndTheEndedTrial()
    {
        // The caller's data folder is kept so that finally can restore it along with the simulated
        // organisation.
        var before = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        try
        {
            Environment.SetEnvironmentVariable(OrganizationDetector.SimulateVariable, "Contoso Ltd");
            // A per-user folder not made yet: the trial record still goes there.
            var fresh = Path.Combine(Directory.CreateTempSubdirectory("norronix-user").FullName, "new");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", fresh);
            Pickers.Use();
            var window = Open(Book());
            // Opening a document writes the trial record under the data folder, making the missing
            // folder on the way; the banner then counts 30 days.
            Assert.True(File.Exists(Path.Combine(fresh, "NorroNix", "trial.dat")));
            Assert.True(Get<Control>(window, "LicenseBanner").IsVisible);
            Assert.Contains("trial has 30 days left", Get<TextBlock>(window, "LicenseBannerText").Text);

            Click(Get<Avalonia.Controls.Button>(window, "LicenseEnterButton"));
            var dialog = Dialog(window);
            // A correctly framed key whose body isn't a valid key is reported as damaged.
            dialog.GetLogicalDescendants().OfType<TextBox>().Single().Text = "-----BEGIN NORRONIX LICENSE-----\nbm90IGEga2V5\n-----END NORRONIX LICENSE-----";
            Click(Button(dialog, "Add licence"));
            Assert.Contains(dialog.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text == "The licence key is damaged. Copy it again, exactly as you received it.");
            // A key file signed by someone else.
            using (var stranger = System.Security.Cryptography.ECDsa.Create())
                File.WriteAllText(Path.Combine(fresh, "license.key"), LicenseKey.Issue(new BusinessLicense("L-9", "Contoso Ltd", 5, new DateOnly(2026, 1, 1), null), stranger));
            // The key file is opened through the picker and fills the text box. Because it was
            // signed with a newly made key, adding it is refused.
            Pickers.Answers.Enqueue(Path.Combine(fresh, "license.key"));
            dialog.GetLogicalDescendants().OfType<TextBox>().Single().Text = "";
            Click(Button(dialog, "Open key file…"));
            WaitFor(() => dialog.GetLogicalDescendants().OfType<TextBox>().Single().Text?.StartsWith(LicenseKey.Begin) == true);
            Click(Button(dialog, "Add licence"));
            Assert.Contains("This licence key wasn't issued by TordaVex, or it has been changed.", dialog.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text));
            Click(Button(dialog, "Cancel"));
            WaitFor(() => window.OwnedWindows.Count == 0);
            // Hide removes the banner from this window.
            Click(Get<Avalonia.Controls.Button>(window, "LicenseHideButton"));
            Assert.False(Get<Control>(window, "LicenseBanner").IsVisible);
            window.Close();

            // The trial began 31 days ago.
            var data = Directory.CreateTempSubdirectory("norronix-user").FullName;
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            Directory.CreateDirectory(Path.Combine(data, "NorroNix"));
            // A sealed start date 31 days back puts the 30-day trial past its end.
            File.WriteAllText(Path.Combine(data, "NorroNix", "trial.dat"), LicenseStore.SealDate(DateOnly.FromDateTime(DateTime.Now).AddDays(-31)));
            window = Open(Book());
            Assert.Contains("Your free business trial has ended.", Get<TextBlock>(window, "LicenseBannerText").Text);
            // Turning on text editing after the trial ends brings a refusal dialog. Not now closes
            // it, and the status says what still works.
            Get<ToggleButton>(window, "EditTextToggle").IsChecked = true;
            var refused = Dialog(window);
            Click(Button(refused, "Not now"));
            WaitFor(() => window.OwnedWindows.Count == 0);
            Assert.Equal("To edit text, this computer needs a NorroNix Business License. Reading, searching and printing still work.",
                Get<TextBlock>(window, "StatusText").Text);
            window.Close();
        }
        finally
        {
            // Both variables are restored even when an assertion fails, so later tests in the same
            // collection see the caller's settings.
            Environment.SetEnvironmentVariable(OrganizationDetector.SimulateVariable, null);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", before);
        }
    }

    [AvaloniaFact]
    public async Task AskCopiesTheComposedQuestionAndKeepsAnEmptyOneOpen()
    {
        var path = Book();
        var window = Open(path);
        Click(Get<Avalonia.Controls.Button>(window, "HomeButton"));
        Click(Button(Get<StackPanel>(window, "ToolList"), "Ask about this PDF"));
        var ask = Dialog(window);
        // Suggestion chips have to appear in the same order as AskAssistant.Suggestions.
        var chips = NorroNix.App.Assistant.AskAssistant.Suggestions.Select(s => s.Label).ToList();
        Assert.Equal(chips, ask.GetLogicalDescendants().OfType<Avalonia.Controls.Button>().Select(b => b.Content as string).Where(t => chips.Contains(t!)));
        // With nothing composed, Copy question leaves the dialog open; after a chip is chosen, it
        // copies the question and closes the dialog.
        Click(Button(ask, "Copy question"));
        Dispatcher.UIThread.RunJobs();
        Assert.True(ask.IsVisible);
        Click(Button(ask, "Explain this page"));
        Click(Button(ask, "Copy question"));
        WaitFor(() => window.OwnedWindows.Count == 0);
        WaitFor(() => Get<TextBlock>(window, "StatusText").Text!.StartsWith("Your question is copied"));
        // The composed text names the file, its path and the current page out of 4, then gives the
        // chip's question on a new line.
        Assert.Equal($"About the PDF \"test.pdf\" at {path} (I'm looking at page 1 of 4):{Environment.NewLine}Explain the page I'm on in plain words.",
            await window.Clipboard!.GetTextAsync());
        window.Close();
    }

    [AvaloniaFact]
    public void PrintSaysWhyNothingIsSentHere()
    {
        var window = Open(Book());
        var status = Get<TextBlock>(window, "StatusText");
        // The button and Ctrl+P must both end in the same message; clearing the status first makes
        // each wait see its own message.
        foreach (var print in new Action[] { () => Click(Get<Avalonia.Controls.Button>(window, "PrintButton")),
                     () => window.KeyPress(Avalonia.Input.Key.P, RawInputModifiers.Control, PhysicalKey.P, "p") })
        {
            status.Text = "";
            print();
            WaitFor(() => status.Text == "Printing goes through Windows, so NorroNix can't print on this computer.");
        }
        // Nothing starts: no progress panel appears, and the document stays shown.
        Assert.False(Get<Control>(window, "ProgressPanel").IsVisible);
        Assert.True(Get<Control>(window, "DocumentView").IsVisible);
        window.Close();
    }
}
