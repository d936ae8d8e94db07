using System.Diagnostics;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using ixvaZo.LinkSync;
using ixvaZo.LinkSync.Services;
using ixvaZo.LinkSync.ViewModels;
using ixvaZo.LinkSync.Views;

[assembly: AvaloniaTestApplication(typeof(LinkSync.Tests.TestApp))]
// One application and one UI thread for the whole run, as in the program: the target PC's server
// keeps serving from it.
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]
// Tests set HOME (this user's profile folder) and share port 8888, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LinkSync.Tests;

public static class TestApp
{
    public static readonly ClassicDesktopStyleApplicationLifetime Lifetime = new() { ShutdownMode = ShutdownMode.OnExplicitShutdown };

    public static AppBuilder BuildAvaloniaApp()
    {
        var builder = AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
        // As StartWithClassicDesktopLifetime does, so that App and the pages find their main window.
        // The headless session sets the app up itself, and only this field carries a lifetime into it.
        typeof(AppBuilder).GetField("_lifetime", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(builder, Lifetime);
        return builder;
    }

    public static string NewFolder(string name) =>
        Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "linksync-tests", Guid.NewGuid().ToString("N"), name)).FullName;

    public static void UseHome(string home) => Environment.SetEnvironmentVariable("HOME", home);

    public static async Task WaitUntil(Func<bool> condition)
    {
        var clock = Stopwatch.StartNew();
        while (!condition() && clock.Elapsed < TimeSpan.FromSeconds(15))
        {
            await Task.Delay(20);
        }
        Assert.True(condition(), "timed out");
    }
}

/// <summary>
/// The target PC as its user starts it: welcome page, then the network page, which starts the TCP
/// server on port 8888 with its own profile folder. Started once for the whole run.
/// </summary>
public static class TargetPc
{
    public static readonly string Home = TestApp.NewFolder("target-home");
    public static MainWindowViewModel Main { get; private set; } = null!;
    public static NetworkInfoViewModel NetworkPage { get; private set; } = null!;

    public static async Task StartAsync()
    {
        if (Main != null) return;
        var sourceHome = Environment.GetEnvironmentVariable("HOME");
        TestApp.UseHome(Home);
        Main = new MainWindowViewModel(new TcpServerService(), new TcpClientService());
        ((WelcomeViewModel)Main.CurrentView).GotoNextViewCommand.Execute(null);
        NetworkPage = (NetworkInfoViewModel)Main.CurrentView;
        await TestApp.WaitUntil(() => NetworkPage.Status.StartsWith("网络服务已经成功启动"));
        TestApp.UseHome(sourceHome!);
    }
}

/// <summary>The source PC: its own main view model, whose server is never the one it connects to.</summary>
public static class SourcePc
{
    public static async Task<MainWindowViewModel> NewMainAsync()
    {
        await TargetPc.StartAsync();
        return new MainWindowViewModel(new TcpServerService(), new TcpClientService());
    }

    public static MainWindow ShowWindow(MainWindowViewModel main)
    {
        var window = new MainWindow { DataContext = main };
        TestApp.Lifetime.MainWindow = window;
        window.Show();
        return window;
    }
}
