/*
 * Drives the sync-settings page. After a connection is made, it asks the remote machine for its
 * home directory and disks, and it stops if that home path differs from the local one. It then
 * lists the local drives other than C as sync candidates and compares their used space against the
 * remote free space. CaculateLocalAndRemoteSizeAsync is the entry point: it runs the remote query,
 * the local drive listing and the local size step in that order, then CheckDiskEnableSynchorize
 * sets EnableSynchronize and the status text. Checkbox changes rerun that check, and GoNextStep,
 * gated by EnableSynchronize and the connection status, hands the selected disks to
 * MainWindowViewModel. One CancellationTokenSource is shared by each run, GoBack and Cleanup, and
 * starting a run cancels the previous one.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MsBox.Avalonia.Enums;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ixvaZo.LinkSync.Models;
using ixvaZo.LinkSync.Views;

namespace ixvaZo.LinkSync.ViewModels
{
    public partial class SyncSettingsViewModel : ViewModelBase
    {
        /// <summary>
        /// Shared parent view model that supplies the TCP client service, menu switching and the
        /// sync options read by the next page.
        /// </summary>
        private readonly MainWindowViewModel _mainViewModel;
        /// <summary>
        /// Replaced at the start of every calculation run, and cancelled and disposed by GoBack and
        /// Cleanup.
        /// </summary>
        private CancellationTokenSource? _cancellationTokenSource;

        [ObservableProperty]
        private ObservableCollection<SyncItem> _userDirectoryItems = [];

        [ObservableProperty]
        private string _loadDirectoryItemsStatus;

        [ObservableProperty]
        private bool _selectAll;

        /// <summary>
        /// Invoked per disk checkbox; any change in selection reruns the space check so
        /// EnableSynchronize and the status stay current.
        /// </summary>
        [RelayCommand]
        private void DiskCheckedChanged(ServerDiskInfo? diskInfo)
        {
            if (diskInfo is null)
                return;

            Console.WriteLine($"磁盘 {diskInfo.DriveName} 选中状态：{diskInfo.IsSyncEnabled}");

            // 在这里执行选中/取消选中后的逻辑...
            CheckDiskEnableSynchorize();
        }

        private readonly string _userHomePath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        [ObservableProperty]
        private long _homeDirectorySize = 0;

        [ObservableProperty]
        private string _homeDirectoryPath = "-";

        [ObservableProperty]
        private string _serverHomeDirectory = "-";

        [ObservableProperty]
        private long _serverHomeDeviceFreeSize = 0;

        [ObservableProperty]
        private ObservableCollection<ServerDiskInfo> _clientDiskInfos = [];

        /// <summary>
        /// Remote disks as returned by the home-directory query; entry 0 is treated as C and, when
        /// there is more than one, entry 1 as the data disk.
        /// </summary>
        private List<ServerDiskInfo> _serverDiskInfos = [];

        /// <summary>
        /// True means the home directory on C is included; the change hook mirrors it to
        /// EnableSyncHome and reruns the space check.
        /// </summary>
        [ObservableProperty]
        private bool _checkStatusDiskC = true;

        [ObservableProperty]
        private bool _checkStatusOverwriteModel = true;

        [ObservableProperty]
        private bool _checkStatusLimitSpeedModel = true;

        /// <summary>
        /// Set only by CheckDiskEnableSynchorize and read by CanGoNextStep.
        /// </summary>
        [ObservableProperty]
        private bool _enableSynchronize = false;

        public SyncSettingsViewModel(MainWindowViewModel mainViewModel)
        {
            _mainViewModel = mainViewModel;

            // Assigned through the field so construction raises no property-change notification.
            _loadDirectoryItemsStatus = "";

            // 创建取消令牌源
            _cancellationTokenSource = new CancellationTokenSource();

            // 初始化计算本地用户家目录和远程服务器家目录的当前磁盘占用大小。
            HomeDirectoryPath = _userHomePath;
            // Uses the field's initial value (true) so the parent starts with home sync enabled
            // and an empty disk selection.
            _mainViewModel.EnableSyncHome = _checkStatusDiskC;
            _mainViewModel.SyncDiskOptions.Clear();
            // Not awaited; the run first cancels and disposes the source created just above and
            // installs its own.
            CaculateLocalAndRemoteSizeAsync();
        }

        [RelayCommand]
        private async Task CaculateLocalAndRemoteSizeAsync()
        {
            // 取消之前的计算（如果有）
            _cancellationTokenSource?.Cancel();
            // A run still in progress holds the old token and sees the cancellation at its next
            // ThrowIfCancellationRequested or cancellable await.
            _cancellationTokenSource?.Dispose();

            // 创建新的取消令牌源
            _cancellationTokenSource = new CancellationTokenSource();
            var cancellationToken = _cancellationTokenSource.Token;

            // Values are reset so nothing from a previous connection is shown while this run is
            // pending. If the remote query fails, the run stops with the error in the status.
            ServerHomeDirectory = "-";
            HomeDirectorySize = 0;
            ServerHomeDeviceFreeSize = 0;
            LoadDirectoryItemsStatus = $"正在计算本地占用磁盘空间大小和目标计算机剩余磁盘空间大小。";
            // Order matters: the local drive list and the space check both read _serverDiskInfos,
            // which only the remote query fills.
            try
            {
                // 获取服务器端的用户家目录和剩余磁盘空间
                await GetRemoteServerInfoAsync(cancellationToken);
                // 没有取到目标计算机的家目录时，出错信息已写在状态里，不再按“不是本人”处理
                if (ServerHomeDirectory == "-") return;

                // 如果两端的用户家目录不同，说明目标计算机当前登录的用户不是本人，不允许继续同步。
                bool isSameHomePath = string.Equals(this._homeDirectoryPath, this._serverHomeDirectory, StringComparison.OrdinalIgnoreCase);
                if (!isSameHomePath)
                {
                    // On a mismatch, the connection is dropped and the app returns to the network
                    // page before the modal warning shows both paths over the main window.
                    await _mainViewModel._tcpClientService.DisconnectAsync();
                    _mainViewModel.SwitchMenu("network");
                    var lifetime = Avalonia.Application.Current!.ApplicationLifetime
                        as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime;
                    Avalonia.Controls.Window? currentWindows = lifetime!.MainWindow;
                    WarningDialog dialog = new WarningDialog(
                        $"连接被拒绝，目标计算机当前登录的用户不是你本人。{_homeDirectoryPath} vs {_serverHomeDirectory}");
                    await dialog.ShowDialog(currentWindows!);
                }
                else
                {
                    // 获取本地用户磁盘目录
                    await GetLocalDeviceInfo(cancellationToken);

                    // 获取 Home 目录 文件的总大小
                    await Task.Run(
                        () =>
                         CaculateLocalHomeItemSize(cancellationToken), cancellationToken);

                    // Runs after the drive list and home size are set, so the check sees this
                    // run's values.
                    await CheckDiskEnableSynchorize();
                }
            }
            catch (OperationCanceledException)
            {
                LoadDirectoryItemsStatus = "计算任务已取消";
            }
            catch (Exception ex)
            {
                LoadDirectoryItemsStatus = $"计算磁盘空间出错: {ex.Message}";
            }
        }

        private Task CheckDiskEnableSynchorize()
        {
            int diskCountes = ClientDiskInfos.Count;

            // The number of remote disks decides where data is stored: a single disk means
            // everything goes to C.
            int targetDiskCountes = _serverDiskInfos.Count;
            // 1. 所谓的server就是被Client连接的计算机，一般是目标计算机。
            // 2. 计算机都存在 C 系统盘，家目录只存在于 C 系统盘下。
            // 3. 绝大部分的计算机都有 D 及以下的数据盘，D 盘的数据盘是数据存储的重要位置，所以目标计算机是同步的目标位置，是 target 目标磁盘，保存路径为: {target}://数据共享/{bakuptype}/{当前登录账号}。
            // 4. 因为C 系统盘包括了用户的家目录，所以目标就是 C盘:/数据共享/{bakupType}/{当前登录账号}
            // 5. 很多计算机可能D 及以下没有数据盘，只有 c 系统盘，这个时候 target 就是在 C 下的数据共享。

            _mainViewModel.ServerDiskNameSaveTo = "D";
            if (diskCountes > 0 && targetDiskCountes == 1)
            {
                _mainViewModel.ServerDiskNameSaveTo = "C";

                foreach (var item in ClientDiskInfos)
                {
                    item.TargetPath.Replace("D:\\", "C:\\");
                }
            }

            string diskError = "";

            bool enableSynConfirm = true;
            EnableSynchronize = false;
            // Only disks whose checkbox is ticked count toward the required space.
            var selectedDisks = ClientDiskInfos.Where(t => t.IsSyncEnabled).ToList();
            // With neither home nor any disk selected there is nothing to sync; EnableSynchronize
            // stays false and the command is re-evaluated.
            if (!CheckStatusDiskC && selectedDisks.Count == 0)
            {
                LoadDirectoryItemsStatus = "请在文件选择中勾选需要同步的项目";
                GoNextStepCommand.NotifyCanExecuteChanged();
                return Task.CompletedTask;
            }

            // The comparison is >=, so a home size equal to the remote home free space is already
            // reported as insufficient.
            if (this.HomeDirectorySize >= ServerHomeDeviceFreeSize && CheckStatusDiskC)
            {
                enableSynConfirm = false;
                diskError += "C:\\ 磁盘空间不足";
            }

            long clientSelectedDiskSize = 0;
            foreach (var selectDisk in selectedDisks)
            {
                clientSelectedDiskSize = clientSelectedDiskSize + selectDisk.UsedSize;
            }

            // 判断剩余的磁盘情况，服务器端的剩余磁盘空间减去用户家目录的空间是否超过本机上选择的项目的总大小。
            // 如果没有数据盘，应该是计算机上只有 C 系统盘，将把数据同步到C盘下面。
            long serverDataDiskFreeSpace = 0;
            string serverDataDiskName = "";
            // Example: remote disks C and D with 500 GB free on D, a 100 GB home and home sync on
            // give 400 GB; selected disks using 300 GB pass, while 400 GB would fail.
            if (_serverDiskInfos.Count == 1)
            {
                serverDataDiskName = "C:\\";
                serverDataDiskFreeSpace = _serverDiskInfos[0].FreeSize;
            }
            else
            {
                serverDataDiskName = "D:\\";

                // 如果不是将用户的 home 目录备份到 C 系统盘的话：那么 D盘的空间就是全部空间；
                // 如果是备份到 C 系统的话，那么 D盘的剩余空间就要减去家目录的大小。
                serverDataDiskFreeSpace = _serverDiskInfos[1].FreeSize - (CheckStatusDiskC ? this.HomeDirectorySize : 0);
            }

            // 少于服务器端的剩余磁盘空间，正常执行。
            if (clientSelectedDiskSize >= serverDataDiskFreeSpace)
            {
                enableSynConfirm = false;
                diskError += $" {serverDataDiskName} 磁盘空间不足";
            }

            if (enableSynConfirm)
            {
                LoadDirectoryItemsStatus = $"准备就绪，可以进行下一步啦！";
                EnableSynchronize = true;
            }
            else
            {
                LoadDirectoryItemsStatus = $"磁盘空间不足，不能执行同步: {diskError}";
            }

            // Makes the UI re-query CanGoNextStep after EnableSynchronize has changed.
            GoNextStepCommand.NotifyCanExecuteChanged();

            return Task.CompletedTask;
        }

        /// <summary>
        /// Generated hook that runs after the field is set, so _checkStatusDiskC already holds
        /// newValue.
        /// </summary>
        partial void OnCheckStatusDiskCChanged(bool oldValue, bool newValue)
        {
            _mainViewModel.EnableSyncHome = _checkStatusDiskC;
            CheckDiskEnableSynchorize();
        }

        partial void OnCheckStatusOverwriteModelChanged(bool oldValue, bool newValue)
        {
            // Written straight into the service's current config, so the option takes effect
            // without a separate save step.
            _mainViewModel._tcpClientService.CurrentSyncConfig.OverwriteExisting = _checkStatusOverwriteModel;
        }

        partial void OnCheckStatusLimitSpeedModelChanged(bool oldValue, bool newValue)
        {
            _mainViewModel._tcpClientService.CurrentSyncConfig.EnableSpeedLimit = _checkStatusLimitSpeedModel;
        }

        /// <summary>
        /// Cancels any running calculation before disconnecting, so the run does not keep updating
        /// this page after navigation.
        /// </summary>
        [RelayCommand]
        private async void GoBack()
        {
            // 取消计算任务
            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource?.Dispose();

            if (_mainViewModel._tcpClientService.ConnectionInfo.Status == ConnectionStatus.Connected)
            {
                await _mainViewModel._tcpClientService.DisconnectAsync();
            }
            _mainViewModel.SwitchMenu("network");
        }

        [RelayCommand(CanExecute = nameof(CanGoNextStep))]
        private void GoNextStep()
        {
            // Snapshot of the ticked disks at the moment of navigation; later checkbox changes on
            // this page do not alter it.
            _mainViewModel.SyncDiskOptions = ClientDiskInfos.Where(t => t.IsSyncEnabled).ToList();
            _mainViewModel.SwitchMenu("sync");
        }

        public bool CanGoNextStep()
        {
            // Both conditions are needed: a dropped connection blocks the next step even if the
            // space check passed.
            return _mainViewModel._tcpClientService.ConnectionInfo.Status == ConnectionStatus.Connected
                && EnableSynchronize;
        }

        private async Task GetRemoteServerInfoAsync(CancellationToken cancellationToken)
        {
            // Reset so the caller's placeholder check can detect that no answer was stored.
            ServerHomeDirectory = "-";

            // 在方法开头检查取消请求
            cancellationToken.ThrowIfCancellationRequested();

            if (_mainViewModel._tcpClientService.ConnectionInfo.Status == ConnectionStatus.Connected)
            {
                // 获取服务器端的用户家目录和磁盘剩余空间
                var homeDirResponse = await _mainViewModel._tcpClientService
                    .QueryServerInfoAsync(ServerQueryType.HomeDirectory, cancellationToken);

                // 检查是否在查询过程中取消
                cancellationToken.ThrowIfCancellationRequested();

                if (homeDirResponse.IsSuccess)
                {
                    ServerHomeDirectory = homeDirResponse.HomeDirectoryPath;
                    ServerHomeDeviceFreeSize = homeDirResponse.HomeDeviceDiskFreeSize;
                    // The server's list replaces the previous one as a whole; the local drive list
                    // and the space check index into it.
                    _serverDiskInfos = homeDirResponse.DiskInfos;
                }
                else if (homeDirResponse.ErrorMessage.Contains("超时"))
                {
                    // Appended rather than assigned, so the message follows the "calculating" text
                    // that the caller set.
                    LoadDirectoryItemsStatus += $"出错了: 目标计算机没有响应。";
                    return;
                }
                else
                {
                    LoadDirectoryItemsStatus += $"出错了: {homeDirResponse.ErrorMessage}";
                    return;
                }
            }
            else
            {
                LoadDirectoryItemsStatus += $"出错了: 与目标计算机的连接已断开，请返回后，重新连接。";
                return;
            }
        }

        public Task CaculateLocalHomeItemSize(CancellationToken cancellationToken)
        {
            // Takes the used space of the first drive that GetDrives reports; for example, 256 GB
            // total with 56 GB free gives 200 GB.
            var allDrives = DriveInfo.GetDrives();
            var dataDrive = allDrives[0];
            HomeDirectorySize = (dataDrive.TotalSize - dataDrive.TotalFreeSpace);
            return Task.CompletedTask;
        }

        //获取本机的磁盘信息。
        public async Task GetLocalDeviceInfo(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // The cancellable delay throws a TaskCanceledException on cancellation, which the
            // caller's OperationCanceledException handler catches.
            await Task.Delay(1000, cancellationToken);

            var driveItems = new List<ServerDiskInfo>();
            //把服务端剩余空间传过来给用户；
            long remainingSpace = 0;
            string targetDisk = "";
            // Uses the same disk-choice rule as the space check, so the target shown per drive
            // matches the disk that is checked for space.
            if (_serverDiskInfos.Count == 1)
            {
                targetDisk = "C:\\";
                remainingSpace = _serverDiskInfos[0].FreeSize;
            }
            else
            {
                targetDisk = "D:\\";
                remainingSpace = _serverDiskInfos[1].FreeSize;
            }

            var allDrives = DriveInfo.GetDrives();

            foreach (var drive in allDrives)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // For a drive named "e:\" this gives "E", and the target path becomes the chosen
                // remote root followed by 数据共享(E).
                string diskName = drive.Name.ToUpper().Replace(":\\", "");
                // C 盘为系统盘，一般为家目录，不加入数据盘列表。
                if (drive.IsReady && diskName != "C")
                {
                    driveItems.Add(new ServerDiskInfo
                    {
                        DriveName = drive.Name,
                        TotalSize = drive.TotalSize,
                        FreeSize = drive.TotalFreeSpace,
                        FileSystem = drive.DriveFormat,
                        TargetPath = $"{targetDisk}数据共享({diskName})",
                        TargetFreeSize = remainingSpace,
                    });
                }
            }

            // The list is built first and then swapped in, so a cancellation during the loop
            // leaves the previous entries untouched.
            ClientDiskInfos.Clear();

            foreach (var driveItem in driveItems)
            {
                ClientDiskInfos.Add(driveItem);
            }
        }

        public bool DirectoryExists(string path) => Directory.Exists(path);
        public bool FileExists(string path) => File.Exists(path);

        private DateTime _latestUpdateHomeDirectorySize = DateTime.Now;

        /// <summary>
        /// Recursively sums file lengths under path, skipping the folders that are links and adding
        /// each folder's own files to HomeDirectorySize as it goes.
        /// </summary>
        private long GetDirectorySize(string path, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // 每100ms刷新一次。
            var now = DateTime.Now;
            // _latestUpdateHomeDirectorySize limits these UI posts to about one every 100 ms.
            bool needUpdate = (now - _latestUpdateHomeDirectorySize) > TimeSpan.FromMilliseconds(100);
            if (needUpdate) { _latestUpdateHomeDirectorySize = now; }

            if (needUpdate)
            {
                Dispatcher.UIThread.Post(() => { });
            }

            var directoryInfo = new DirectoryInfo(path);

            // A non-empty LinkTarget marks a junction or symbolic link; such folders count as 0,
            // so linked trees are not counted twice or followed in a loop.
            if (directoryInfo.Exists && string.IsNullOrEmpty(directoryInfo.LinkTarget))
            {
                long size = 0;
                try
                {
                    // Kept separate from size so that only this folder's direct files are posted
                    // to the UI, while size also gathers subfolder totals.
                    long fileSizeInDirectory = 0;
                    var threadCount = Environment.ProcessorCount;
                    var parallelOptions = new ParallelOptions
                    {
                        MaxDegreeOfParallelism = threadCount,
                        CancellationToken = cancellationToken
                    };

                    // 计算当前目录
                    Parallel.ForEach(directoryInfo.GetFiles(), parallelOptions, file =>
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        Interlocked.Add(ref fileSizeInDirectory, file.Length);
                        Interlocked.Add(ref size, file.Length);
                    });

                    // 手动更新线程安全
                    Dispatcher.UIThread.Post(() =>
                    {
                        // Runs on the UI thread, so each folder's increment is applied there and
                        // the displayed size grows as folders finish.
                        HomeDirectorySize += fileSizeInDirectory;
                    });

                    Parallel.ForEach(directoryInfo.GetDirectories(), parallelOptions, subDir =>
                    {
                        // Each subfolder's total is returned by the recursive call and added
                        // atomically, because the subfolders are summed in parallel.
                        Interlocked.Add(ref size, GetDirectorySize(subDir.FullName, cancellationToken));
                    });
                }
                catch (UnauthorizedAccessException e)
                {
                    Console.WriteLine($"Read directory failed: {path}. Error: {e.Message}");
                }

                // After an access error, size holds only what was added before the failure, so the
                // result can be a partial total.
                return size;
            }
            else
            {
                Console.WriteLine($"Directory not exist Or it is junction. {path}");
                return 0;
            }
        }

        /// <summary>
        /// Called when the page goes away; any running calculation stops at its next cancellation
        /// check.
        /// </summary>
        public void Cleanup()
        {
            // 页面销毁时取消计算
            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource?.Dispose();
        }
    }
}
