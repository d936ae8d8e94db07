/*
 * Drives the client end of a file-sync link over one TCP connection. It connects or reconnects,
 * then pushes files. Each file is announced by a 4-byte length prefix plus a compact JSON metadata
 * message and followed by its raw bytes in 4096-byte chunks. A batch run goes StartSyncAsync →
 * SyncFilesAsync → SyncDirectoryAsync (files, then subfolders) → SyncFileAsync, which first asks
 * the server over the same stream whether the file exists; SendFileAsync is a separate single-file
 * path with automatic reconnect and retries. Pause, resume and stop act on the shared _isPaused
 * flag and the linked _syncCts token that the send loops poll, while status, progress and measured
 * throughput are pushed out through events.
 */
using Newtonsoft.Json;
using Serilog;
using System.Net.Sockets;
using System.Text;
using ixvaZo.LinkSync.Models;

namespace ixvaZo.LinkSync.Services
{
    /// <summary>
    /// Holds one TcpClient and one NetworkStream for every call, so length-prefixed requests,
    /// metadata messages and raw file bytes all travel over that single stream in the order the
    /// calls write them.
    /// </summary>
    public class TcpClientService : IDisposable // 实现IDisposable，规范资源释放
    {

        /// <summary>
        /// Replaced by a new instance on every ConnectAsync and ReconnectAsync; SendFileAsync
        /// checks its Connected property to decide whether to reconnect or retry.
        /// </summary>
        private TcpClient? _tcpClient; // TcpClient实例
        /// <summary>
        /// Taken from _tcpClient after each successful connect; every write and read in this class
        /// goes through it, so it stays null until the first connect succeeds.
        /// </summary>
        private NetworkStream? _networkStream; // 网络流（数据收发）
        /// <summary>
        /// Created per StartSyncAsync run and linked to the caller's token; StopSyncAsync and
        /// DisconnectAsync cancel whichever source is current.
        /// </summary>
        private CancellationTokenSource? _syncCts; // 同步取消令牌（暂停/停止）
        /// <summary>
        /// Polled every 100 ms by the send loops; while it is true they wait instead of reading the
        /// next chunk, leaving the current file half sent and open.
        /// </summary>
        private bool _isPaused; // 暂停状态标记
        private bool _disposed; // 释放标记，防止重复释放资源


        /// <summary>当前实际网络传输速率（MB/s）</summary>
        public event Action<double>? ActualNetworkSpeedUpdated;



        #region 属性（同步配置、连接信息）
        /// <summary>
        /// Read on every chunk for EnableSpeedLimit and MaxSpeedBytes and in each metadata message
        /// for OverwriteExisting, so replacing it mid-run takes effect from the next chunk or file.
        /// </summary>
        public SyncConfig CurrentSyncConfig { get; set; } = new SyncConfig(); // 当前同步配置（限速）
        /// <summary>
        /// Status gates StartSyncAsync, SendFileAsync, QueryServerInfoAsync and the server
        /// existence check; TargetIp and Port are kept for ReconnectAsync.
        /// </summary>
        public TcpConnectionInfo ConnectionInfo { get; } = new TcpConnectionInfo(); // 连接状态信息
        #endregion

        #region 状态事件
        /// <summary>
        /// Raised synchronously from UpdateStatus, on whatever thread changed the status, after
        /// ConnectionInfo has been updated.
        /// </summary>
        public event Action<ConnectionStatus>? StatusChanged; // 连接状态变更
        /// <summary>
        /// Within one file the same SyncProgress object is passed each time and mutated between
        /// calls, so a handler that keeps the reference sees later values.
        /// </summary>
        public event Action<SyncProgress>? SyncProgressUpdated; // 同步进度更新
        #endregion

        #region 开始同步（取消令牌+状态检查）
        /// <summary>
        /// Runs one batch. It requires exactly Connected, so a second batch cannot start while one
        /// is Syncing or Paused. A cancellation is logged and swallowed; any other error sets Error
        /// and is rethrown.
        /// </summary>
        public async Task StartSyncAsync(List<SyncItem> selectedItems, CancellationToken cancellationToken)
        {
            if (ConnectionInfo.Status != ConnectionStatus.Connected)
            {
                Log.Error("TcpClientService.StartSyncAsync2 未建立TCP连接");
                throw new InvalidOperationException("未建立TCP连接"); // 未连接无法同步
            }

            // StopSyncAsync and DisconnectAsync only ever cancel the source held in this field, so
            // the previous run's source is released before being replaced.
            _syncCts?.Dispose(); // 释放上一次同步的令牌源
            // Besides the caller's token, StopSyncAsync and DisconnectAsync can end the run
            // through this source.
            _syncCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken); // 联动外部取消令牌
            // A pause left over from an earlier run would otherwise hold the first file at its
            // wait loop.
            _isPaused = false;
            UpdateStatus(ConnectionStatus.Syncing); // 更新为同步中

            try
            {
                // 计算总大小+传输起始值
                var transferredBytesWrapper = new LongWrapper(0);
                // The total spans every file under each selected folder so percentages cover the
                // whole batch; e.g. a 1,000-byte file plus a folder holding 3,000 bytes gives
                // 4,000. Files later skipped or missing are still counted here.
                long totalBytes = selectedItems.Sum(item => item.IsDirectory ? GetDirectorySize(item.Path) : item.Size);
                // Local wall-clock start, used by UpdateSyncProgress for average speed and time
                // remaining across the batch.
                DateTime startTime = DateTime.Now;

                // 逐个文件/文件夹同步（支持暂停/取消）
                await SyncFilesAsync(selectedItems, transferredBytesWrapper, totalBytes, startTime, _syncCts.Token);
            }
            catch (OperationCanceledException ex)
            {
                // 取消同步（恢复已连接状态）
                if (ConnectionInfo.Status != ConnectionStatus.Paused)
                {
                    // StopSyncAsync has already set Connected; a run cancelled through the
                    // caller's token while Paused keeps the Paused status.
                    UpdateStatus(ConnectionStatus.Connected);
                }
                Log.Error("TcpClientService.StartSyncAsync2 TaskCanceledException Error=" + ex.Message, ex);
            }
            catch (Exception ex)
            {
                // Failures from the existence query framing, metadata or chunk writes, or folder
                // enumeration all end here, leaving Error for the caller to see.
                UpdateStatus(ConnectionStatus.Error); // 更新为错误
                Log.Error("TcpClientService.StartSyncAsync2 Exception Error=" + ex.Message, ex);
                throw;
            }
            Log.Information("TcpClientService.StartSyncAsync2 初始化TcpClient End！");
        }
        #endregion

        #region 开始同步（传入同步配置）
        /// <summary>单文件/目录同步（传入SyncConfig参数简化逻辑） </summary>
        public async Task StartSyncAsync(List<SyncItem> selectedItems, SyncConfig syncConfig, CancellationToken cancellationToken)
        {
            Log.Information("TcpClientService.StartSyncAsync3 批量传输按指定配置传输");
            // A null config becomes a fresh default SyncConfig rather than keeping the previous
            // one.
            CurrentSyncConfig = syncConfig ?? new SyncConfig();
            await StartSyncAsync(selectedItems, cancellationToken); // 复用同步逻辑
        }
        #endregion

        #region 发送单个文件给服务端
        /// <summary>发送单个文件给服务端
        /// 
        /// 【发送文件】
        ///  - 客户端先发送一个【文件元信息】包（4字节长度 + JSON：是否覆盖、相对路径、文件大小）
        ///  - 然后再发送【文件的实际内容】（每块4096字节、最后1块可能小于4096字节）
        /// </summary>
        /// <param name="localFilePath">您电脑里文件的【绝对路径】（例如：@"C:\Projects\App\res\drawable\home.png"），用于读取文件内容和日志</param>
        /// <param name="remoteRelativePath">在服务端【存储路径中的相对路径】（例如：@"res\drawable\home.png"），随元信息一起发送</param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        /// <exception cref="InvalidOperationException"></exception>
        /// <exception cref="FileNotFoundException"></exception>
        /// <exception cref="Exception"></exception>
        public async Task SendFileAsync(string localFilePath, string remoteRelativePath, CancellationToken cancellationToken)
        {
            // 1. 校验前置条件
            if (ConnectionInfo.Status != ConnectionStatus.Syncing && ConnectionInfo.Status != ConnectionStatus.Connected)
            {
                Log.Error($"TcpClientService.SendFileAsync InvalidOperationException当前状态无法发送文件：{ConnectionInfo.Status}");
                throw new InvalidOperationException($"当前状态无法发送文件：{ConnectionInfo.Status}");
            }
            // Checked once before the retry loop; a file removed between attempts instead fails
            // when opened inside the loop.
            if (!File.Exists(localFilePath))
            {
                Log.Error("TcpClientService.SendFileAsync FileNotFoundException本地文件不存在：" + localFilePath);
                throw new FileNotFoundException("本地文件不存在", localFilePath);
            }

            // 2. 文件总大小（long 类型存储文件字节总大小）
            var fileInfo = new FileInfo(localFilePath);
            // Counts bytes of this one file only; it is reset before each retry because every
            // attempt resends from the start.
            var transferredBytesWrapper = new LongWrapper(0);
            long totalBytes = fileInfo.Length; // 文件总大小
            DateTime startTime = DateTime.Now;

            // 3. 初始化进度信息（使用SyncProgress类）
            var progress = new SyncProgress
            {
                CurrentFile = remoteRelativePath, // 显示远程相对路径
                CurrentOperation = $"正在发送：{remoteRelativePath}"
            };

            // Attempts run while retryCount is below 5; only failures seen with the socket down
            // increment it, so any other error ends the method on its first occurrence.
            int retryCount = 0;

            while (retryCount < 5)
            {
                try
                {
                    #region Socket断连自动重连

                    if (_tcpClient?.Connected != true) // 连接已断开
                    {
                        // Wait grows 0, 30, 60, 90, 120 seconds for retryCount 0 to 4, so the
                        // first reconnect is immediate; a cancelled wait throws and leaves the
                        // method.
                        await Task.Delay(retryCount * 30 * 1000, cancellationToken);

                        Log.Error($"TcpClientService.SendFileAsync 连接已断开，尝试重连...：maxRetryCount={retryCount} {ConnectionInfo.TargetIp}:{ConnectionInfo.Port}");
                        // A failed reconnect throws; the catch below then finds the client still
                        // disconnected and counts it as one retry.
                        await ReconnectAsync(cancellationToken);
                    }

                    #endregion

                    // 4. 发送【文件元信息】JSON包（第一包）
                    await SendFileMetadataAsync(remoteRelativePath, totalBytes, cancellationToken);


                    // Opened fresh on each attempt, so a retry sends a new metadata message and
                    // re-reads the file from byte 0.
                    using (var fileStream = new FileStream(localFilePath, FileMode.Open, FileAccess.Read))
                    {
                        // 5. 发送文件的二进制内容
                        Log.Debug($"TcpClientService.SendFileAsync 发送文件 {remoteRelativePath}");

                        // 5.1 分块发送文件数据
                        byte[] buffer = new byte[4096]; // 分块缓冲区
                        // Restarting the speed window here keeps any reconnect wait out of the
                        // first throughput reading.
                        _speedMonitorStartTime = DateTime.Now; // 重置计时器
                        _speedMonitorBytes = 0; // 重置传输字节

                        // The loop ends at end of file or on cancellation; this check stops
                        // without throwing, though a cancelled delay or write below throws
                        // OperationCanceledException instead.
                        while (fileStream.Position < fileStream.Length && !cancellationToken.IsCancellationRequested)
                        {
                            #region 暂停逻辑

                            // Each 100 ms pass re-reports progress with the paused text, so
                            // listeners keep receiving events while the file sits half sent.
                            while (_isPaused && !cancellationToken.IsCancellationRequested)
                            {
                                await Task.Delay(100, cancellationToken);
                                progress.CurrentOperation = $"暂停发送：{remoteRelativePath}";
                                UpdateSyncProgress(progress, transferredBytesWrapper.Value, totalBytes, startTime);
                                Log.Debug("TcpClientService.SendFileAsync  暂停发送：" + remoteRelativePath);
                            }

                            #endregion

                            #region 读取文件流（读满缓冲区）

                            // Read may fill less than the buffer; only bytesRead bytes are
                            // written, so a 10,000-byte file goes out as 4,096 + 4,096 + 1,808.
                            int bytesRead = fileStream.Read(buffer, 0, buffer.Length);
                            if (bytesRead == 0)
                            {
                                Log.Error("TcpClientService.SendFileAsync  读取文件数据为0：" + remoteRelativePath);
                                break;
                            }
                            #endregion

                            #region  应用速度限制

                            // Throttling runs before the write and adds a fixed wait per chunk on
                            // top of the real send time.
                            if (CurrentSyncConfig.EnableSpeedLimit)
                            {
                                await ApplySpeedLimitAsync(bytesRead, cancellationToken);
                            }
                            #endregion

                            #region 发送文件数据 
                            // After the metadata message the stream carries only the file content
                            // with no per-chunk framing, so the receiver relies on FileSize to
                            // know where the file ends.
                            await _networkStream.WriteAsync(buffer, 0, bytesRead, cancellationToken);
                            await _networkStream.FlushAsync(cancellationToken); //详细逻辑，优化传输
                            #endregion

                            #region  更新进度和速率
                            // The running count feeds UpdateSyncProgress's average since
                            // startTime, while _speedMonitorBytes feeds the short-window rate from
                            // UpdateActualNetworkSpeedAsync.
                            transferredBytesWrapper.Value += bytesRead;
                            _speedMonitorBytes += bytesRead;
                            progress.CurrentOperation = $"正在发送：{remoteRelativePath}";
                            UpdateSyncProgress(progress, transferredBytesWrapper.Value, totalBytes, startTime);
                            await UpdateActualNetworkSpeedAsync(); // 计算并展示当前传输网速
                            #endregion

                        }

                        #region  发送结束&取消信息

                        // Completion is reported only when every byte was counted; a loop ended by
                        // a zero-byte read without cancellation reports nothing yet still returns
                        // normally.
                        if (transferredBytesWrapper.Value == totalBytes && !cancellationToken.IsCancellationRequested)
                        {
                            progress.CurrentOperation = $"发送完成：{remoteRelativePath}";
                            UpdateSyncProgress(progress, transferredBytesWrapper.Value, totalBytes, startTime);
                            Log.Debug("TcpClientService.SendFileAsync 发送完成：" + remoteRelativePath);
                        }
                        else if (cancellationToken.IsCancellationRequested)
                        {
                            progress.CurrentOperation = $"发送取消：{remoteRelativePath}";
                            UpdateSyncProgress(progress, transferredBytesWrapper.Value, totalBytes, startTime);
                            Log.Debug("TcpClientService.SendFileAsync 发送取消：" + remoteRelativePath);
                        }

                        // Returning here ends the retry loop after one full pass, whether the file
                        // completed or was cancelled.
                        return;
                        #endregion


                    }




                }
                catch (Exception ex) when (ex is not OperationCanceledException) // 取消原样抛给调用方
                {
                    // A dropped socket, e.g. the server closing mid-file, leads to another
                    // attempt; with the socket still up, the error is shown in progress and
                    // rethrown wrapped, without a retry.
                    if (_tcpClient?.Connected != true) // 连接已断开：下一轮等待后重连，并从头重发该文件
                    {
                        retryCount++;
                        transferredBytesWrapper.Value = 0;
                        continue;
                    }
                    progress.CurrentOperation = $"发送失败：{remoteRelativePath}（{ex.Message}）";
                    UpdateSyncProgress(progress, transferredBytesWrapper.Value, totalBytes, startTime);
                    Log.Error("TcpClientService.SendFileAsync Exception 发送文件 " + remoteRelativePath + " 失败，Error=" + ex.Message, ex);
                    throw new Exception($"发送文件 {remoteRelativePath} 失败", ex);
                }
            }


            // Reached only after five failures seen while the socket was down.
            throw new Exception($"TcpClientService.SendFileAsync 文件 {remoteRelativePath} 传输失败，远程主机多次关闭连接");
        }
        #endregion

        #region 私有辅助方法：发送文件元信息（JSON）
        /// <summary>发送文件元信息（JSON格式）</summary>
        private async Task SendFileMetadataAsync(string remoteRelativePath, long fileSize, CancellationToken cancellationToken)
        {
            //【4字节(长度)+JSON文件信息】

            // 构建元信息对象
            Log.Debug($"TcpClientService.SendFileMetadataAsync Start 发送文件元信息开始，fileSize={fileSize}，remoteRelativePath={remoteRelativePath}");



            #region 构建文件描述性信息
            // Serialized with _jsonSettings, so property names go out exactly as written here;
            // FileSize tells the server how many raw bytes follow this message.
            var metadata = new
            {
                Type = "FileMetadata", //【消息类型】
                RelativePath = remoteRelativePath, //【需要还原的远程设备相对路径】需要设备存储的路径
                FileSize = fileSize,//【本地文件物理大小】
                OverwriteExisting = CurrentSyncConfig.OverwriteExisting //【目标端存储策略】
            };

            string metadataJson = JsonConvert.SerializeObject(metadata, _jsonSettings);
            // The prefix is the UTF-8 byte count, not the character count, stored by BitConverter
            // as 4 bytes in the machine's byte order; e.g. 120 characters, one of them two bytes
            // in UTF-8, give 121.
            byte[] metadataLengthBytes = BitConverter.GetBytes(Encoding.UTF8.GetByteCount(metadataJson)); // 包头：信息包的字节长度
            byte[] metadataJsonBytes = Encoding.UTF8.GetBytes(metadataJson); // 包体：JSON文件描述信息

            //【传输内容】元信息包：4字节信息大小 + json文件描述信息字节
            await _networkStream.WriteAsync(metadataLengthBytes, 0, metadataLengthBytes.Length, cancellationToken);
            await _networkStream.WriteAsync(metadataJsonBytes, 0, metadataJsonBytes.Length, cancellationToken);
            // The whole metadata message is flushed before SyncFileAsync or SendFileAsync starts
            // writing file bytes.
            await _networkStream.FlushAsync(cancellationToken);


            Log.Debug($"TcpClientService.SendFileMetadataAsync End 发送文件元信息成功，fileSize={fileSize}，remoteRelativePath={remoteRelativePath}");

            #endregion


        }
        #endregion

        #region 状态更新方法
        /// <summary>
        /// Lets callers set a status directly; it runs synchronously and returns an already
        /// completed task.
        /// </summary>
        public Task UpdateStatusAsync(ConnectionStatus status)
        {
            Log.Information($"TcpClientService.UpdateStatusAsync status={status}");
            UpdateStatus(status);
            return Task.CompletedTask;
        }
        #endregion

        #region 同步逻辑：逐个文件/文件夹处理（支持暂停/取消）
        /// <summary>
        /// Walks the selection in order, sharing one transferred counter and start time across all
        /// items so progress is batch-wide. The LongWrapper lets nested async calls update that one
        /// total, as async methods cannot take ref parameters.
        /// </summary>
        private async Task SyncFilesAsync(List<SyncItem> selectedItems, LongWrapper transferredBytesWrapper,
            long totalBytes, DateTime startTime, CancellationToken cancellationToken)
        {
            foreach (var item in selectedItems)
            {
                // 取消检查
                if (cancellationToken.IsCancellationRequested)
                {
                    Log.Error("TcpClientService.SyncFilesAsync 取消文件传输 item=" + item.DisplayName);
                    break;
                }

                // 暂停等待
                while (_isPaused && !cancellationToken.IsCancellationRequested)
                {
                    // A cancelled wait throws, so a stop during a pause leaves through
                    // StartSyncAsync's cancellation handler.
                    await Task.Delay(100, cancellationToken);
                }

                // 同步单个文件/文件夹
                if (item.IsDirectory)
                {
                    // 递归同步文件夹
                    await SyncDirectoryAsync(item.Path, transferredBytesWrapper, totalBytes, startTime, cancellationToken);
                }
                else
                {
                    // 同步单个文件
                    await SyncFileAsync(item.Path, transferredBytesWrapper, totalBytes, startTime, cancellationToken);
                }
            }

            // 后续-同步完成或被取消-恢复状态（暂停、停止、断开时状态已由对应方法设置）
            if (ConnectionInfo.Status == ConnectionStatus.Syncing)
            {
                UpdateStatus(ConnectionStatus.Connected);
            }
        }
        #endregion

        #region 递归同步文件夹（遍历所有文件/子文件夹）
        /// <summary>
        /// Depth-first: every file in a folder is sent before any subfolder, in the order GetFiles
        /// and GetDirectories return them. A missing folder makes GetFiles throw, which
        /// StartSyncAsync turns into Error, although GetDirectorySize counted it as 0.
        /// </summary>
        private async Task SyncDirectoryAsync(string dirPath, LongWrapper transferredBytesWrapper,
             long totalBytes, DateTime startTime, CancellationToken cancellationToken)
        {
            // 遍历文件夹内所有文件
            var files = Directory.GetFiles(dirPath);
            foreach (var file in files)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    Log.Error("TcpClientService.SyncDirectoryAsync 取消文件传输 file=" + file);
                    break;
                }
                await SyncFileAsync(file, transferredBytesWrapper, totalBytes, startTime, cancellationToken);
            }

            // 遍历子文件夹（递归）
            var subDirs = Directory.GetDirectories(dirPath);
            foreach (var subDir in subDirs)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    Log.Error("TcpClientService.SyncDirectoryAsync 取消文件夹传输 subDir=" + subDir);
                    break;
                }
                await SyncDirectoryAsync(subDir, transferredBytesWrapper, totalBytes, startTime, cancellationToken);
            }
        }
        #endregion

        #region 单文件传输（覆盖检查+速度限制+进度更新）
        /// <summary>
        /// Per-file wire sequence: existence query, its reply, then the metadata message and raw
        /// chunks. The file is opened before the query, so it stays open while waiting. Unlike
        /// SendFileAsync there is no reconnect or retry here.
        /// </summary>
        private async Task SyncFileAsync(string filePath, LongWrapper transferredBytesWrapper,
            long totalBytes, DateTime startTime, CancellationToken cancellationToken)
        {
            Log.Debug("TcpClientService.SyncFileAsync Start filePath=" + filePath);

            // A missing file is skipped with only a log entry; its size may still be part of
            // totalBytes.
            if (!File.Exists(filePath))
            {
                Log.Error("TcpClientService.SyncFileAsync 文件不存在 filePath=" + filePath);
                return; // 文件不存在则跳过
            }

            byte[] buffer = new byte[4096]; // 分块缓冲区
            var progress = new SyncProgress { CurrentFile = filePath };
            // Reset per file, so each speed event covers bytes of only one file.
            _speedMonitorStartTime = DateTime.Now; // 重置计时器
            _speedMonitorBytes = 0; // 重置传输字节

            using var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read);

            // 1. 检查服务端文件是否存在+是否覆盖
            bool isServerFileExists = await CheckServerFileExistsAsync(filePath, cancellationToken);
            // A skipped file's bytes are never added to the transferred counter.
            if (isServerFileExists && !CurrentSyncConfig.OverwriteExisting)
            {
                progress.Status = "跳过已存在文件";
                progress.CurrentOperation = $"跳过：{filePath}";
                UpdateSyncProgress(progress, transferredBytesWrapper.Value, totalBytes, startTime);
                Log.Debug("TcpClientService.SyncFileAsync 跳过已存在文件 filePath=" + filePath);
                return; // 按照覆盖策略跳过文件
            }

            // 2. 先发送文件元信息（相对用户家目录的路径、文件大小），服务端据此接收内容
            await SendFileMetadataAsync(Path.GetRelativePath(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), filePath), fileStream.Length, cancellationToken);

            // 3. 分块传输文件（支持暂停/取消）
            while (fileStream.Position < fileStream.Length)
            {
                // 暂停/取消检查
                if (cancellationToken.IsCancellationRequested)
                {
                    Log.Debug("TcpClientService.SyncFileAsync 取消文件传输 filePath=" + filePath);
                    break;
                }
                // Cancellation is checked first on each pass; during a pause, a cancel exits via
                // the delay's exception.
                while (_isPaused && !cancellationToken.IsCancellationRequested)
                {
                    await Task.Delay(100, cancellationToken);
                    progress.CurrentOperation = $"暂停：{filePath}";
                    UpdateSyncProgress(progress, transferredBytesWrapper.Value, totalBytes, startTime);
                }

                // 读取数据块
                int bytesRead = fileStream.Read(buffer, 0, buffer.Length);
                if (bytesRead == 0)
                {
                    Log.Debug("TcpClientService.SyncFileAsync End 文件流已全部读取结束 filePath=" + filePath);
                    break; // 文件读取完成
                }

                // 应用速度限制（毫秒级延迟）
                if (CurrentSyncConfig.EnableSpeedLimit)
                {
                    await ApplySpeedLimitAsync(bytesRead, cancellationToken);
                }

                // 发送数据到网络流
                await _networkStream.WriteAsync(buffer, 0, bytesRead, cancellationToken);
                await _networkStream.FlushAsync(cancellationToken);//详细逻辑，优化传输

                // 更新传输字节数和进度
                transferredBytesWrapper.Value += bytesRead;
                _speedMonitorBytes += bytesRead;
                progress.CurrentOperation = $"发送中：{filePath}";
                UpdateSyncProgress(progress, transferredBytesWrapper.Value, totalBytes, startTime);

                // 更新实际网速（独立计算）
                await UpdateActualNetworkSpeedAsync();
            }
        }
        #endregion

        #region 查询服务端文件是否存在
        /// <summary>
        /// Request and reply both use a 4-byte length prefix followed by UTF-8 JSON. Any failure,
        /// including a closed stream or an unparsable reply, yields false, and the caller then
        /// sends the file.
        /// </summary>
        private async Task<bool> CheckServerFileExistsAsync(string filePath, CancellationToken cancellationToken)
        {
            Log.Debug("TcpClientService.CheckServerFileExistsAsync Start. filePath=" + filePath);

            if (ConnectionInfo.Status != ConnectionStatus.Connected && ConnectionInfo.Status != ConnectionStatus.Syncing)
            {
                Log.Error("TcpClientService.CheckServerFileExistsAsync 网络连接异常. filePath=" + filePath);
                return false; // 网络连接异常则默认服务端文件不存在
            }


            try
            {
                // 构建检查请求（相对路径）
                string relativePath = Path.GetRelativePath(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), filePath);
                // The path is made relative to the user profile folder, the same rule
                // SyncFileAsync uses for metadata; e.g. profile C:\Home and file
                // C:\Home\docs\a.txt give docs\a.txt, while a file outside the profile gets a path
                // starting with ..\.
                var checkRequest = new FileExistsRequest { FilePath = relativePath };
                string requestJson = JsonConvert.SerializeObject(checkRequest, _jsonSettings);

                Log.Debug("TcpClientService.CheckServerFileExistsAsync End filePath=" + filePath + " requestJson=" + requestJson);


                byte[] requestLengthBytes = BitConverter.GetBytes(Encoding.UTF8.GetByteCount(requestJson));
                byte[] requestJsonBytes = Encoding.UTF8.GetBytes(requestJson);

                // 发送请求
                await _networkStream.WriteAsync(requestLengthBytes, 0, requestLengthBytes.Length, cancellationToken);
                await _networkStream.WriteAsync(requestJsonBytes, 0, requestJsonBytes.Length, cancellationToken);
                await _networkStream.FlushAsync(cancellationToken);

                // 接收响应
                byte[] responseLengthBytes = new byte[4];
                // ReadExactlyAsync keeps reading until the buffer is full and throws if the stream
                // ends first, which the catch turns into false.
                await _networkStream.ReadExactlyAsync(responseLengthBytes, 0, responseLengthBytes.Length, cancellationToken);
                // Decoded in the machine's byte order, matching how requests are prefixed here.
                int responseJsonLength = BitConverter.ToInt32(responseLengthBytes, 0);
                byte[] responseJsonBytes = new byte[responseJsonLength];
                await _networkStream.ReadExactlyAsync(responseJsonBytes, 0, responseJsonBytes.Length, cancellationToken);
                string responseJson = Encoding.UTF8.GetString(responseJsonBytes);

                Log.Debug("TcpClientService.CheckServerFileExistsAsync End filePath=" + filePath + " responseJson=" + responseJson);

                // 解析响应
                var checkResponse = JsonConvert.DeserializeObject<FileExistsResponse>(responseJson, _jsonSettings);
                // A JSON null reply also counts as not present.
                return checkResponse?.Exists ?? false;
            }
            catch (Exception ex)
            {
                Log.Error("TcpClientService.CheckServerFileExistsAsync Exception Error=" + ex.Message + ". filePath=" + filePath, ex);
                return false; // 异常则默认文件不存在（安全兜底）
            }
        }
        #endregion

        #region 速度限制实现（毫秒级延迟）
        /// <summary>
        /// Wait per chunk = bytes × 1000 / MaxSpeedBytes; e.g. 4,096 bytes at 1,048,576 bytes/s
        /// waits 3.90625 ms. The wait ignores how long the write itself takes.
        /// </summary>
        private async Task ApplySpeedLimitAsync(int bytesRead, CancellationToken cancellationToken)
        {
            // bytesRead=每包大小 MaxSpeedBytes=限速设定（字节/秒）
            double requiredTimeMs = (bytesRead * 1000.0) / CurrentSyncConfig.MaxSpeedBytes;
            if (requiredTimeMs > 0)
            {
                await Task.Delay(TimeSpan.FromMilliseconds(requiredTimeMs), cancellationToken);
            }
        }
        #endregion

        #region 实际速度监控（独立计算网络传输速率）
        /// <summary>
        /// Bytes sent since the current speed window opened; reset at the start of each file and
        /// after each report.
        /// </summary>
        private long _speedMonitorBytes = 0; // 速度统计用的字节数
        /// <summary>
        /// Opening time of that window, compared with DateTime.Now on every chunk.
        /// </summary>
        private DateTime _speedMonitorStartTime; // 速度统计起始时间
        #endregion

        #region 计算实际网络传输速率（独立统计）
        /// <summary>
        /// Reports throughput over windows of at least 500 ms: e.g. 2,097,152 bytes over 1,000 ms
        /// gives 2.00 MB/s, with 1 MB taken as 1,048,576 bytes. Earlier calls return without
        /// raising the event, and the method completes synchronously.
        /// </summary>
        private async Task UpdateActualNetworkSpeedAsync()
        {
            double elapsedMs = (DateTime.Now - _speedMonitorStartTime).TotalMilliseconds;
            if (elapsedMs < 500) return; // 每500ms更新一次速度

            // 核心：将字节/秒转换为MB/s
            double actualSpeedMbps = (_speedMonitorBytes / 1024.0 / 1024.0) / (elapsedMs / 1000.0);
            // 触发速率更新事件（利用回调事件推送信息到页面）
            ActualNetworkSpeedUpdated?.Invoke(Math.Round(actualSpeedMbps, 2)); // 保留2位小数

            // 重置统计（避免累计误差）
            _speedMonitorStartTime = DateTime.Now;
            _speedMonitorBytes = 0;

            await Task.CompletedTask;
        }
        #endregion

        #region 进度更新：实时速度计算
        /// <summary>
        /// Fills counts, percentage, average speed and remaining time from the running totals, then
        /// raises SyncProgressUpdated. Worked case: 2,048 of 8,192 bytes after 10 s gives 25%, 0.20
        /// KB/s, and 10 / 25 × 75 = 30 s, shown as 00:30.
        /// </summary>
        private void UpdateSyncProgress(SyncProgress progress, long transferredBytes, long totalBytes, DateTime startTime)
        {
            // 1. 基础进度更新
            progress.TransferredBytes = transferredBytes;
            progress.TotalBytes = totalBytes;
            // The cast truncates, so 8,191 of 8,192 bytes shows 99, not 100; a zero total shows 0.
            progress.ProgressPercentage = totalBytes > 0 ? (int)((transferredBytes / (double)totalBytes) * 100) : 0;

            // 2. 扫描文件元信息（扫描阶段统计字段）
            if (progress.ScannedFileCount == 0 && !string.IsNullOrEmpty(progress.CurrentFile))
            {
                // Set only on an object's first update and counted as one file whose size is the
                // total passed in, which in batch runs is the whole batch size.
                progress.ScannedFileCount = 1;
                progress.ScannedTotalSize = totalBytes; // 假设扫描大小等于传输总大小
            }

            // 3. 完成阶段统计字段
            if (progress.SentFileCount == 0 && transferredBytes == totalBytes)
            {
                // Triggers when transferred equals total, which in batch runs happens only at the
                // end of the whole batch, not per file.
                progress.SentFileCount = 1;
                progress.SentTotalSize = totalBytes;
            }

            // 4. 速度计算：避免除以零
            double elapsedSeconds = (DateTime.Now - startTime).TotalSeconds;
            if (elapsedSeconds > 0)
            {
                double speedKbps = transferredBytes / 1024.0 / elapsedSeconds;
                progress.TransferSpeed = $"{speedKbps:F2} KB/s";

                // 剩余时间计算
                if (progress.ProgressPercentage > 0 && progress.ProgressPercentage < 100)
                {
                    // Linear projection from the percentage, updated only strictly between 0 and
                    // 100. The mm:ss format drops hours, so 3,700 s shows 01:40.
                    double remainingSeconds = (elapsedSeconds / progress.ProgressPercentage) * (100 - progress.ProgressPercentage);
                    progress.TimeRemaining = $"{TimeSpan.FromSeconds(remainingSeconds):mm\\:ss}";
                }
            }

            // 5. 触发进度更新事件
            SyncProgressUpdated?.Invoke(progress);

        }
        #endregion

        #region 辅助方法
        /// <summary>
        /// Recursive sum of file lengths, files first then subfolders like SyncDirectoryAsync; a
        /// missing folder counts as 0, while a folder that cannot be listed makes the enumeration
        /// throw.
        /// </summary>
        private long GetDirectorySize(string dirPath)
        {
            if (!Directory.Exists(dirPath)) return 0;
            long size = 0;
            // 累加文件大小
            foreach (var file in Directory.GetFiles(dirPath))
            {
                size += new FileInfo(file).Length;
            }
            // 遍历子文件夹
            foreach (var subDir in Directory.GetDirectories(dirPath))
            {
                size += GetDirectorySize(subDir);
            }
            return size;
        }

        /// <summary>
        /// 查询服务器信息
        /// </summary>
        /// <param name="queryType">查询类型</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>查询响应</returns>
        /// <exception cref="InvalidOperationException">未连接时抛出</exception>
        public async Task<ServerQueryResponse> QueryServerInfoAsync(ServerQueryType queryType, CancellationToken cancellationToken)
        {
            // Only exactly Connected is accepted, so queries are refused while a sync leaves the
            // status at Syncing or Paused.
            if (ConnectionInfo.Status != ConnectionStatus.Connected)
            {
                Log.Information("TcpClientService.QueryServerInfoAsync 未建立TCP连接. ");
                throw new InvalidOperationException("未建立TCP连接");
            }


            // 10秒超时令牌源
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The linked source cancels on either the caller's token or the 10-second timer, and
            // is disposed when the method exits.
            timeoutCts.CancelAfter(TimeSpan.FromSeconds(10)); // 10秒后自动取消
            var timeoutToken = timeoutCts.Token;

            try
            {
                // 构建查询请求
                var request = new ServerQueryRequest { QueryType = queryType };
                string requestJson = JsonConvert.SerializeObject(request, _jsonSettings);

                Log.Information("TcpClientService.QueryServerInfoAsync requestJson=" + requestJson);

                byte[] requestLengthBytes = BitConverter.GetBytes(Encoding.UTF8.GetByteCount(requestJson));
                byte[] requestJsonBytes = Encoding.UTF8.GetBytes(requestJson);

                // 发送请求（支持超时取消）
                await _networkStream!.WriteAsync(requestLengthBytes, 0, requestLengthBytes.Length, timeoutToken);
                await _networkStream!.WriteAsync(requestJsonBytes, 0, requestJsonBytes.Length, timeoutToken);
                await _networkStream.FlushAsync(timeoutToken);

                // 接收响应（最多10秒，超时则抛出异常）
                byte[] responseLengthBytes = new byte[4];
                // One ReadAsync may return fewer than 4 bytes even on an open stream; any count
                // other than 4 is reported as a failure and sets Error.
                int lengthRead = await _networkStream!.ReadAsync(responseLengthBytes, 0, responseLengthBytes.Length, timeoutToken);
                if (lengthRead != 4)
                {
                    Log.Error("TcpClientService.QueryServerInfoAsync 读取响应长度失败（超时或连接异常）");
                    UpdateStatus(ConnectionStatus.Error);
                    return new ServerQueryResponse { IsSuccess = false, ErrorMessage = "读取响应长度失败（超时或连接异常）" };
                }

                int responseJsonLength = BitConverter.ToInt32(responseLengthBytes, 0);
                byte[] responseJsonBytes = new byte[responseJsonLength];

                // 分段读取响应内容（防止大响应阻塞）
                int totalRead = 0;
                // Reads repeat until the full length arrives; a 0-byte read means the peer closed,
                // so the status becomes Disconnected rather than Error.
                while (totalRead < responseJsonLength && !timeoutToken.IsCancellationRequested)
                {
                    int bytesRead = await _networkStream!.ReadAsync(responseJsonBytes, totalRead, responseJsonLength - totalRead, timeoutToken);
                    if (bytesRead == 0)
                    {
                        Log.Error("TcpClientService.QueryServerInfoAsync 服务器已断开连接");
                        UpdateStatus(ConnectionStatus.Disconnected);
                        return new ServerQueryResponse { IsSuccess = false, ErrorMessage = "服务器已断开连接" };
                    }
                    totalRead += bytesRead;
                }

                // 解析响应
                string responseJson = Encoding.UTF8.GetString(responseJsonBytes, 0, totalRead);
                Log.Information("TcpClientService.QueryServerInfoAsync responseJson=" + responseJson);
                // A JSON null body deserializes to null, which is returned as a failure response
                // rather than null.
                var response = JsonConvert.DeserializeObject<ServerQueryResponse>(responseJson, _jsonSettings);
                return response ?? new ServerQueryResponse { IsSuccess = false, ErrorMessage = "响应为空" };
            }
            catch (TaskCanceledException ex)
            {
                // 超时取消（核心超时处理）
                Log.Error("TcpClientService.QueryServerInfoAsync TaskCanceledException. error=" + ex.Message, ex);
                // Failures come back as IsSuccess = false responses, never as exceptions; this
                // timeout path and the general one below both set Error.
                UpdateStatus(ConnectionStatus.Error);
                return new ServerQueryResponse { IsSuccess = false, ErrorMessage = "查询超时（10秒内未收到服务器响应）" };
            }
            catch (Exception ex)
            {
                Log.Error("TcpClientService.QueryServerInfoAsync Exception. error=" + ex.Message, ex);
                UpdateStatus(ConnectionStatus.Error);
                return new ServerQueryResponse { IsSuccess = false, ErrorMessage = "查询失败：" + ex.Message };
            }
        }
        #endregion

        #region 连接方法
        /// <summary>连接到服务端</summary>
        public async Task ConnectAsync(string ipAddress, int port, CancellationToken cancellationToken = default)
        {
            Log.Information($"TcpClientService.ConnectAsync 连接TcpClient事件ConnectAsync，ipAddress={ipAddress}，port={port}");

            // Only Connected returns early; from Syncing, Paused, Error or Disconnected the
            // current stream and client are disposed and a new connection is dialled.
            if (ConnectionInfo.Status == ConnectionStatus.Connected)
            {
                Log.Information($"TcpClientService.ConnectAsync TcpClient已连接，直接返回");
                return;
            }

            try
            {
                UpdateStatus(ConnectionStatus.Connecting); // 连接中

                // 释放上一次（已出错或已断开）的连接
                _networkStream?.Dispose();
                _tcpClient?.Dispose();
                _tcpClient = new TcpClient();
                // A cancelled or failed dial lands in the catch, which sets Error and rethrows to
                // the caller.
                await _tcpClient.ConnectAsync(ipAddress, port, cancellationToken);
                _networkStream = _tcpClient.GetStream();

                // 更新连接信息
                ConnectionInfo.TargetIp = ipAddress;
                ConnectionInfo.Port = port;
                UpdateStatus(ConnectionStatus.Connected); // 连接成功
            }
            catch (Exception ex)
            {
                Console.WriteLine("Connect to remote failed.\r\n" + ex.ToString());
                UpdateStatus(ConnectionStatus.Error);
                Log.Error("TcpClientService.ConnectAsync Exception error=" + ex.Message, ex);
                throw;
            }
        }
        /// <summary>
        /// 重连方法（Socket重连逻辑）
        /// </summary>
        private async Task ReconnectAsync(CancellationToken cancellationToken)
        {
            // No-op while the old socket still reports Connected; otherwise the same
            // dispose-and-redial as ConnectAsync, aimed at the TargetIp and Port saved by the last
            // successful ConnectAsync.
            if (_tcpClient?.Connected ?? false)
            {
                Log.Information($"TcpClientService.ReconnectAsync 连接未中断 {ConnectionInfo.TargetIp}:{ConnectionInfo.Port}");
                return;
            }


            try
            {
                // 释放原有资源
                _networkStream?.Dispose();
                _tcpClient?.Dispose();

                // 重新创建Socket
                _tcpClient = new TcpClient();
                await _tcpClient.ConnectAsync(ConnectionInfo.TargetIp, ConnectionInfo.Port, cancellationToken);
                _networkStream = _tcpClient.GetStream();

                // Status becomes Connected even if it was Syncing before the drop.
                UpdateStatus(ConnectionStatus.Connected);
                Log.Information($"TcpClientService.ReconnectAsync 重连成功，继续传输 {ConnectionInfo.TargetIp}:{ConnectionInfo.Port}");
            }
            catch (Exception ex)
            {
                UpdateStatus(ConnectionStatus.Error);
                Log.Error($"TcpClientService.ReconnectAsync 重连失败，无法继续传输 {ConnectionInfo.TargetIp}:{ConnectionInfo.Port} error={ex.Message}", ex);
                // Wrapped so SendFileAsync's catch can count the failure as a retry while the
                // socket stays down.
                throw new Exception("重连失败，无法继续传输", ex);
            }
        }

        /// <summary>断开连接</summary>
        public async Task DisconnectAsync()
        {
            Log.Information("TcpClientService.DisconnectAsync 断开TcpClient事件DisconnectAsync");

            // Close runs only on a live socket; disposal, cancelling the current sync run and the
            // Disconnected status happen in every case. The disposed objects stay in the fields
            // until ConnectAsync replaces them.
            if (_tcpClient?.Connected ?? false)
            {
                _tcpClient.Close();
            }
            _networkStream?.Dispose();
            _tcpClient?.Dispose();
            _syncCts?.Cancel();
            UpdateStatus(ConnectionStatus.Disconnected);
        }
        #endregion

        #region 暂停、恢复、停止方法
        public Task PauseSyncAsync()
        {
            Log.Information("TcpClientService.PauseSyncAsync 暂停TcpClient事件PauseSyncAsync");
            // Only raises the flag; the send loops stop at their next 100 ms check, mid-file, and
            // nothing is sent to the server.
            _isPaused = true;
            UpdateStatus(ConnectionStatus.Paused);
            return Task.CompletedTask;
        }

        public Task ResumeSyncAsync()
        {
            Log.Information("TcpClientService.ResumeSyncAsync 恢复TcpClient事件ResumeSyncAsync");
            // Status becomes Syncing whatever it was before, even if no sync is running.
            _isPaused = false;
            UpdateStatus(ConnectionStatus.Syncing);
            return Task.CompletedTask;
        }

        public Task StopSyncAsync()
        {
            Log.Information("TcpClientService.StopSyncAsync 停止TcpClient事件StopSyncAsync");
            _isPaused = false;
            // Cancels the run and reports Connected at once; the loops exit afterwards, and
            // StartSyncAsync, seeing a status other than Paused, keeps Connected.
            _syncCts?.Cancel();
            UpdateStatus(ConnectionStatus.Connected);
            return Task.CompletedTask;
        }
        #endregion

        #region 状态更新辅助方法（避免重复代码）
        /// <summary>
        /// The only place Status and StatusText change; values without a case get the default
        /// label, and StatusChanged fires before the log entry.
        /// </summary>
        private void UpdateStatus(ConnectionStatus status)
        {
            ConnectionInfo.Status = status;
            ConnectionInfo.StatusText = status switch
            {
                ConnectionStatus.Connected => "已连接到服务器",
                ConnectionStatus.Connecting => "正在连接服务器...",
                ConnectionStatus.Syncing => "正在同步文件...",
                ConnectionStatus.Paused => "同步已暂停",
                ConnectionStatus.Disconnected => "已断开连接",
                ConnectionStatus.Error => "连接错误",
                _ => "未知状态"
            };
            StatusChanged?.Invoke(status);
            Log.Information($"TcpClientService.UpdateStatus 更新TcpClient状态：{ConnectionInfo.Status}-{ConnectionInfo.StatusText}");
        }
        #endregion

        #region IDisposable实现（规范资源释放）
        public void Dispose()
        {
            Log.Information("TcpClientService.Dispose()方法");
            Dispose(true);
            // Finalization is suppressed after a full dispose so the finalizer does not run later.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// disposing is true from Dispose and false from the finalizer; only the true path touches
        /// the stream, client and token source. The _disposed flag makes repeated calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            Log.Information($"TcpClientService.Dispose(bool disposing)方法，disposing={disposing}");

            if (_disposed) return;

            if (disposing)
            {
                // 释放托管资源
                _networkStream?.Dispose();
                _tcpClient?.Dispose();
                _syncCts?.Dispose();
            }

            _disposed = true;
        }

        /// <summary>
        /// Runs only if Dispose was never called; apart from logging, it just marks the object
        /// disposed.
        /// </summary>
        ~TcpClientService()
        {
            Log.Information("TcpClientService.~TcpClientService()执行析构方法");
            Dispose(false);
        }
        #endregion

        #region JSON配置
        /// <summary>
        /// Shared by every serialize and deserialize call here: compact one-line JSON, no $type
        /// fields, and null properties omitted, so the receiver cannot tell an absent field from a
        /// null one.
        /// </summary>
        private readonly JsonSerializerSettings _jsonSettings = new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.None,
            Formatting = Formatting.None,
            NullValueHandling = NullValueHandling.Ignore
        };
        #endregion
    }
}
