/*
 * Starts the Avalonia desktop application with App, platform detection, the Inter font and logging
 * to trace output.
 */
using Avalonia;
using System;

namespace JalnoRia.Windows;

internal static class Program
{
    /// <summary>
    /// Main blocks until the classic desktop lifetime ends.
    /// </summary>
    [STAThread]
    public static void Main(string[] args) => BuildAvaloniaApp()
        .StartWithClassicDesktopLifetime(args);

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UsePlatformDetect()
        .WithInterFont()
        .LogToTrace();
}
