using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(NorroNix.Tests.App.TestApp))]

namespace NorroNix.Tests.App;

/// <summary>The real App, on Avalonia's headless platform, drawn with Skia so screenshots show the pages.</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<NorroNix.App.App>()
        .UseSkia()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}
