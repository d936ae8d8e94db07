/*
 * View model of the migration page. StartMigrationAsync builds one sync item per source: the user
 * home, if EnableSyncHome is set, goes to the same path on the target's C share, and each disk in
 * SyncDiskOptions goes to its target path on the ServerDiskNameSaveTo share. It then runs
 * SyncService, replaces Status with each progress report, and ends by writing a closing message.
 * CanStartMigration is the negation of IsMigrationActive, and CancelMigration cancels the token of
 * the latest run.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ixvaZo.LinkSync.Models;

namespace ixvaZo.LinkSync.ViewModels;

public partial class FileSyncViewModel : ViewModelBase
{
    private readonly MainWindowViewModel _mainViewModel;
    private CancellationTokenSource? _cancellationTokenSource;

    [ObservableProperty]
    private SyncProgress _status = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanStartMigration))]
    private bool _isMigrationActive;

    [ObservableProperty]
    private bool _isFileInfoVisible;

    public bool CanStartMigration => !IsMigrationActive;

    public FileSyncViewModel(MainWindowViewModel mainViewModel)
    {
        _mainViewModel = mainViewModel;
    }

    [RelayCommand]
    private async Task StartMigrationAsync()
    {
        // A new source for each run, so cancelling affects only the most recent run.
        _cancellationTokenSource = new CancellationTokenSource();
        Status = new SyncProgress { CurrentOperation = "正在扫描需要迁移的文件..." };
        IsMigrationActive = true;
        IsFileInfoVisible = true;
        string result;
        try
        {
            string targetIp = _mainViewModel._tcpClientService.ConnectionInfo.TargetIp;
            var syncItems = new List<SyncTaskItem>();
            // 家目录迁移到目标计算机 C$ 共享下的同一路径
            if (_mainViewModel.EnableSyncHome)
            {
                string homePath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                // With a home of C:\Users\name, WithoutDriveLetter gives \Users\name. The tests
                // expect the resulting destination to be \\<ip>\C$\Users\name.
                syncItems.Add(new SyncTaskItem(homePath, SmbHelper.BuildSmbPath(targetIp, "C", WithoutDriveLetter(homePath))));
            }
            // 数据盘迁移到目标磁盘的“数据共享(X)”目录
            foreach (var disk in _mainViewModel.SyncDiskOptions)
            {
                // Every disk goes to the same share, ServerDiskNameSaveTo, under its own target
                // path with the drive letter removed.
                syncItems.Add(new SyncTaskItem(disk.DriveName,
                    SmbHelper.BuildSmbPath(targetIp, _mainViewModel.ServerDiskNameSaveTo, WithoutDriveLetter(disk.TargetPath))));
            }

            Log.Information("开始迁移，共 {Count} 个同步项", syncItems.Count);
            // 每次进度都是一份新的统计，直接换上
            await new SyncService().SyncAsync(syncItems, new Progress<SyncProgress>(p => Status = p), _cancellationTokenSource.Token);
            // A cancel that arrives after SyncAsync has returned without throwing is still
            // reported as cancelled.
            result = _cancellationTokenSource.IsCancellationRequested ? "迁移已取消" : "迁移完成";
        }
        catch (OperationCanceledException)
        {
            result = "迁移已取消";
        }
        catch (Exception ex)
        {
            Log.Error(ex, "迁移失败");
            // Failures such as an empty target address end here, and the page shows the exception
            // message after the failure prefix.
            result = $"迁移失败：{ex.Message}";
        }

        // 进度回调在界面线程上排队执行：等排在前面的都执行完，结束语才不会被覆盖
        await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);
        Status.CurrentOperation = result;
        // The flag is cleared last, so CanStartMigration turns true only after the closing message
        // is set.
        IsMigrationActive = false;
    }

    [RelayCommand]
    private void CancelMigration()
    {
        _cancellationTokenSource?.Cancel();
    }

    [RelayCommand]
    private void GotoSettingsView()
    {
        _mainViewModel.SwitchMenu("settings");
    }

    /// <summary>
    /// "D:\数据共享(E)" 变为 "\数据共享(E)"，BuildSmbPath 再去掉开头的分隔符。
    /// </summary>
    private static string WithoutDriveLetter(string path) => path.Length > 1 && path[1] == ':' ? path[2..] : path;
}
