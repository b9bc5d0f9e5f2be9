extern alias cli;

using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using NorroNix.App;

namespace NorroNix.Tests.App;

/// <summary>The editing jobs, each done through the real window the way a person does it.</summary>
public sealed class EditingJobsTests
{
    /// <summary>Runs the window's loop, timers included, until <paramref name="done"/> holds.</summary>
    private static void Until(Func<bool> done)
    {
        var until = DateTime.UtcNow.AddSeconds(20);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < until, "Timed out waiting for the window.");
            Dispatcher.UIThread.MainLoop(new CancellationTokenSource(20).Token);
        }
    }

    private static MainWindow Open(string path, int pages)
    {
        var window = new MainWindow();
        window.Show();
        window.OpenOnStartup(path);
        var panel = window.FindControl<StackPanel>("PagesPanel")!;
        Until(() => panel.GetVisualDescendants().OfType<PageView>().Count() == pages);
        return window;
    }

    private static T Named<T>(Window window, string name) where T : Control => window.FindControl<T>(name)!;

    /// <summary>A press and release of the left button in the middle of <paramref name="control"/>.</summary>
    private static void Click(Window window, Control control, RawInputModifiers modifiers = RawInputModifiers.None)
    {
        var at = control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), window)!.Value;
        window.MouseDown(at, MouseButton.Left, modifiers);
        window.MouseUp(at, MouseButton.Left, modifiers);
        Dispatcher.UIThread.RunJobs();
    }

    private static Button PanelButton(Control panel, string name) => panel.GetVisualDescendants().OfType<Button>()
        .First(b => AutomationProperties.GetName(b) == name);

    private static void Save(Window window)
    {
        window.KeyPress(Key.S, RawInputModifiers.Control, PhysicalKey.S, "s");
        Until(() => Named<TextBlock>(window, "StatusText").Text!.StartsWith("Saved"));
    }

    /// <summary>What the command line says of a PDF.</summary>
    private static string Cli(params string[] args)
    {
        var output = new StringWriter();
        Assert.Equal(0, cli::NorroNix.Cli.Cli.Run(args, output));
        return output.ToString();
    }

    [AvaloniaFact]
    public void EditTextChangesAParagraphAndSaysWhyATurnedOneCant()
    {
        const string content = "BT /F1 24 Tf 1 0 0 1 72 720 Tm (Straight words) Tj 0 1 -1 0 300 300 Tm (Turned words) Tj ET";
        var path = TestPdf.Write(TestPdf.Build([
            "<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [4 0 R] /Count 1 >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /Font << /F1 3 0 R >> >> /Contents 5 0 R >>",
            $"<< /Length {content.Length} >>\nstream\n{content}\nendstream"]));
        var window = Open(path, 1);
        Click(window, Named<ToggleButton>(window, "EditTextToggle"));
        var page = Named<StackPanel>(window, "PagesPanel");
        List<ParagraphOutline> outlines = [];
        Until(() => (outlines = page.GetVisualDescendants().OfType<ParagraphOutline>().ToList()).Count == 2);

        var turned = outlines.Single(o => AutomationProperties.GetName(o)!.StartsWith("Can't edit"));
        Click(window, turned);
        Assert.Contains("turned", Named<TextBlock>(window, "StatusText").Text);

        Click(window, outlines.Single(o => o != turned));
        var edit = Named<StackPanel>(window, "EditContent");
        var box = edit.GetVisualDescendants().OfType<TextBox>().Single();
        Assert.Equal("Straight words", box.Text);
        box.Text = "Goodbye planet";
        Until(() => edit.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text?.StartsWith("Shown on the page") == true));
        PanelButton(edit, "Apply").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Until(() => Named<TextBlock>(window, "StatusText").Text!.StartsWith("Paragraph changed"));
        Save(window);
        window.Close();

        var text = Cli("text", path);
        Assert.Contains("Goodbye planet", text);
        Assert.DoesNotContain("Straight", text);
    }
}
