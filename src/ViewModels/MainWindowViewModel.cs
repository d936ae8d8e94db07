/*
 * Runs the main window's navigation and holds the networking state that pages share. It owns the
 * server and client services, which child pages reach through this object. Each menu switch builds
 * a new page view model. The window moves to the sync page when the server reports a connected or
 * authenticated status.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using ixvaZo.LinkSync.Models;
using ixvaZo.LinkSync.Services;

namespace ixvaZo.LinkSync.ViewModels;

public partial class MainWindowViewModel : ViewModelBase {
    public readonly TcpServerService _tcpServerService;
    public readonly TcpClientService _tcpClientService;

    [ObservableProperty] private string _selectedMenu = "welcome";
    [ObservableProperty] private object _currentView = new();
    [ObservableProperty] private TcpConnectionInfo _connectionInfo = new();

    public bool EnableSyncHome { get; set; } = true;
    public List<ServerDiskInfo> SyncDiskOptions = new List<ServerDiskInfo>();
    public string ServerDiskNameSaveTo { get; set; } = "D";

    [ObservableProperty] private ObservableCollection<NetworkInterfaceInfo> _networkInfos = new();

    public MainWindowViewModel(TcpServerService tcpServerService, TcpClientService tcpClientService) {
        _tcpServerService = tcpServerService;
        _tcpClientService = tcpClientService;
        _tcpServerService.StatusChanged += OnStatusChanged;
        SwitchMenu("welcome");
    }

    [RelayCommand]
    public void SwitchMenu(string menuName) {
        // Every call builds a new page view model and passes it this window model. An unknown name
        // still updates SelectedMenu but keeps the current view.
        SelectedMenu = menuName;
        CurrentView = menuName switch {
            "welcome" => new WelcomeViewModel(this),
            "network" => new NetworkInfoViewModel(this),
            "settings" => new SyncSettingsViewModel(this),
            "sync" => new FileSyncViewModel(this),
            _ => CurrentView,
        };
    }

    private void OnStatusChanged(ConnectionStatus status) {
        ConnectionInfo = _tcpClientService.ConnectionInfo;

        // 自动导航到同步页面
        if (ConnectionStatus.Connected == status || ConnectionStatus.Authenticated == status) {
            if (SelectedMenu != "sync") {
                // The switch is posted to the UI thread instead of running inline, so it runs
                // there whichever thread raised the event. The check above skips it when the sync
                // page is already showing.
                Dispatcher.UIThread.Post(() => SwitchMenu("sync"));
            }
        }
    }

    public async Task StartServerAsync() {
        // A failed start is only written to the console, so callers that discard the task, as the
        // network page does, never see the exception.
        try {
            await _tcpServerService.StartServerAsync();
        }
        catch (Exception ex) {
            Console.WriteLine($"TCP服务端启动异常：{ex.Message}");
        }
    }
}
