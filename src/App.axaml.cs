/*
 * Avalonia application object. It loads its XAML, and on a classic desktop lifetime it opens
 * MainWindow bound to a MainWindowViewModel that owns a new TCP server service and a new TCP
 * client service.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using ixvaZo.LinkSync.Services;
using ixvaZo.LinkSync.ViewModels;
using ixvaZo.LinkSync.Views;

namespace ixvaZo.LinkSync;

public partial class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Other lifetimes, such as single-view, get no main window here.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new MainWindow
            {
                DataContext = new MainWindowViewModel(new TcpServerService(), new TcpClientService()),
            };
        }

        base.OnFrameworkInitializationCompleted();
    }
}
