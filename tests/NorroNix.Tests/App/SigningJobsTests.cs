/*
 * Drives Fill & Sign, the edit panel, form preparation, stamps and certificate signing through a
 * shown MainWindow, then reopens the saved file with the engine to check what was written. Open
 * writes the PDF to disk, sets up picker answers and waits for a page view. The tests then click
 * buttons found by their text, type into boxes and press or drag on the first page using fractions
 * of its overlay. Status waits for a status message and then clears it, so each following step
 * waits on its own message; Save pairs Ctrl+S with a wait for "Saved". Answers for file pickers
 * are queued with Pick before the click that opens the picker.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Avalonia;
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
using NorroNix.App.Storage;
using NorroNix.Engine;
using static NorroNix.Tests.App.AppStartTests;

namespace NorroNix.Tests.App;

/// <summary>Fill &amp; Sign, placing, signatures, form fields, stamps and certificates, through the real window.</summary>
[Collection("Environment")]
public sealed class SigningJobsTests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own temp folder for
    /// pictures, certificates and signed copies.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("norronix-signing").FullName;

    /// <summary>A text field, a check box, a radio group, a list box, a multi-line field and an email field.</summary>
    private static readonly byte[] Form = TestPdf.Pages(["Application form"],
        catalog: "/AcroForm << /Fields [6 0 R 7 0 R 8 0 R 11 0 R 14 0 R 15 0 R] /DA (/Helv 12 Tf 0 g) /DR << /Font << /Helv 3 0 R >> >> >>",
        page: "/Annots [6 0 R 7 0 R 9 0 R 10 0 R 11 0 R 14 0 R 15 0 R]",
        "<< /Type /Annot /Subtype /Widget /FT /Tx /T (name) /V () /Rect [100 600 400 630] /DA (/Helv 12 Tf 0 g) /F 4 /P 4 0 R >>",
        "<< /Type /Annot /Subtype /Widget /FT /Btn /T (agree) /V /Off /AS /Off /Rect [100 550 120 570] /F 4 /P 4 0 R /AP << /N << /Yes 12 0 R /Off 13 0 R >> >> >>",
        "<< /FT /Btn /Ff 49152 /T (size) /V /Off /Kids [9 0 R 10 0 R] >>",
        "<< /Type /Annot /Subtype /Widget /Parent 8 0 R /AS /Off /Rect [100 500 120 520] /F 4 /P 4 0 R /AP << /N << /Small 12 0 R /Off 13 0 R >> >> >>",
        "<< /Type /Annot /Subtype /Widget /Parent 8 0 R /AS /Off /Rect [150 500 170 520] /F 4 /P 4 0 R /AP << /N << /Large 12 0 R /Off 13 0 R >> >> >>",
        "<< /Type /Annot /Subtype /Widget /FT /Ch /T (colour) /Opt [(Red) (Green) (Blue)] /V (Red) /Rect [100 380 300 440] /DA (/Helv 12 Tf 0 g) /F 4 /P 4 0 R >>",
        "<< /Type /XObject /Subtype /Form /BBox [0 0 20 20] /Length 15 >>\nstream\n0 0 20 20 re f\nendstream",
        "<< /Type /XObject /Subtype /Form /BBox [0 0 20 20] /Length 0 >>\nstream\n\nendstream",
        "<< /Type /Annot /Subtype /Widget /FT /Tx /Ff 4096 /T (notes) /V () /Rect [100 250 400 350] /DA (/Helv 12 Tf 0 g) /F 4 /P 4 0 R >>",
        "<< /Type /Annot /Subtype /Widget /FT /Tx /T (email) /V () /Rect [100 200 400 230] /DA (/Helv 12 Tf 0 g) /F 4 /P 4 0 R >>");

    // ------------------------------------------------------------ helpers

    private static (MainWindow Window, string Path) Open(byte[] pdf)
    {
        // The PDF is written to disk first, so the window opens a real path that Save writes back
        // to and Read reopens.
        var path = TestPdf.Write(pdf);
        Pickers.Use();   // the stand-in pickers, before the window first asks for them
        var window = new MainWindow { Width = 1400, Height = 1000 };
        window.Show();
        window.OpenOnStartup(path);
        var pages = window.FindControl<StackPanel>("PagesPanel")!;
        // This waits only for a page view to exist; Drag runs queued jobs before it measures the
        // page.
        WaitFor(() => pages.GetLogicalDescendants().OfType<PageView>().Any());
        return (window, path);
    }

    private static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>The button showing <paramref name="text"/>, as its words or in a text block inside it.</summary>
    private static Button Find(ILogical root, string text) => root.GetLogicalDescendants().OfType<Button>().First(b =>
        b.Content as string == text || b.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == text));

    /// <summary>
    /// Waits for the first owned window of type T, then runs queued jobs so work queued as it
    /// opened has run before the caller searches its controls.
    /// </summary>
    private static T Dialog<T>(Window owner) where T : Window
    {
        T? dialog = null;
        WaitFor(() => (dialog = owner.OwnedWindows.OfType<T>().FirstOrDefault()) is not null);
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        return dialog!;
    }

    private static void Status(MainWindow window, string starts)
    {
        var status = window.FindControl<TextBlock>("StatusText")!;
        // The wait compares ordinally; on a timeout it fails with the actual status and the titles
        // of open dialogs instead of a bare timeout.
        try { WaitFor(() => status.Text!.StartsWith(starts, StringComparison.Ordinal)); }
        catch (Xunit.Sdk.XunitException) { Assert.Fail($"Status: {status.Text}; open: {string.Join(", ", window.OwnedWindows.Select(w => w.Title))}"); }
        status.Text = "";   // so the next wait sees the next message, not this one
    }

    /// <summary>A press at one fraction of the page and a release at another (the same spot for a click).</summary>
    private static void Drag(Window window, double x0, double y0, double x1, double y1)
    {
        // Pending jobs run first so the overlay's bounds are current. Positions are fractions of
        // its width and height from its top-left corner, so (0.5, 0.4) is halfway across and 40%
        // down.
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        var page = window.FindControl<StackPanel>("PagesPanel")!.GetLogicalDescendants().OfType<PageView>().First();
        Point At(double x, double y) => page.Overlay.TranslatePoint(
            new Point(x * page.Overlay.Bounds.Width, y * page.Overlay.Bounds.Height), window)!.Value;
        window.MouseDown(At(x0, y0), MouseButton.Left);
        // The move through the midpoint with the left button held makes a drag; when both ends are
        // equal, all three events land on one spot and act as a click.
        window.MouseMove(At((x0 + x1) / 2, (y0 + y1) / 2), RawInputModifiers.LeftMouseButton);
        window.MouseMove(At(x1, y1), RawInputModifiers.LeftMouseButton);
        window.MouseUp(At(x1, y1), MouseButton.Left);
    }

    private static void Save(MainWindow window)
    {
        window.KeyPress(Key.S, RawInputModifiers.Control, PhysicalKey.S, "s");
        Status(window, "Saved");
    }

    /// <summary>
    /// The caller owns the returned document and disposes it.
    /// </summary>
    private static PdfDocument Read(string path) => PdfDocument.Open(path).Document!;

    private static void Pick(string path) => Pickers.Answers.Enqueue(path);

    // ------------------------------------------------------------ the jobs

    [AvaloniaFact]
    public void FillAndSignFillsEveryKindOfFieldAndMyDetails()
    {
        // Fill & Sign lists the name, notes and email fields as text boxes, plus the check box,
        // the Small/Large radio pair and the colour list.
        var (window, path) = Open(Form);
        var panel = window.FindControl<StackPanel>("FillSignContent")!;
        // Three text boxes in field order: name, the multi-line notes, then email.
        WaitFor(() => panel.GetLogicalDescendants().OfType<TextBox>().Count() == 3);
        var boxes = panel.GetLogicalDescendants().OfType<TextBox>().ToList();

        boxes[0].Text = "Ada Lovelace";
        // LostFocus is raised after each Text change to hand the typed value to its field.
        boxes[0].RaiseEvent(new RoutedEventArgs(InputElement.LostFocusEvent));
        boxes[1].Text = "Line one\nLine two";
        boxes[1].RaiseEvent(new RoutedEventArgs(InputElement.LostFocusEvent));
        panel.GetLogicalDescendants().OfType<CheckBox>().Single().IsChecked = true;
        panel.GetLogicalDescendants().OfType<RadioButton>().Single(r => r.Content as string == "Large").IsChecked = true;
        // Index 2 of Red, Green and Blue is Blue.
        panel.GetLogicalDescendants().OfType<ComboBox>().Single().SelectedIndex = 2;

        // My details: saved from the details dialog, then filled into the field they match.
        Click(Find(panel, "Edit my details"));
        var details = Dialog<MyDetailsDialog>(window);
        var inputs = details.GetLogicalDescendants().OfType<TextBox>().ToList();
        // Details input 0 takes the full name and input 5 the email.
        inputs[0].Text = "Grace Hopper";
        inputs[5].Text = "grace@example.org";
        Click(Find(details, "Save my details"));
        Status(window, "Your details are saved");
        // Only the email field takes a detail: the status counts one field, and the saved name
        // keeps the value typed earlier.
        Click(Find(panel, "Fill with my details"));
        Status(window, "Filled 1 field");

        Save(window);
        window.Close();
        using var saved = Read(path);
        // Keys join name and export value, so each check-box and radio state gets its own entry;
        // for example, "size" with "Large" gives sizeLarge.
        var fields = saved.GetFormFields().ToDictionary(f => f.Name + f.ExportValue);
        Assert.Equal("Ada Lovelace", fields["name"].Value);
        Assert.Equal("Line one\nLine two", fields["notes"].Value.ReplaceLineEndings("\n"));
        Assert.True(fields["agreeYes"].IsChecked);
        Assert.True(fields["sizeLarge"].IsChecked);
        Assert.Equal("Blue", fields["colour"].Value);
        Assert.Equal("grace@example.org", fields["email"].Value);
    }

    [AvaloniaFact]
    public void PlacingTextATextBoxAndAPictureThenMovingAndRemovingThePicture()
    {
        var (window, path) = Open(TestPdf.Pages("Placing page"));
        var picture = Path.Combine(_folder, "picture.png");
        using (var bitmap = new SkiaSharp.SKBitmap(80, 60))
        {
            bitmap.Erase(SkiaSharp.SKColors.Orange);
            File.WriteAllBytes(picture, bitmap.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100).ToArray());
        }
        // Turning on text editing shows the edit panel, and its buttons appear once it has been
        // filled.
        window.FindControl<ToggleButton>("EditTextToggle")!.IsChecked = true;
        var panel = window.FindControl<StackPanel>("EditContent")!;
        WaitFor(() => panel.GetLogicalDescendants().OfType<Button>().Any());

        void AddText(string words, double x0, double y0, double x1, double y1)
        {
            Click(Find(panel, "Add a text box"));
            Drag(window, x0, y0, x1, y1);
            var dialog = Dialog<TextBoxDialog>(window);
            dialog.GetLogicalDescendants().OfType<TextBox>().Single().Text = words;
            Click(Find(dialog, "Add"));
            Status(window, "Text box added");
        }
        // The first box comes from a click (equal ends) at 0.2, 0.3; the second from a drag from
        // 0.3, 0.6 to 0.8, 0.7.
        AddText("Clicked words", 0.2, 0.3, 0.2, 0.3);
        AddText("Words in a dragged box", 0.3, 0.6, 0.8, 0.7);

        // The queued path answers the open picker that Add a picture shows; the picture is then
        // placed by a click on the page while the placement bar is up.
        Pick(picture);
        Click(Find(panel, "Add a picture"));
        WaitFor(() => window.FindControl<Control>("PlacementBar")!.IsVisible);
        Drag(window, 0.5, 0.4, 0.5, 0.4);
        Status(window, "Picture added");
        // The new picture is selected: drag it up and to the right.
        Drag(window, 0.5, 0.4, 0.7, 0.25);
        Status(window, "Picture moved");
        Save(window);
        using (var saved = Read(path))
        {
            var moved = saved.GetPictures(0).Single().Bounds;
            // Saved bounds use the same top-down page fractions as Drag, so the moved picture's
            // centre sits near (0.7, 0.25) to one decimal.
            Assert.Equal(0.7, (moved.Left + moved.Right) / 2, 1);
            Assert.Equal(0.25, (moved.Top + moved.Bottom) / 2, 1);
            // The clicked box's text starts at its click height of 0.3. The dragged box's text
            // lies inside its box, allowing 0.02 above its 0.6 top.
            Assert.Equal(0.3, saved.GetPageText(0).Find("Clicked words").Single().Rects[0].Top, 1);
            var boxed = saved.GetPageText(0).Find("dragged box").Single().Rects[0];
            Assert.InRange(boxed.Left, 0.3, 0.8);
            Assert.InRange(boxed.Top, 0.58, 0.7);
        }

        // Chosen again with one click, it goes with Delete.
        Click(Find(panel, "Deselect"));
        // A click on the moved picture's centre selects it again, and Delete then removes it.
        Drag(window, 0.7, 0.25, 0.7, 0.25);
        Status(window, "Picture selected");
        window.KeyPress(Key.Delete, RawInputModifiers.None, PhysicalKey.Delete, "");
        Status(window, "Picture removed");
        Save(window);
        window.Close();
        using var removed = Read(path);
        Assert.Empty(removed.GetPictures(0));
    }

    [AvaloniaFact]
    public void SignaturesTypedInEachFontAndDrawnArePlacedAndKept()
    {
        var (window, path) = Open(TestPdf.Pages("Contract"));
        window.FindControl<ToggleButton>("FillSignToggle")!.IsChecked = true;
        var panel = window.FindControl<StackPanel>("FillSignContent")!;

        void Sign(Action<SignatureDialog> make, double y)
        {
            Click(Find(panel, "Add my signature or initials…"));
            var dialog = Dialog<SignatureDialog>(window);
            make(dialog);
            Click(Find(dialog, "Use this signature"));
            WaitFor(() => window.FindControl<Control>("PlacementBar")!.IsVisible);
            Drag(window, 0.5, y, 0.5, y);
            Status(window, "Signature added to page 1");
        }
        void Typed(SignatureDialog dialog, int font)
        {
            Click(Find(dialog, "Type"));
            dialog.GetLogicalDescendants().OfType<TextBox>().Single().Text = "Ada Lovelace";
            // Font choices are radio buttons; choices 0 and 1 show up below as Elegant and Casual
            // in the saved signatures.
            dialog.GetLogicalDescendants().OfType<RadioButton>().ElementAt(font).IsChecked = true;
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        }
        Sign(dialog => Typed(dialog, 0), 0.3);
        Sign(dialog => Typed(dialog, 1), 0.5);
        Sign(dialog =>
        {
            var ink = dialog.GetLogicalDescendants().OfType<InkCanvas>().Single();
            // y rises 10 per step and wraps every 40: x = 20 gives 80, 30 gives 90 and 40 drops
            // back to 60, which draws a zigzag stroke.
            Point At(double x) => ink.TranslatePoint(new Point(x, 60 + x % 40), dialog)!.Value;
            dialog.MouseDown(At(20), MouseButton.Left);
            for (var x = 30; x < 300; x += 10) dialog.MouseMove(At(x), RawInputModifiers.LeftMouseButton);
            dialog.MouseUp(At(300), MouseButton.Left);
        }, 0.7);

        Save(window);
        window.Close();
        using (var saved = Read(path))
            Assert.Equal(2, saved.GetPageText(0).Find("Ada Lovelace").Count);
        // The signatures used are kept for later: both typed fonts and the drawn ink are loaded
        // back.
        var kept = SavedSignatures.Load();
        Assert.Contains(kept, s => s.Kind == "text" && s.Font == SignatureFont.Elegant);
        Assert.Contains(kept, s => s.Kind == "text" && s.Font == SignatureFont.Casual);
        Assert.Contains(kept, s => s.Kind == "ink");
    }

    [AvaloniaFact]
    public void PreparingAFormAddsFieldsThatCanBeFilled()
    {
        var (window, path) = Open(TestPdf.Pages("Your name\nComments"));
        // Prepare a form is found as a button by its text anywhere in the window.
        Click(Find(window, "Prepare a form"));
        WaitFor(() => window.FindControl<Control>("PrepareBar")!.IsVisible);

        void Field(string kind, string name, double x0, double y0, double x1, double y1)
        {
            Click(window.FindControl<Button>(kind)!);
            Drag(window, x0, y0, x1, y1);
            var dialog = Dialog<NewFieldDialog>(window);
            dialog.GetLogicalDescendants().OfType<TextBox>().Single().Text = name;
            Click(Find(dialog, "Add field"));
            Status(window, $"Added \"{name}\"");
        }
        // Each field kind has its own button: the drag sets the field's rectangle, and the dialog
        // names the field.
        Field("PrepareTextButton", "Full name", 0.4, 0.08, 0.8, 0.12);
        Field("PrepareMultilineButton", "Remarks", 0.1, 0.2, 0.8, 0.35);
        Field("PrepareCheckboxButton", "I agree", 0.1, 0.4, 0.14, 0.43);
        Field("PrepareSignatureButton", "Applicant signature", 0.4, 0.4, 0.8, 0.48);

        // Done hands over to Fill & Sign, where the new fields are filled in.
        Click(window.FindControl<Button>("PrepareDoneButton")!);
        var panel = window.FindControl<StackPanel>("FillSignContent")!;
        // Fill & Sign then lists two text boxes, one for the one-line field and one for the
        // multi-line field; the check box and the signature field get none.
        WaitFor(() => panel.GetLogicalDescendants().OfType<TextBox>().Count() == 2);
        var boxes = panel.GetLogicalDescendants().OfType<TextBox>().ToList();
        boxes[0].Text = "Alan Turing";
        boxes[0].RaiseEvent(new RoutedEventArgs(InputElement.LostFocusEvent));
        panel.GetLogicalDescendants().OfType<CheckBox>().Single().IsChecked = true;
        Save(window);
        window.Close();

        using var saved = Read(path);
        var fields = saved.GetFormFields();
        // Spaces in names become underscores, and fields keep the order in which they were added.
        Assert.Equal(["Full_name", "Remarks", "I_agree", "Applicant_signature"], fields.Select(f => f.Name));
        Assert.Equal([FormFieldKind.Text, FormFieldKind.Text, FormFieldKind.Checkbox, FormFieldKind.Signature], fields.Select(f => f.Kind));
        Assert.True(fields[1].IsMultiline);
        Assert.Equal("Alan Turing", fields[0].Value);
        Assert.True(fields[2].IsChecked);
        Assert.Empty(saved.GetSignatures());   // an empty signature field is no signature
    }

    [AvaloniaFact]
    public void AStampWithTheDateAndMyNameGoesWhereItIsPut()
    {
        // Details are saved before the window opens, so the stamp can carry the name.
        Assert.True(new MyDetails { FullName = "Grace Hopper" }.Save());
        var (window, path) = Open(TestPdf.Pages("Invoice"));
        Click(Find(window, "Add a stamp"));
        var dialog = Dialog<StampDialog>(window);
        Click(Find(dialog, "PAID"));
        Click(Find(dialog, "Choose where it goes"));
        WaitFor(() => window.FindControl<Control>("PlacementBar")!.IsVisible);
        Drag(window, 0.6, 0.3, 0.6, 0.3);
        Status(window, "PAID stamp added");
        Save(window);
        window.Close();

        using var saved = Read(path);
        var stamp = Assert.Single(saved.GetComments(0));
        Assert.Equal(CommentKind.Stamp, stamp.Kind);
        // The stamp text is the label, then the date formatted as here, then the name after a
        // middle dot.
        Assert.Equal($"PAID\n{DateTime.Now:MMM d, yyyy} · Grace Hopper", stamp.Text);
        // The stamp centres on the click at (0.6, 0.3), to two decimals.
        Assert.Equal(0.6, (stamp.Rect.Left + stamp.Rect.Right) / 2, 2);
        Assert.Equal(0.3, (stamp.Rect.Top + stamp.Rect.Bottom) / 2, 2);
    }

    [AvaloniaFact]
    public void ACertificateFromAFileSignsAndAChangedCopyReadsAltered()
    {
        var pfx = Path.Combine(_folder, "ada.pfx");
        // A self-signed RSA certificate for digital signatures, valid from a day ago for a year,
        // saved as a password-protected PFX.
        using (var key = RSA.Create(2048))
        {
            var request = new CertificateRequest("CN=Ada Lovelace", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, false));
            using var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
            File.WriteAllBytes(pfx, certificate.Export(X509ContentType.Pfx, "secret"));
        }
        var signed = Path.Combine(_folder, "signed.pdf");
        var (window, _) = Open(TestPdf.Pages("Contract"));
        Click(Find(window, "Use a certificate"));
        var dialog = Dialog<CertificateDialog>(window);

        void UseFile(string password)
        {
            Pick(pfx);
            Click(Find(dialog, "Use a certificate file (.pfx)…"));
            // The password dialog is owned by the certificate dialog, not by the main window.
            var ask = Dialog<PasswordDialog>(dialog);
            ask.GetLogicalDescendants().OfType<TextBox>().Single().Text = password;
            Click(Find(ask, "OK"));
        }
        UseFile("wrong");
        // A wrong password leaves the certificate dialog open with its error showing, so the same
        // file can be picked again.
        WaitFor(() => dialog.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.IsVisible && t.Text == "That password isn't right, or the file isn't a certificate NorroNix can use."));
        UseFile("secret");
        WaitFor(() => window.FindControl<Control>("PlacementBar")!.IsVisible);
        // Placing the signature saves a signed copy, so the answer for the save picker is queued
        // before the drag.
        Pick(signed);
        Drag(window, 0.2, 0.3, 0.6, 0.4);
        Status(window, "Signed and saved as signed.pdf");
        var panel = window.FindControl<StackPanel>("FillSignContent")!;
        Assert.Contains(panel.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text == "Valid signature");
        window.Close();

        using (var document = Read(signed))
            Assert.Equal(SignatureState.Valid, Assert.Single(document.GetSignatures()).State);
        var bytes = File.ReadAllBytes(signed);
        var at = bytes.AsSpan().IndexOf("Contract"u8);
        // at + 7 is the final 't' of "Contract". Writing 's' there changes one content byte
        // without moving any offset, so the file still opens but its signature reads as altered.
        bytes[at + 7] = (byte)'s';
        using var changed = PdfDocument.Open(bytes).Document!;
        Assert.Contains("altered", Assert.Single(changed.GetSignatures()).Summary);
    }
}
