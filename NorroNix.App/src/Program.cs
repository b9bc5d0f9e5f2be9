/*
 * Starts the desktop app after hooking two last-resort handlers that write failures nothing else
 * caught to the error log.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using NorroNix.Engine;

namespace NorroNix.App;

/// <summary>
/// Starts the application and logs failures that nothing else caught.
/// </summary>
internal static class Program
{
    /// <summary>The application's entry point.</summary>
    [STAThread]
    public static void Main(string[] args)
    {
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            // ExceptionObject can be any object, so only real exceptions are logged.
            if (e.ExceptionObject is Exception error)
                ErrorLog.Write("NorroNix stopped unexpectedly", error);
        };
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            ErrorLog.Write("Background work failed", e.Exception);
            // Marked observed after logging, so the runtime treats the failure as handled.
            e.SetObserved();
        };
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();
}
