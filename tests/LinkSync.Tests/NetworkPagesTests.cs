/*
 * Headless tests of the network steps. They cover the welcome page's start button, the target-side
 * adapter list and server start, the IP dialog's validation and successful connection, and the
 * dialog staying open after an unreachable share is reported.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using ixvaZo.LinkSync.Models;
using ixvaZo.LinkSync.ViewModels;
using ixvaZo.LinkSync.Views;

namespace LinkSync.Tests;

public class NetworkPagesTests
{
    [AvaloniaFact]
    public async Task Start_button_opens_the_network_page()
    {
        var main = await SourcePc.NewMainAsync();
        var window = SourcePc.ShowWindow(main);

        // The button is found by its visible text, and its command is invoked directly, as a click
        // would.
        var start = window.GetVisualDescendants().OfType<Button>().Single(b => (string?)b.Content == "开始");
        start.Command!.Execute(start.CommandParameter);

        Assert.IsType<NetworkInfoViewModel>(main.CurrentView);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Network_page_lists_ipv4_adapters_and_starts_the_server()
    {
        await TargetPc.StartAsync();
        var page = TargetPc.NetworkPage;

        // Loopback must be listed with a name. Adapters without IPv4, which NetworkInfoReader
        // returns with empty addresses, must be filtered out.
        Assert.Contains(page.NetworkInfos, n => n.IPv4Address == "127.0.0.1" && n.InterfaceName != "");
        Assert.All(page.NetworkInfos, n => Assert.NotEqual("", n.IPv4Address));
        // The status compares the count of every adapter the OS reports with the count of IPv4
        // adapters kept.
        Assert.Equal($"发现 {NetworkInterface.GetAllNetworkInterfaces().Length} 个网络配置，其中可用网络 {page.NetworkInfos.Count} 个", page.RefreshNetworkStatus);
        // A successful connect shows the server is listening on 8888.
        using (var probe = new TcpClient())
        {
            await probe.ConnectAsync(IPAddress.Loopback, 8888);
        }

        // Refreshing again still lists loopback and still reports the service as started.
        await page.RefreshNetworkCommand.ExecuteAsync(null);
        Assert.Contains(page.NetworkInfos, n => n.IPv4Address == "127.0.0.1");
        Assert.StartsWith("网络服务已经成功启动", page.Status);
    }

    [AvaloniaFact]
    public async Task Connect_dialog_checks_the_address_then_connects_and_shows_settings()
    {
        var main = await SourcePc.NewMainAsync();
        TestApp.UseHome(TargetPc.Home);
        // Creating this folder makes the C$ share path exist; off Windows it is an ordinary folder
        // in the working directory.
        Directory.CreateDirectory(@"\\127.0.0.1\C$");
        var window = SourcePc.ShowWindow(main);
        main.SwitchMenu("network");
        var showing = ((NetworkInfoViewModel)main.CurrentView).ShowIpDialogCommand.ExecuteAsync(null);
        var dialog = Assert.IsType<IpInputDialog>(Assert.Single(window.OwnedWindows));
        var input = (IpInputDialogViewModel)dialog.DataContext!;

        // An empty address and an out-of-range octet are each refused with their own message, and
        // the dialog stays open.
        await input.ConnectTargetPCCommand.ExecuteAsync(null);
        Assert.Equal("请输入IP地址", input.ErrorMessage);
        input.IpAddress = "300.1.2.3";
        await input.ConnectTargetPCCommand.ExecuteAsync(null);
        Assert.Equal("请输入有效的IP地址", input.ErrorMessage);
        Assert.True(dialog.IsVisible);

        input.IpAddress = "127.0.0.1";
        await input.ConnectTargetPCCommand.ExecuteAsync(null);
        await showing;

        Assert.False(dialog.IsVisible);
        var client = main._tcpClientService;
        Assert.Equal((ConnectionStatus.Connected, "127.0.0.1", 8888), (client.ConnectionInfo.Status, client.ConnectionInfo.TargetIp, client.ConnectionInfo.Port));
        Assert.IsType<SyncSettingsViewModel>(main.CurrentView);
        await client.DisconnectAsync();
        window.Close();
    }

    [AvaloniaFact]
    public async Task Unreachable_share_lists_the_reasons_and_the_dialog_stays_open_until_cancel()
    {
        var main = await SourcePc.NewMainAsync();
        var window = SourcePc.ShowWindow(main);
        main.SwitchMenu("network");
        var showing = ((NetworkInfoViewModel)main.CurrentView).ShowIpDialogCommand.ExecuteAsync(null);
        var dialog = Assert.IsType<IpInputDialog>(Assert.Single(window.OwnedWindows));
        var input = (IpInputDialogViewModel)dialog.DataContext!;

        // The share check for this address fails, and a message box titled for the failure opens
        // while the command is pending.
        input.IpAddress = "127.0.0.9";
        var checking = input.ConnectTargetPCCommand.ExecuteAsync(null);
        await TestApp.WaitUntil(() => TestApp.Lifetime.Windows.Any(w => w.Title == "连接失败"));
        var box = TestApp.Lifetime.Windows.Single(w => w.Title == "连接失败");
        Assert.Contains(box.GetVisualDescendants().OfType<TextBlock>(), t => t.Text!.Contains(@"共享路径不存在：\\127.0.0.9\C$"));
        box.Close();
        // Closing the box lets the pending connect command finish, with the dialog still open and
        // showing an error.
        await checking;
        Assert.True(input.HasError);
        Assert.True(dialog.IsVisible);

        input.CancelCommand.Execute(null);
        await showing;

        Assert.Empty(window.OwnedWindows);
        Assert.IsType<NetworkInfoViewModel>(main.CurrentView);
        // Cancel leaves the user on the network page with no connection.
        Assert.Equal(ConnectionStatus.Disconnected, main._tcpClientService.ConnectionInfo.Status);
        window.Close();
    }
}
