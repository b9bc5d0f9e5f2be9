using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml;

namespace NorroNix.App;

/// <summary>
/// The application: its theme and styles (App.axaml), and the main window, which opens the file
/// named on the command line if there is one.
/// </summary>
public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var window = new MainWindow();
            desktop.MainWindow = window;
            // "NorroNix some.pdf", as a file manager's "Open with" starts it: the first argument
            // is the file.
            if (desktop.Args is { Length: > 0 } args && !string.IsNullOrWhiteSpace(args[0]))
                window.OpenOnStartup(args[0]);
        }
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Gives each button under <paramref name="window"/> that has no accessible name the one a
    /// sighted person reads: its tooltip text, or else its own text. Buttons that show only an
    /// icon or a symbol (‹, +) are then read out by what they do. A name already set is kept, and
    /// a button with neither stays unnamed, so a later pass can still name it.
    /// </summary>
    internal static void NameButtons(Window window)
    {
        // The logical tree holds the buttons as soon as the window's content is built, before it
        // is shown.
        foreach (var button in window.GetLogicalDescendants().OfType<Button>())
        {
            if (!string.IsNullOrEmpty(AutomationProperties.GetName(button))) continue;
            var name = ToolTip.GetTip(button) as string ?? button.Content as string;
            if (!string.IsNullOrWhiteSpace(name))
                AutomationProperties.SetName(button, name.Trim());
        }
    }
}
