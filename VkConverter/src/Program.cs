/*
 * Builds and starts the Avalonia desktop app with the App class, platform detection, trace logging
 * and the classic desktop lifetime.
 */
using Avalonia;
using System;

namespace VkConverter;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args) => BuildAvaloniaApp()
        .StartWithClassicDesktopLifetime(args);

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();
}
