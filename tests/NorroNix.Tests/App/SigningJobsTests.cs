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

    private static (MainWindow Window, PageView Page, string Path) Open(byte[] pdf)
    {
        var path = TestPdf.Write(pdf);
        Pick();   // registers the stand-in pickers before the window first asks for them
        var window = new MainWindow { Width = 1400, Height = 1000 };
        window.Show();
        window.OpenOnStartup(path);
        var pages = window.FindControl<StackPanel>("PagesPanel")!;
        WaitFor(() => pages.GetLogicalDescendants().OfType<PageView>().Any());
        return (window, pages.GetLogicalDescendants().OfType<PageView>().First(), path);
    }

    private static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>The button showing <paramref name="text"/>, as its words or in a text block inside it.</summary>
    private static Button Find(ILogical root, string text) => root.GetLogicalDescendants().OfType<Button>().First(b =>
        b.Content as string == text || b.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == text));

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
        try { WaitFor(() => status.Text!.StartsWith(starts, StringComparison.Ordinal)); }
        catch (Xunit.Sdk.XunitException) { Assert.Fail($"Status: {status.Text}; open: {string.Join(", ", window.OwnedWindows.Select(w => w.Title))}"); }
    }

    /// <summary>A press at one fraction of the page and a release at another (the same spot for a click).</summary>
    private static void Drag(Window window, PageView page, double x0, double y0, double x1, double y1)
    {
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        Point At(double x, double y) => page.Overlay.TranslatePoint(
            new Point(x * page.Overlay.Bounds.Width, y * page.Overlay.Bounds.Height), window)!.Value;
        window.MouseDown(At(x0, y0), MouseButton.Left);
        window.MouseMove(At((x0 + x1) / 2, (y0 + y1) / 2), RawInputModifiers.LeftMouseButton);
        window.MouseMove(At(x1, y1), RawInputModifiers.LeftMouseButton);
        window.MouseUp(At(x1, y1), MouseButton.Left);
    }

    private static void Save(MainWindow window)
    {
        window.KeyPress(Key.S, RawInputModifiers.Control, PhysicalKey.S, "s");
        Status(window, "Saved");
    }

    private static PdfDocument Read(string path) => PdfDocument.Open(path).Document!;

    /// <summary>
    /// The file pickers answer with these paths, in turn, instead of showing a picker. Avalonia's
    /// storage interfaces can't be implemented in code, so a DispatchProxy stands in for them.
    /// </summary>
    public class Picks : System.Reflection.DispatchProxy, IStorageProviderFactory
    {
        public static readonly Queue<string> Next = new();
        private string? _path;
        /// <summary>Registers the factory, through the locator Avalonia keeps it in (not public API).</summary>
        static Picks()
        {
            const System.Reflection.BindingFlags any = System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic
                | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Instance;
            var locator = typeof(AvaloniaLocator).GetProperty("CurrentMutable", any)!.GetValue(null)!;
            var binding = locator.GetType().GetMethod("Bind", any)!.MakeGenericMethod(typeof(IStorageProviderFactory)).Invoke(locator, null)!;
            binding.GetType().GetMethod("ToConstant", any)!.MakeGenericMethod(typeof(Picks)).Invoke(binding, [new Picks()]);
        }
        public IStorageProvider CreateProvider(TopLevel topLevel) => Create<IStorageProvider, Picks>();

        private static IStorageFile? Take()
        {
            if (Next.Count == 0) return null;
            var file = Create<IStorageFile, Picks>();
            ((Picks)(object)file)._path = Next.Dequeue();
            return file;
        }

        protected override object? Invoke(System.Reflection.MethodInfo? method, object?[]? args) => method!.Name switch
        {
            "get_CanOpen" or "get_CanSave" => true,
            "get_Path" => new Uri(_path!),
            "get_Name" => Path.GetFileName(_path),
            "OpenFilePickerAsync" => Task.FromResult<IReadOnlyList<IStorageFile>>(Take() is { } file ? [file] : []),
            "SaveFilePickerAsync" => Task.FromResult(Take()),
            // Anything else (start folders, bookmarks) finds nothing.
            _ => method.ReturnType.IsGenericType && method.ReturnType.GetGenericTypeDefinition() == typeof(Task<>)
                ? typeof(Task).GetMethod("FromResult")!.MakeGenericMethod(method.ReturnType.GetGenericArguments()).Invoke(null, [null])
                : method.ReturnType == typeof(bool) ? false : null,
        };
    }

    private static void Pick(params string[] paths)
    {
        Picks.Next.Clear();
        foreach (var path in paths) Picks.Next.Enqueue(path);
    }

    // ------------------------------------------------------------ the jobs

    [AvaloniaFact]
    public void FillAndSignFillsEveryKindOfFieldAndMyDetails()
    {
        var (window, page, path) = Open(Form);
        var panel = window.FindControl<StackPanel>("FillSignContent")!;
        WaitFor(() => panel.GetLogicalDescendants().OfType<TextBox>().Count() == 3);
        var boxes = panel.GetLogicalDescendants().OfType<TextBox>().ToList();

        boxes[0].Text = "Ada Lovelace";
        boxes[0].RaiseEvent(new RoutedEventArgs(InputElement.LostFocusEvent));
        boxes[1].Text = "Line one\nLine two";
        boxes[1].RaiseEvent(new RoutedEventArgs(InputElement.LostFocusEvent));
        panel.GetLogicalDescendants().OfType<CheckBox>().Single().IsChecked = true;
        panel.GetLogicalDescendants().OfType<RadioButton>().Single(r => r.Content as string == "Large").IsChecked = true;
        panel.GetLogicalDescendants().OfType<ComboBox>().Single().SelectedIndex = 2;

        // My details: saved from the details dialog, then filled into the field they match.
        Click(Find(panel, "Edit my details"));
        var details = Dialog<MyDetailsDialog>(window);
        var inputs = details.GetLogicalDescendants().OfType<TextBox>().ToList();
        inputs[0].Text = "Grace Hopper";
        inputs[5].Text = "grace@example.org";
        Click(Find(details, "Save my details"));
        Status(window, "Your details are saved");
        Click(Find(panel, "Fill with my details"));
        Status(window, "Filled 1 field");

        Save(window);
        window.Close();
        using var saved = Read(path);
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
        var (window, page, path) = Open(TestPdf.Pages("Placing page"));
        var picture = Path.Combine(_folder, "picture.png");
        using (var bitmap = new SkiaSharp.SKBitmap(80, 60))
        {
            bitmap.Erase(SkiaSharp.SKColors.Orange);
            File.WriteAllBytes(picture, bitmap.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100).ToArray());
        }
        window.FindControl<ToggleButton>("EditTextToggle")!.IsChecked = true;
        var panel = window.FindControl<StackPanel>("EditContent")!;
        WaitFor(() => panel.GetLogicalDescendants().OfType<Button>().Any());

        void AddText(string words, double x0, double y0, double x1, double y1)
        {
            Click(Find(panel, "Add a text box"));
            Drag(window, page, x0, y0, x1, y1);
            var dialog = Dialog<TextBoxDialog>(window);
            dialog.GetLogicalDescendants().OfType<TextBox>().Single().Text = words;
            Click(Find(dialog, "Add"));
            Status(window, "Text box added");
        }
        AddText("Clicked words", 0.2, 0.3, 0.2, 0.3);
        AddText("Words in a dragged box", 0.3, 0.6, 0.8, 0.7);

        Pick(picture);
        Click(Find(panel, "Add a picture"));
        WaitFor(() => window.FindControl<Control>("PlacementBar")!.IsVisible);
        Drag(window, page, 0.5, 0.4, 0.5, 0.4);
        Status(window, "Picture added");
        // The new picture is selected: drag it up and to the right.
        Drag(window, page, 0.5, 0.4, 0.7, 0.25);
        Status(window, "Picture moved");
        Save(window);
        using (var saved = Read(path))
        {
            var moved = saved.GetPictures(0).Single().Bounds;
            Assert.Equal(0.7, (moved.Left + moved.Right) / 2, 1);
            Assert.Equal(0.25, (moved.Top + moved.Bottom) / 2, 1);
            Assert.Equal(0.3, saved.GetPageText(0).Find("Clicked words").Single().Rects[0].Top, 1);
            var boxed = saved.GetPageText(0).Find("dragged box").Single().Rects[0];
            Assert.InRange(boxed.Left, 0.3, 0.8);
            Assert.InRange(boxed.Top, 0.58, 0.7);
        }

        Click(Find(panel, "Remove this picture"));
        Status(window, "Picture removed");
        Save(window);
        window.Close();
        using var removed = Read(path);
        Assert.Empty(removed.GetPictures(0));
    }
}
