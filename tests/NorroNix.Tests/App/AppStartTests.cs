/*
 * Starts the real main window headlessly and checks that opening a three-page PDF on startup swaps
 * the home view for the document view, with one PageView per page. WaitFor is the polling helper
 * that the other window tests reuse.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using NorroNix.App;

namespace NorroNix.Tests.App;

public sealed class AppStartTests
{
    /// <summary>Lets the window's posted work and background renders run until <paramref name="done"/> holds.</summary>
    internal static void WaitFor(Func<bool> done, int seconds = 20)
    {
        // The deadline is wall-clock UTC. Each pass drains the UI dispatcher's queued jobs and
        // then sleeps 20 ms, so a condition that never holds fails the test once the time runs
        // out.
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < until, "Timed out waiting for the window.");
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(20);
        }
    }

    [AvaloniaFact]
    public void OpensAPdfAndShowsItsPages()
    {
        var path = TestPdf.Write(TestPdf.Pages("First page", "Second page", "Third page"));
        var window = new MainWindow();
        window.Show();
        Assert.True(window.FindControl<Control>("HomeView")!.IsVisible);

        window.OpenOnStartup(path);
        var pages = window.FindControl<StackPanel>("PagesPanel")!;
        WaitFor(() => pages.GetLogicalDescendants().OfType<PageView>().Count() == 3);

        Assert.True(window.FindControl<Control>("DocumentView")!.IsVisible);
        Assert.Equal("of 3", window.FindControl<TextBlock>("PageCountText")!.Text);
        window.Close();
    }
}
