/*
 * Headless test of the desktop startup path. It checks that MainWindow opens with the expected
 * title and that the welcome page is both its current view model and its only WelcomeView.
 */
using Avalonia;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using ixvaZo.LinkSync.ViewModels;
using ixvaZo.LinkSync.Views;

namespace LinkSync.Tests;

public class AppStartTests
{
    [AvaloniaFact]
    public void Program_opens_the_main_window_on_the_welcome_page()
    {
        // Called directly so the main-window setup runs against the headless test lifetime.
        Application.Current!.OnFrameworkInitializationCompleted();

        var window = Assert.IsType<MainWindow>(TestApp.Lifetime.MainWindow);
        window.Show();

        Assert.Equal("数据迁移 v1.0.0", window.Title);
        Assert.IsType<WelcomeViewModel>(Assert.IsType<MainWindowViewModel>(window.DataContext).CurrentView);
        Assert.Single(window.GetVisualDescendants().OfType<WelcomeView>());
        window.Close();
    }
}
