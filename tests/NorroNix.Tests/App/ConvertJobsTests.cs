/*
 * Drives the real MainWindow headlessly through its accessibility, compare, create, OCR, export,
 * compress and archive tools, then checks each result by reopening the written file with
 * PdfDocument or the command-line program. Every test takes the same path: Open loads a PDF and
 * waits for its pages, Tool goes Home and picks the tool, Click raises a button's click by its
 * text or screen-reader name, and AppStartTests.WaitFor polls the status text or controls. File
 * pickers take their answers from the shared Pickers.Answers queue in the order they ask, so each
 * answer must be enqueued before the click that opens the picker. Being in the Environment
 * collection keeps these tests from running in parallel with others in it, which matters while one
 * test changes SANE_CONFIG_DIR.
 */
extern alias cli;

using System.IO.Compression;
using System.Reflection;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Platform;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Platform.Storage;
using NorroNix.App;
using NorroNix.App.Dialogs;
using NorroNix.Engine;
using NorroNix.Engine.Cos;
using NorroNix.Engine.Export;
using SkiaSharp;

namespace NorroNix.Tests.App;

/// <summary>
/// The accessibility, compare, create, OCR, export, compress and archive jobs, run through the real
/// MainWindow and its dialogs. The file pickers are answered through Avalonia's own storage-provider
/// seam (<see cref="Pickers"/>), and Tesseract, SANE's scanimage and LibreOffice run for real.
/// </summary>
[Collection("Environment")]
public sealed class ConvertJobsTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets a fresh temporary folder and
    /// fixed names such as older.pdf never clash between tests.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("norronix-convert").FullName;

    public ConvertJobsTests() => Pickers.Use();

    /// <summary>
    /// Clearing the queue drops any answer a test left unused, so it can't answer a picker in the
    /// next test.
    /// </summary>
    public void Dispose() => Pickers.Answers.Clear();

    [AvaloniaFact]
    public void AccessibilityFixesEachFailedCheckAndStoresAPictureDescription()
    {
        // Text, a picture and a picture's recognised words (invisible text), which no paragraph holds.
        var path = Write("form.pdf", TestPdf.Build([
            "<< /Type /Catalog /Pages 2 0 R /AcroForm << /Fields [6 0 R] >> >>", "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /Font << /F1 7 0 R >> /XObject << /Im1 5 0 R >> >> /Contents 4 0 R /Annots [6 0 R] >>",
            Stream("", "BT /F1 24 Tf 72 720 Td (Report on apples) Tj 0 -30 Td (Your name) Tj ET q 200 0 0 150 72 450 cm /Im1 Do Q BT 3 Tr /F1 12 Tf 72 400 Td (Sales doubled) Tj ET q 100 0 0 75 72 200 cm /Im1 Do Q"),
            Stream("/Type /XObject /Subtype /Image /Width 1 /Height 1 /ColorSpace /DeviceGray /BitsPerComponent 8", "\x80"),
            "<< /Type /Annot /Subtype /Widget /FT /Tx /T (name1) /Rect [200 680 400 700] /P 3 0 R /F 4 >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>"]));
        // The PDF has no structure tree, no title, no /Lang, no /Tabs on the page and no /TU on
        // its text field, so the panel lists exactly these five failures, in the order asserted.
        var window = Open(path);
        Tool(window, "Check accessibility");
        AppStartTests.WaitFor(() => Failing(window).Count > 0);
        Assert.Equal(["Tagged", "Title", "Language", "Form field descriptions", "Tab order"], Failing(window));

        // The fixes run one at a time. Waiting both for the check to leave the failing list and
        // for the progress panel to hide keeps the next click from landing while the previous job
        // still runs.
        foreach (var (fix, check) in new[] { ("Fix the tab order", "Tab order"), ("Describe the fields", "Form field descriptions"),
                     ("Set the language", "Language"), ("Tag it", "Tagged") })
        {
            Click(window, fix);
            if (fix == "Set the language") Click(Dialog<Window>(window), "Continue");
            AppStartTests.WaitFor(() => !Failing(window).Contains(check) && window.FindControl<Control>("ProgressPanel")!.IsVisible == false);
        }
        // Tagging made each picture a Figure, which then gets its description; saving one shows the next.
        Assert.Equal(["Picture descriptions"], Failing(window));
        // Both pictures are the same image drawn twice on page 1, so both boxes share one
        // screen-reader name and only the index tells them apart.
        TextBox Box(int index) => window.GetLogicalDescendants().OfType<TextBox>()
            .Where(b => AutomationProperties.GetName(b) == "Description of the picture on page 1").ElementAt(index);
        Box(0).Text = "Bar chart of sales";
        Click(window, "Save the description");
        AppStartTests.WaitFor(() => Status(window) == "Description saved. Here's the next picture to describe.");
        // A left border 2 wide on the second box's frame is how the test sees that saving the
        // first description moved on to the second picture.
        Assert.Equal(2, ((Border)Box(1).Parent!.Parent!).BorderThickness.Left);
        Box(1).Text = "Logo";
        // Click takes the first enabled match under the control it is given, so passing the second
        // box's parent picks that box's own Save button and not the first one.
        Click((Control)Box(1).Parent!, "Save the description");
        AppStartTests.WaitFor(() => !Failing(window).Contains("Picture descriptions"));
        Assert.Empty(Failing(window));
        Save(window);
        // Reopening from disk checks what Ctrl+S wrote rather than the window's copy in memory:
        // every check passes, and both descriptions are stored in drawing order.
        using (var saved = PdfDocument.Open(path).Document!)
        {
            Assert.All(saved.CheckAccessibility(), c => Assert.Equal(AccessibilityStatus.Passed, c.Status));
            Assert.Equal(["Bar chart of sales", "Logo"], saved.GetFigures().Select(f => f.Description));
        }
        window.Close();
    }

    [AvaloniaFact]
    public void CompareConvertsAWordFileFirst()
    {
        // The older version is a .docx exported from a one-page PDF, so the compare dialog has to
        // convert it before comparing.
        byte[] word;
        using (var source = PdfDocument.Open(TestPdf.Pages("Payment is due within thirty days.")).Document)
            word = PdfExport.Word(source, [0]);
        var older = Write("older.docx", word);
        var window = Open(Write("newer.pdf", TestPdf.Pages("Payment is due within thirty calendar days.")));
        Tool(window, "Compare two PDFs");
        var dialog = Dialog<CompareDialog>(window);
        Pickers.Answers.Enqueue(older);
        Click(dialog, "Choose the older version");
        AppStartTests.WaitFor(() => dialog.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == "older.docx"));
        Click(dialog, "Compare");
        var panel = window.FindControl<StackPanel>("CompareContent")!;
        // 120 seconds, against the default 20, gives the .docx conversion time before the first
        // change appears.
        AppStartTests.WaitFor(() => panel.IsEffectivelyVisible && panel.Children.Count > 0, 120);

        // Set in Word's own layout, the converted page also looks different; its words differ only by one.
        var changes = panel.Children.OfType<Button>().Select(AutomationProperties.GetName).ToList();
        Assert.Contains("Page 1, Added: added “calendar”", changes);
        // The added word is the only text change allowed; any Removed or Reworded entry would mean
        // the converted text drifted from its source.
        Assert.DoesNotContain(changes, c => c!.Contains("Removed") || c.Contains("Reworded"));
        window.Close();
    }

    [AvaloniaFact]
    public void CompareListsTheChangesAndStepsThroughThemOnThePages()
    {
        // The objects are numbered as follows: 1 is the catalog, 2 the page tree, 3 Helvetica, 4
        // Helvetica-Bold and 5 the 1×1 grey image, and page i takes 6+2i with its content at 7+2i.
        // For two pages that gives pages 6 and 8 and contents 7 and 9. The grey byte is the
        // image's only pixel: 0 in the older file and 255 in the newer.
        static byte[] Version(string[] pages, byte grey) => TestPdf.Build([
            "<< /Type /Catalog /Pages 2 0 R >>",
            $"<< /Type /Pages /Kids [{string.Join(" ", pages.Select((_, i) => $"{6 + 2 * i} 0 R"))}] /Count {pages.Length} >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>",
            Stream("/Type /XObject /Subtype /Image /Width 1 /Height 1 /ColorSpace /DeviceGray /BitsPerComponent 8", ((char)grey).ToString()),
            .. pages.SelectMany((content, i) => new[]
            {
                $"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /Font << /F1 3 0 R /F2 4 0 R >> /XObject << /Im1 5 0 R >> >> /Contents {7 + 2 * i} 0 R >>",
                Stream("", content),
            })]);
        // An 18-point line at x 72 and the given y. The trailing space lets several lines be
        // joined into one content stream.
        static string Line(string font, int y, string text) => $"BT /{font} 18 Tf 72 {y} Td ({text}) Tj ET ";
        const string picture = "q 150 0 0 150 72 400 cm /Im1 Do Q";
        // The two versions differ by a reworded word (brown to red), a removed word (lazy), an
        // added word (calendar), the third line set in bold, the picture turned from black to
        // white, and a whole second page.
        var older = Write("older.pdf", Version([Line("F1", 720, "The quick brown fox jumps over the lazy dog.")
            + Line("F1", 690, "Payment is due within thirty days.") + Line("F1", 660, "This line will look different.") + picture], 0));
        var newer = Write("newer.pdf", Version([Line("F1", 720, "The quick red fox jumps over the dog.")
            + Line("F1", 690, "Payment is due within thirty calendar days.") + Line("F2", 660, "This line will look different.") + picture,
            Line("F1", 720, "A whole new page about pears.")], 255));

        var window = Open(newer);
        Tool(window, "Compare two PDFs");
        var dialog = Dialog<CompareDialog>(window);
        Pickers.Answers.Enqueue(older);
        Click(dialog, "Choose the older version");
        AppStartTests.WaitFor(() => dialog.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == "older.pdf"));
        Click(dialog, "Compare");
        var panel = window.FindControl<StackPanel>("CompareContent")!;
        AppStartTests.WaitFor(() => panel.IsEffectivelyVisible && panel.Children.Count > 0);

        // Only names starting with "Page " count, so other buttons in the panel, such as Next,
        // drop out. That leaves the six changes, with the added page last.
        var changes = panel.Children.OfType<Button>().Select(AutomationProperties.GetName).Where(n => n!.StartsWith("Page ")).ToList();
        Assert.Equal(6, changes.Count);
        Assert.Contains("Page 1, Reworded: “brown” became “red”", changes);
        Assert.Contains("Page 1, Removed: removed “lazy”", changes);
        Assert.Contains("Page 1, Added: added “calendar”", changes);
        Assert.Equal(2, changes.Count(c => c!.StartsWith("Page 1, Looks different")));   // the bold line and the picture
        Assert.StartsWith("Page 2, Page added", changes[5]);

        // The test expects the listing to begin on difference 1, so five Next clicks walk it from
        // 2 to 6. The last is the added page, which leaves page 2 shown.
        for (var i = 2; i <= 6; i++)
        {
            Click(panel, "Next");
            Assert.StartsWith($"Difference {i} of 6", Status(window));
        }
        Assert.True(window.FindControl<Control>("DocumentView")!.IsVisible);
        Assert.Equal("2", window.FindControl<TextBox>("PageNumberBox")!.Text);   // the new page is shown
        window.Close();
    }

    [AvaloniaFact]
    public void CreatesAPdfFromPicturesAScanAndAWordFile()
    {
        // A landscape PNG and a portrait JPEG, on A4 pages turned to suit each.
        var png = Picture("wide.png", 400, 300, SKEncodedImageFormat.Png);
        var jpeg = Picture("tall.jpg", 300, 500, SKEncodedImageFormat.Jpeg);
        var window = Open(null);
        // Size rounds each side to whole points, so an A4 page reads as 595 × 842 when upright and
        // 842 × 595 when turned.
        var made = Create(window, "Pictures or photos", pageSize: 1, png, jpeg);
        using (var pdf = PdfDocument.Open(made).Document!)
        {
            Assert.Equal(2, pdf.PageCount);
            Assert.Equal((842, 595), Size(pdf, 0));
            Assert.Equal((595, 842), Size(pdf, 1));
        }

        // SANE's virtual test scanner, from the glass: its page becomes the PDF's page.
        var sane = Directory.CreateDirectory(Path.Combine(_folder, "sane")).FullName;
        // This dll.conf lists only SANE's test backend, so scanimage sees only the virtual test
        // scanner. The old SANE_CONFIG_DIR is put back in finally, even when the scan fails.
        File.WriteAllText(Path.Combine(sane, "dll.conf"), "test\n");
        var before = Environment.GetEnvironmentVariable("SANE_CONFIG_DIR");
        Environment.SetEnvironmentVariable("SANE_CONFIG_DIR", sane);
        try
        {
            // The callback runs for both scanner dialogs. On the one titled "Scan from" it picks
            // the glass; on the other it clicks the first button, whatever its text.
            made = Create(window, "A scanner", pageSize: 0,
                answer: dialog => Click(dialog, dialog.Title == "Scan from" ? "The glass (one page)" : dialog.GetLogicalDescendants()
                    .OfType<Button>().First().Content!.ToString()!));
            using var scan = PdfDocument.Open(made).Document!;
            Assert.Equal(1, scan.PageCount);
        }
        finally { Environment.SetEnvironmentVariable("SANE_CONFIG_DIR", before); }

        // A Word file, through LibreOffice.
        var docx = Path.Combine(_folder, "letter.docx");
        // The Word file is exported from a one-page PDF written into the test's folder, so the
        // sentence checked below must survive the trip to .docx and back to PDF.
        using (var source = PdfDocument.Open(TestPdf.Write(TestPdf.Pages("Dear reader, the pears are ripe."), _folder)).Document!)
            File.WriteAllBytes(docx, PdfExport.Word(source, [0], null, default)!);
        made = Create(window, "A Word, Excel or PowerPoint file", pageSize: 0, docx);
        Assert.Contains("the pears are ripe", Text(made));
        window.Close();
    }

    [AvaloniaFact]
    public void ScanAndOcrMakesAPictureOfWordsSearchable()
    {
        // A white 1275×400 picture with two lines of 70-pixel Liberation Sans, saved as a JPEG at
        // quality 95 and placed on a page of the picture's own size. The page therefore holds no
        // text until OCR adds it.
        using var bitmap = new SKBitmap(1275, 400);
        using (var canvas = new SKCanvas(bitmap))
        using (var font = new SKPaint { Color = SKColors.Black, TextSize = 70, IsAntialias = true, Typeface = SKTypeface.FromFamilyName("Liberation Sans") })
        {
            canvas.Clear(SKColors.White);
            canvas.DrawText("Invoice number 4721", 60, 150, font);
            canvas.DrawText("Paid in full today", 60, 270, font);
        }
        var jpeg = bitmap.Encode(SKEncodedImageFormat.Jpeg, 95).ToArray();
        var path = Write("scanned.pdf", PdfDocument.FromPictures([new PictureSource(jpeg, null!)], PicturePageSize.SameAsPicture).Pdf!);
        // Rendered before OCR so that the same render after saving can be compared byte for byte.
        var looked = Render(path);

        var window = Open(path);
        Tool(window, "Scan & OCR");
        Click(Dialog<Window>(window), "Make searchable");
        // Sixty seconds leaves room for Tesseract to read the page.
        AppStartTests.WaitFor(() => Status(window).StartsWith("Made 1 page searchable"), 60);

        // Ctrl+F opens find; then 4721 is typed and Enter pressed in FindBox. "1 of 1" shows that
        // the recognised number is now text in the open document.
        window.KeyPress(Key.F, RawInputModifiers.Control, PhysicalKey.F, "f");
        window.FindControl<TextBox>("FindBox")!.Text = "4721";
        window.FindControl<TextBox>("FindBox")!.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
        AppStartTests.WaitFor(() => window.FindControl<TextBlock>("FindStatus")!.Text == "1 of 1");

        Save(window);
        var output = new StringWriter();
        // The command-line program's text command runs in-process on the saved file. It must
        // return 0 and print the recognised line, which checks what reached disk.
        Assert.Equal(0, NorroNix.Cli.Cli.Run(["text", path], output));
        Assert.Contains("Invoice number 4721", output.ToString());
        Assert.Equal(looked, Render(path));   // the recognised words are invisible
        window.Close();

        // A PDF that already has text says so.
        window = Open(Write("text.pdf", TestPdf.Pages("Already words")));
        Tool(window, "Scan & OCR");
        Assert.Equal("Already searchable", Dialog<Window>(window).Title);
        window.Close();

        // Closed while the words are being read: the run stops and says so.
        window = Open(Write("closed.pdf", PdfDocument.FromPictures([new PictureSource(jpeg, null!)], PicturePageSize.SameAsPicture).Pdf!));
        Tool(window, "Scan & OCR");
        Click(Dialog<Window>(window), "Make searchable");
        // Waiting for a tesseract process whose parent is this test process makes sure the close
        // below happens mid-read. Tesseract runs started by other processes are ignored.
        AppStartTests.WaitFor(() => System.Diagnostics.Process.GetProcessesByName("tesseract").Any(StartedHere), 60);
        // Closing an edited document asks about saving. "Don't save" lets it close, and the
        // running job must then report that the PDF closed under it.
        window.FindControl<Button>("CloseDocumentButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Click(Dialog<Window>(window), "Don't save");
        AppStartTests.WaitFor(() => Status(window) == "The PDF was closed while it was being read.", 120);
        window.Close();
    }

    [AvaloniaFact]
    public void ExportWritesWordTextAndPicturesOfTheChosenPages()
    {
        var window = Open(Write("three.pdf", TestPdf.Pages("First page", "Second page", "Third page")));
        // One export through the dialog: pick the format's radio button by the start of its text,
        // choose Pages, type the range, set the quality and answer the save picker.
        void Export(string format, string? pages, string answer, int quality = 1)
        {
            Tool(window, "Export a PDF");
            var dialog = Dialog<ExportDialog>(window);
            var controls = dialog.GetLogicalDescendants().ToList();
            controls.OfType<RadioButton>().First(r => (r.Content as TextBlock)?.Text?.StartsWith(format) == true).IsChecked = true;
            controls.OfType<RadioButton>().First(r => r.Content as string == "Pages").IsChecked = true;
            controls.OfType<TextBox>().Single().Text = pages ?? "5-9";
            // No pages: a range outside the PDF, then a click on All pages, which offers Export again.
            if (pages is null && controls.OfType<RadioButton>().First(r => r.Content as string == "All pages") is var all)
            {
                // TranslatePoint maps a point 8 px in from the radio button's left edge, at half
                // its height, into dialog coordinates. The press and release there go through the
                // button's own pointer handling instead of setting IsChecked.
                var at = all.TranslatePoint(new Point(8, all.Bounds.Height / 2), dialog)!.Value;
                dialog.MouseDown(at, MouseButton.Left);
                dialog.MouseUp(at, MouseButton.Left);
            }
            controls.OfType<ComboBox>().Single().SelectedIndex = quality;
            Pickers.Answers.Enqueue(answer);
            // StatusText is cleared first so that the wait below can't match the message left by
            // the previous export.
            window.FindControl<TextBlock>("StatusText")!.Text = "";
            Click(dialog, "Export");
            AppStartTests.WaitFor(() => Status(window).Contains("This PDF hasn't changed"));
        }

        Export("Word document", null, Path.Combine(_folder, "export.docx"));
        using (var docx = ZipFile.OpenRead(Path.Combine(_folder, "export.docx")))
        {
            var body = new StreamReader(docx.GetEntry("word/document.xml")!.Open()).ReadToEnd();
            Assert.Contains("First page", body);
            Assert.Contains("Third page", body);
        }
        Export("Plain text", "1", Path.Combine(_folder, "export.txt"));
        Assert.Equal("First page", File.ReadAllText(Path.Combine(_folder, "export.txt")).Trim());

        // Both picture exports answer the picker with the same folder, so exactly two files there
        // means one picture per export: page 3 as PNG at quality index 2 and page 1 as JPEG at
        // index 0.
        var pictures = Directory.CreateDirectory(Path.Combine(_folder, "pictures")).FullName;
        Export("Pictures of the pages (.png)", "3", pictures, quality: 2);
        Export("Pictures of the pages (.jpg)", "1", pictures, quality: 0);
        var files = Directory.GetFiles(pictures).Order().ToList();
        Assert.Equal(2, files.Count);
        using (var png = SKBitmap.Decode(files.Single(f => f.EndsWith(".png"))))
            Assert.Equal(2550, png.Width);   // 8.5 in at 300 dpi
        using (var jpeg = SKBitmap.Decode(files.Single(f => f.EndsWith(".jpg"))))
            Assert.Equal(816, jpeg.Width);   // 8.5 in at 96 dpi
        window.Close();
    }

    [AvaloniaFact]
    public void CompressWritesASmallerCopyAtEachLevel()
    {
        // A large, detailed photo at full JPEG quality, bigger than even the high-quality level keeps.
        using var bitmap = new SKBitmap(3600, 3600);
        // The fixed seed 7 makes the same 450×450 grid of random 8-pixel squares on every run.
        // Noise like this keeps the JPEG large at quality 100, so every level has something to
        // shrink.
        var random = new Random(7);
        using (var canvas = new SKCanvas(bitmap))
        using (var paint = new SKPaint())
            for (var y = 0; y < 3600; y += 8)
                for (var x = 0; x < 3600; x += 8)
                {
                    paint.Color = new SKColor((byte)random.Next(256), (byte)random.Next(256), (byte)random.Next(256));
                    canvas.DrawRect(x, y, 8, 8, paint);
                }
        var jpeg = bitmap.Encode(SKEncodedImageFormat.Jpeg, 100).ToArray();
        var path = Write("photo.pdf", PdfDocument.FromPictures([new PictureSource(jpeg, null!)], PicturePageSize.Letter).Pdf!);
        var window = Open(path);

        var sizes = new List<long>();
        // One compress run per entry in CompressDialog.Levels. The level-th radio button is
        // checked, and the status must name that level and read like "From X to Y: 40% smaller."
        for (var level = 0; level < CompressDialog.Levels.Length; level++)
        {
            Tool(window, "Compress a PDF");
            var dialog = Dialog<CompressDialog>(window);
            dialog.GetLogicalDescendants().OfType<RadioButton>().ElementAt(level).IsChecked = true;
            var target = Path.Combine(_folder, $"level {level}.pdf");
            Pickers.Answers.Enqueue(target);
            Click(dialog, "Compress");
            AppStartTests.WaitFor(() => Status(window).StartsWith("Saved level " + level), 60);
            Assert.Matches(@"From .+ to .+: \d+% smaller\.", Status(window));
            sizes.Add(new FileInfo(target).Length);
            using var copy = PdfDocument.Open(target).Document!;
            Assert.Equal(1, copy.PageCount);
        }
        Assert.All(sizes, size => Assert.True(size < new FileInfo(path).Length));
        // The sizes must strictly increase, so level 0 writes the smallest copy and level 2 the
        // largest. Each is smaller than the original, checked above.
        Assert.True(sizes[0] < sizes[1] && sizes[1] < sizes[2]);
        window.Close();
    }

    [AvaloniaFact]
    public void ArchiveCopyReopensAsPdfA()
    {
        var window = Open(Write("record.pdf", TestPdf.Pages("A record to keep")));
        Tool(window, "Save an archive copy");
        var target = Path.Combine(_folder, "record (archive).pdf");
        Pickers.Answers.Enqueue(target);
        Click(Dialog<Window>(window), "Make the archive copy");
        AppStartTests.WaitFor(() => Status(window).StartsWith("Saved record (archive).pdf"), 60);

        // The copy must keep the page's text and, loaded as raw objects, show no PDF/A problem
        // from ArchiveProblems.
        using var copy = PdfDocument.Open(target).Document!;
        Assert.Equal("A record to keep", copy.GetPageText(0).Text.Trim());
        Assert.Empty(PdfDocument.ArchiveProblems(CosDocument.Load(File.ReadAllBytes(target))));
        window.Close();
    }

    // --- Helpers ---

    private static string Stream(string dictionary, string data) => $"<< {dictionary} /Length {data.Length} >>\nstream\n{data}\nendstream";

    private string Write(string name, byte[] pdf)
    {
        var path = Path.Combine(_folder, name);
        File.WriteAllBytes(path, pdf);
        return path;
    }

    /// <summary>
    /// A solid sky-blue picture of the given size, encoded at quality 90.
    /// </summary>
    private string Picture(string name, int width, int height, SKEncodedImageFormat format)
    {
        using var bitmap = new SKBitmap(width, height);
        bitmap.Erase(SKColors.SkyBlue);
        var path = Path.Combine(_folder, name);
        File.WriteAllBytes(path, bitmap.Encode(format, 90).ToArray());
        return path;
    }

    /// <summary>
    /// With a null path, only the home screen shows. Otherwise it waits until the document view is
    /// visible and at least one PageView exists, so tools find a loaded document.
    /// </summary>
    private static MainWindow Open(string? path)
    {
        var window = new MainWindow();
        window.Show();
        if (path is null) return window;
        window.OpenOnStartup(path);
        AppStartTests.WaitFor(() => window.FindControl<Control>("DocumentView")!.IsVisible
                                    && window.GetLogicalDescendants().OfType<PageView>().Any());
        return window;
    }

    /// <summary>Home, then a tool from the list on the start screen, as a person reaches it.</summary>
    private static void Tool(MainWindow window, string name)
    {
        // Going Home first makes the tool list reachable from whatever view is showing.
        Click(window, "Home");
        Click(window.FindControl<Panel>("ToolList")!, name);
    }

    /// <summary>Clicks the button that reads (or is named for screen readers) <paramref name="text"/>.</summary>
    private static void Click(Control within, string text)
    {
        // The lookup is retried because a button may appear or become enabled only after posted
        // work runs. It matches an enabled button whose screen-reader name or string content
        // equals the text, and the first match in logical order wins.
        Button? button = null;
        AppStartTests.WaitFor(() => (button = within.GetLogicalDescendants().OfType<Button>()
            .FirstOrDefault(b => b.IsEffectivelyEnabled && (AutomationProperties.GetName(b) == text || b.Content as string == text))) != null);
        // The click is a raised ClickEvent, not pointer input. Running the queued jobs afterwards
        // lets the handler's posted work start before the caller goes on.
        button!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
    }

    /// <summary>The dialog the window has open, once it shows.</summary>
    private static T Dialog<T>(Window owner, int seconds = 30) where T : Window
    {
        T? dialog = null;
        // LastOrDefault takes the newest visible owned window of that type, so a dialog stacked
        // over another one is found.
        AppStartTests.WaitFor(() => (dialog = owner.OwnedWindows.OfType<T>().LastOrDefault(d => d.IsVisible)) != null, seconds);
        return dialog!;
    }

    private static string Status(MainWindow window) => window.FindControl<TextBlock>("StatusText")!.Text ?? "";

    /// <summary>Whether this test process started <paramref name="program"/> (its parent in /proc), so another's run doesn't count.</summary>
    private static bool StartedHere(System.Diagnostics.Process program)
    {
        // In /proc/<pid>/stat the fourth field (index 3 after splitting on spaces) is the parent's
        // process ID. The split lines up only when the command name in the second field has no
        // spaces, as with tesseract.
        try { return File.ReadAllText($"/proc/{program.Id}/stat").Split(' ')[3] == $"{Environment.ProcessId}"; }
        catch (IOException) { return false; }   // it ended meanwhile
    }

    /// <summary>The names of the accessibility checks the panel says need fixing.</summary>
    private static List<string> Failing(MainWindow window) => window.FindControl<StackPanel>("AccessibilityContent")!
        .GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text ?? "")
        .Where(t => t.EndsWith(" · needs fixing")).Select(t => t[..^" · needs fixing".Length]).ToList();

    /// <summary>Ctrl+S, then waits until the PDF counts as saved.</summary>
    private static void Save(MainWindow window)
    {
        window.KeyPress(Key.S, RawInputModifiers.Control, PhysicalKey.S, "s");
        AppStartTests.WaitFor(() => Status(window).StartsWith("Saved"));
    }

    /// <summary>Create a PDF from <paramref name="source"/>, with the chosen files, and the path it was saved at.</summary>
    private string Create(MainWindow window, string source, int pageSize, params string[] files) => Create(window, source, pageSize, null, files);

    /// <summary>
    /// The answers are queued in the order the pickers ask: all the source files as one answer,
    /// then the save target. The GUID in the file name keeps repeated calls from writing over each
    /// other.
    /// </summary>
    private string Create(MainWindow window, string source, int pageSize, Action<Window>? answer, params string[] files)
    {
        Tool(window, "Create a PDF");
        var dialog = Dialog<CreateDialog>(window);
        dialog.GetLogicalDescendants().OfType<ComboBox>().Single().SelectedIndex = pageSize;
        var target = Path.Combine(_folder, $"made {Guid.NewGuid():N}.pdf");
        if (files.Length > 0) Pickers.Answers.Enqueue(files);
        Pickers.Answers.Enqueue(target);
        Click(dialog, source);
        // The scanner asks which one, then glass or feeder.
        for (var asked = 0; answer != null && asked < 2; asked++)
            answer(Dialog<Window>(window, 60));
        // 120 seconds allows for a scan or an office conversion. Both the file and the "saved it
        // as" status must be there before the path is returned.
        AppStartTests.WaitFor(() => File.Exists(target) && Status(window).Contains("saved it as"), 120);
        return target;
    }

    /// <summary>
    /// Each side is rounded to whole points. When the pattern doesn't match, the result is (0, 0).
    /// </summary>
    private static (int, int) Size(PdfDocument pdf, int page) =>
        pdf.GetPageSize(page) is var (width, height) ? ((int)Math.Round(width), (int)Math.Round(height)) : default;

    private static string Text(string pdf)
    {
        using var document = PdfDocument.Open(pdf).Document!;
        return document.GetPageText(0).Text;
    }

    private static byte[] Render(string pdf)
    {
        using var document = PdfDocument.Open(pdf).Document!;
        // Page 1 rendered with 400 as the second argument. Its pixel bytes are compared as whole
        // arrays by Assert.Equal.
        return document.RenderPage(0, 400)!.Pixels;
    }
}
