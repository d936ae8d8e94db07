/*
 * Lists the machine's network adapters that have an IPv4 address, starts the shared TCP server
 * once at least one is usable, and opens the IP dialog to connect to another machine. Adapter data
 * is read off the UI thread, then added one by one while a status line follows the progress.
 * Connecting goes through the main view model's client service and moves to the settings page when
 * it succeeds.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using ixvaZo.LinkSync.Models;
using ixvaZo.LinkSync.Services;
using ixvaZo.LinkSync.Views;


namespace ixvaZo.LinkSync.ViewModels;

public partial class NetworkInfoViewModel : ViewModelBase {

    private readonly MainWindowViewModel _mainViewModel;
    [ObservableProperty] private ObservableCollection<NetworkInterfaceInfo> _networkInfos = new();

    [ObservableProperty] private bool _isRefreshing;

    [ObservableProperty] private string _refreshNetworkStatus;
    [ObservableProperty] private string _status = "";

    public NetworkInfoViewModel(MainWindowViewModel mainViewModel) {
        _mainViewModel = mainViewModel;

        IsRefreshing = true;
        IsRefreshing = false;
        RefreshNetworkStatus = "";
        // Building the view model starts the first scan right away, and the command's task is not
        // awaited here.
        RefreshNetworkCommand.Execute(null);

    }


    [RelayCommand]
    private async Task RefreshNetworkAsync() {
        NetworkInfos.Clear();
        // IsRefreshing stops a second scan from overlapping a running one, and the finally block
        // below always resets it.
        if (IsRefreshing) return;

        try {
            IsRefreshing = true;
            RefreshNetworkStatus = "开始检索计算机配置信息";
            // GetAllNetworkInterfaces runs on a pool thread so the window stays responsive while
            // adapters are read.
            var deviceNetworkInfos = await Task.Run(() => new NetworkInfoReader().GetAllNetworkInterfaces());

            if (deviceNetworkInfos != null) {
                int canUseCount = 0;
                foreach (var network in deviceNetworkInfos) {
                    RefreshNetworkStatus = network.InterfaceName ?? "";
                    // Only adapters with an IPv4 address are shown and counted as usable. IPv6-only
                    // adapters are skipped; the total counts every adapter.
                    if (!string.IsNullOrEmpty(network.IPv4Address)) {
                        NetworkInfos.Add(network);
                        canUseCount++;
                    }
                    // The short delay yields between adapters so each name can show in
                    // RefreshNetworkStatus before the next one replaces it.
                    await Task.Delay(10);
                }
                RefreshNetworkStatus = $"发现 {deviceNetworkInfos.Count} 个网络配置，其中可用网络 {canUseCount} 个";
                if (canUseCount > 0) {
                   
                   // The server is started without awaiting it. StartServerAsync catches and logs
                   // its own failures, so the Status message below is set whether or not the
                   // server really started.
                   _= _mainViewModel.StartServerAsync();

                    Status = $"网络服务已经成功启动。请选择上面的网络 IP 地址，连到 {TcpServerService.Port} 端口。";
                }
                else {
                    Status = $"没有可以使用的网络，请检查网线或WIFI是否正常连接。";
                }
            }
            else {
                RefreshNetworkStatus = $"未发现可用的网络，请检查网线或无线是否已经接入网络";
            }
        }
        catch (Exception ex) {
            Status = $"出错啦：{ex.Message}";
        }
        finally {
            IsRefreshing = false;
        }
    

    }


    
    [RelayCommand]
    private async Task ShowIpDialogAsync()
    {
        var viewModel = new IpInputDialogViewModel();
        var dialog = new IpInputDialog { DataContext = viewModel };
        
        var ownerWindow = (Avalonia.Application.Current?.ApplicationLifetime 
                          as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        // Without a classic desktop main window to own the dialog, the command does nothing.
        if (ownerWindow == null)
            return;
        
        var result = await dialog.ShowDialog<bool>(ownerWindow);
        // A connection attempt on TcpServerService.Port happens only for a true dialog result with
        // a non-empty address.
        if (result && !string.IsNullOrEmpty(viewModel.IpAddress))
        {
                // 处理连接逻辑
            try {
                Status = "正在连接到" + viewModel.IpAddress;
                
                await _mainViewModel._tcpClientService.ConnectAsync(viewModel.IpAddress, TcpServerService.Port);
                // The settings page opens only after ConnectAsync finishes without throwing. A
                // failure keeps the current page and puts the message in Status.
                _mainViewModel.SwitchMenu("settings");
            }
            catch(Exception ex) {
                viewModel.ErrorMessage = $"连接失败: {ex.Message}";
                Status = $"连接失败: {ex.Message}";
            }
            
        }
    }
    
}
