using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(VkConverter.Tests.App.TestAppBuilder))]

namespace VkConverter.Tests.App;

/// <summary>
/// The real App on Avalonia's headless platform, for view models that need a dispatcher; Skia decodes
/// the preview's JPEG.
/// </summary>
public static class TestAppBuilder
{
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<VkConverter.App>()
            .UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}
