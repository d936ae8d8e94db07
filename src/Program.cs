/*
 * Entry point. It sets up a Serilog console logger and runs the Avalonia desktop app until it
 * closes, flushing the log in finally so it is flushed even if startup throws.
 */
using Avalonia;
using Serilog;

namespace ixvaZo.LinkSync;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        Log.Logger = new LoggerConfiguration().WriteTo.Console().CreateLogger();
        try
        {
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }
        finally
        {
            Log.CloseAndFlush();
        }
    }

    // Avalonia 的设计器也使用这个方法
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
