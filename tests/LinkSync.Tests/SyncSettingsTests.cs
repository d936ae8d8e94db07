using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using ixvaZo.LinkSync.Models;
using ixvaZo.LinkSync.ViewModels;
using ixvaZo.LinkSync.Views;

namespace LinkSync.Tests;

public class SyncSettingsTests
{
    /// <summary>
    /// Status text the page shows once loading and the space check have passed.
    /// </summary>
    private const string Ready = "准备就绪，可以进行下一步啦！";

    /// <summary>
    /// Connects to the target with the given home in effect, then opens the settings page and
    /// returns both view models.
    /// </summary>
    private static async Task<(MainWindowViewModel Main, SyncSettingsViewModel Page)> OpenSettingsAsync(string home)
    {
        var main = await SourcePc.NewMainAsync();
        TestApp.UseHome(home);
        await main._tcpClientService.ConnectAsync("127.0.0.1", 8888);
        main.SwitchMenu("settings");
        return (main, (SyncSettingsViewModel)main.CurrentView);
    }

    [AvaloniaFact]
    public async Task Another_user_on_the_target_is_refused_with_a_warning()
    {
        var home = TestApp.NewFolder("other-user");
        var main = await SourcePc.NewMainAsync();
        var window = SourcePc.ShowWindow(main);
        TestApp.UseHome(home);
        await main._tcpClientService.ConnectAsync("127.0.0.1", 8888);
        main.SwitchMenu("settings");

        // The warning opens asynchronously, so the test polls until it appears.
        await TestApp.WaitUntil(() => window.OwnedWindows.Count == 1);
        var warning = Assert.IsType<WarningDialog>(window.OwnedWindows[0]);
        var message = warning.FindControl<TextBlock>("MessageText")!.Text;
        // The message names both homes, the source's and the target's.
        Assert.Contains(home, message);
        Assert.Contains(TargetPc.Home, message);
        Assert.Equal(ConnectionStatus.Disconnected, main._tcpClientService.ConnectionInfo.Status);
        Assert.IsType<NetworkInfoViewModel>(main.CurrentView);

        warning.GetVisualDescendants().OfType<Button>().Single().RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.Empty(window.OwnedWindows);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Without_a_connection_the_page_says_so_and_gives_no_wrong_user_warning()
    {
        var main = await SourcePc.NewMainAsync();
        var window = SourcePc.ShowWindow(main);
        TestApp.UseHome(TargetPc.Home);

        main.SwitchMenu("settings");

        var page = Assert.IsType<SyncSettingsViewModel>(main.CurrentView);
        // The lost connection is reported in the page status rather than in a warning dialog.
        await TestApp.WaitUntil(() => page.LoadDirectoryItemsStatus.EndsWith("出错了: 与目标计算机的连接已断开，请返回后，重新连接。"));
        Assert.Empty(window.OwnedWindows);
        Assert.False(page.GoNextStepCommand.CanExecute(null));
        window.Close();
    }

    [AvaloniaFact]
    public async Task Same_user_sees_the_rows_and_hands_the_ticked_disks_to_the_sync_page()
    {
        var (main, page) = await OpenSettingsAsync(TargetPc.Home);
        await TestApp.WaitUntil(() => page.LoadDirectoryItemsStatus == Ready);

        Assert.Equal(TargetPc.Home, page.HomeDirectoryPath);
        Assert.Equal(TargetPc.Home, page.ServerHomeDirectory);
        Assert.True(page.ServerHomeDeviceFreeSize > 0);
        Assert.NotEmpty(page.ClientDiskInfos);
        // Each disk's target is a data-share folder at the root of C: or D:, as the pattern
        // requires.
        Assert.All(page.ClientDiskInfos, d => Assert.Matches(@"^[CD]:\\数据共享\(.+\)$", d.TargetPath));
        Assert.True(page.GoNextStepCommand.CanExecute(null));

        // Unticking overwrite is carried straight into the client's sync config.
        page.CheckStatusOverwriteModel = false;
        Assert.False(main._tcpClientService.CurrentSyncConfig.OverwriteExisting);

        var unticked = page.ClientDiskInfos[0];
        unticked.IsSyncEnabled = false;
        // The tick change is announced to the page through its command before moving on.
        page.DiskCheckedChangedCommand.Execute(unticked);
        page.GoNextStepCommand.Execute(null);

        // Only the disks still ticked, in their list order, reach the main view model.
        Assert.Equal(page.ClientDiskInfos.Where(d => d != unticked), main.SyncDiskOptions);
        Assert.IsType<FileSyncViewModel>(main.CurrentView);
        await main._tcpClientService.DisconnectAsync();
    }

    [AvaloniaFact]
    public async Task Space_check_names_what_does_not_fit_and_refresh_starts_over()
    {
        var (_, page) = await OpenSettingsAsync(TargetPc.Home);
        await TestApp.WaitUntil(() => page.LoadDirectoryItemsStatus == Ready);
        foreach (var disk in page.ClientDiskInfos)
        {
            disk.IsSyncEnabled = false;
        }

        // With no disk and no home ticked, the page asks for a selection and blocks the next step.
        page.CheckStatusDiskC = false;
        Assert.Equal("请在文件选择中勾选需要同步的项目", page.LoadDirectoryItemsStatus);
        Assert.False(page.GoNextStepCommand.CanExecute(null));

        // Making the home exactly as large as the free space on the target's home drive makes C:
        // fail the space check.
        page.HomeDirectorySize = page.ServerHomeDeviceFreeSize;
        page.CheckStatusDiskC = true;
        Assert.StartsWith(@"磁盘空间不足，不能执行同步: C:\ 磁盘空间不足", page.LoadDirectoryItemsStatus);

        page.CheckStatusDiskC = false;
        var tooBig = new ServerDiskInfo { DriveName = @"E:\", TotalSize = long.MaxValue };
        page.ClientDiskInfos.Add(tooBig);
        page.DiskCheckedChangedCommand.Execute(tooBig);
        // A disk claiming long.MaxValue bytes cannot fit, so the status names its target drive and
        // the next step stays blocked.
        Assert.Matches(@"^磁盘空间不足，不能执行同步:  [CD]:\\ 磁盘空间不足$", page.LoadDirectoryItemsStatus);
        Assert.False(page.GoNextStepCommand.CanExecute(null));

        // Recalculating rebuilds the disk list without the added entry, and the check passes
        // again.
        await page.CaculateLocalAndRemoteSizeCommand.ExecuteAsync(null);
        Assert.Equal(Ready, page.LoadDirectoryItemsStatus);
        Assert.DoesNotContain(tooBig, page.ClientDiskInfos);
    }

    [AvaloniaFact]
    public async Task Back_disconnects_and_shows_the_network_page()
    {
        var (main, page) = await OpenSettingsAsync(TargetPc.Home);
        await TestApp.WaitUntil(() => page.LoadDirectoryItemsStatus == Ready);

        page.GoBackCommand.Execute(null);

        // Disconnecting and switching pages happen asynchronously, so the test waits for the
        // network page.
        await TestApp.WaitUntil(() => main.CurrentView is NetworkInfoViewModel);
        Assert.Equal(ConnectionStatus.Disconnected, main._tcpClientService.ConnectionInfo.Status);
    }
}
