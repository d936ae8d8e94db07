/*
 * Runs the target side of the link. It listens on TCP port 8888 on all local addresses and serves
 * each accepted client on its own thread-pool task. Every message in either direction is a 4-byte
 * length from BitConverter followed by that many bytes of UTF-8 JSON. Each client's messages are
 * read in a loop and dispatched by their fields: file metadata followed by raw file bytes, a
 * file-exists query, or a home-directory query. Replies go back in order on the same stream, and
 * the home directory read at start is the root for stored files and existence checks.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using System.Net;
using System.Net.Sockets;
using System.Text;
using ixvaZo.LinkSync.Models;

namespace ixvaZo.LinkSync.Services
{
    /// <summary>
    /// 目标计算机（新电脑）一端的TCP服务：回答 TcpClientService 的查询，保存它发来的文件。
    /// 每条消息都是【4字节长度（BitConverter）+ UTF-8 JSON】。
    /// </summary>
    public class TcpServerService
    {
        public const int Port = 8888;
        /// <summary>
        /// A non-null value marks the server as started. It is assigned only after Start succeeds,
        /// so a failed bind leaves a later call free to try again.
        /// </summary>
        private TcpListener? _listener;
        private string _homeDirectory = string.Empty; // 本机用户家目录，也是保存文件的根目录

        /// <summary>
        /// Raised with Connected when a client is accepted and with Disconnected when it leaves.
        /// Handlers run on the thread-pool task serving that client, not on the UI thread, and
        /// events from several clients can interleave.
        /// </summary>
        public event Action<ConnectionStatus>? StatusChanged; // 客户端连接/断开

        /// <summary>在所有本机地址上监听8888端口，逐个服务连入的客户端；已在监听时什么也不做。</summary>
        public async Task StartServerAsync()
        {
            if (_listener != null) return;

            var listener = new TcpListener(IPAddress.Any, Port);
            listener.Start(); // 端口被占用时抛出 SocketException
            _listener = listener;
            _homeDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            Log.Information($"TcpServerService.StartServerAsync 开始监听端口 {Port}，家目录={_homeDirectory}");

            // The loop has no exit, so the returned task ends only if accepting throws. Awaiting
            // StartServerAsync therefore does not return while the server runs.
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync();
                _ = Task.Run(() => ServeClientAsync(client));
            }
        }

        #region 服务单个客户端，直到它断开
        private async Task ServeClientAsync(TcpClient client)
        {
            Log.Information($"TcpServerService.ServeClientAsync 客户端已连接：{client.Client.RemoteEndPoint}");
            StatusChanged?.Invoke(ConnectionStatus.Connected);
            try
            {
                using (client)
                {
                    var stream = client.GetStream();
                    var lengthBytes = new byte[4];
                    // 客户端断开时读不满4字节，结束循环
                    while (await stream.ReadAtLeastAsync(lengthBytes, 4, throwOnEndOfStream: false) == 4)
                    {
                        // On a little-endian machine, prefix bytes 7B 00 00 00 give 123.
                        // ReadExactlyAsync then waits for all 123 bytes, or throws if the peer
                        // closes first.
                        var jsonBytes = new byte[BitConverter.ToInt32(lengthBytes, 0)];
                        await stream.ReadExactlyAsync(jsonBytes);
                        var message = JObject.Parse(Encoding.UTF8.GetString(jsonBytes));

                        // Branches are tried in order: a Type of "FileMetadata", then a FilePath
                        // field, then a QueryType field. A message that matches none of them gets
                        // no reply, and the loop reads the next one.
                        if ((string?)message["Type"] == "FileMetadata")
                        {
                            await ReceiveFileAsync(stream, message);
                        }
                        else if (message["FilePath"] != null)
                        {
                            string filePath = Path.Combine(_homeDirectory, (string)message["FilePath"]!);
                            await SendMessageAsync(stream, new FileExistsResponse { Exists = File.Exists(filePath) });
                        }
                        else if (message["QueryType"] != null)
                        {
                            await SendMessageAsync(stream, QueryHomeDirectory());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Malformed JSON, a truncated read or a failed file write ends the session here.
                // The using block has already disposed the client by this point.
                Log.Error("TcpServerService.ServeClientAsync Exception Error=" + ex.Message, ex);
            }
            Log.Information("TcpServerService.ServeClientAsync 客户端已断开");
            StatusChanged?.Invoke(ConnectionStatus.Disconnected);
        }
        #endregion

        #region 接收文件：元信息之后是 FileSize 字节的文件内容
        /// <summary>
        /// Consumes exactly FileSize bytes after the metadata, writing them under RelativePath
        /// beneath the home directory or discarding them. This leaves the stream at the next length
        /// prefix.
        /// </summary>
        private async Task ReceiveFileAsync(NetworkStream stream, JObject metadata)
        {
            string targetPath = Path.Combine(_homeDirectory, (string)metadata["RelativePath"]!);
            long fileSize = (long)metadata["FileSize"]!;
            bool overwrite = (bool)metadata["OverwriteExisting"]!;

            // 文件已存在且不覆盖时，照样读完内容再丢弃，后面的消息才能对齐
            bool skip = File.Exists(targetPath) && !overwrite;
            if (!skip)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);
            }
            await using Stream target = skip ? Stream.Null : new FileStream(targetPath, FileMode.Create, FileAccess.Write);

            var buffer = new byte[81920];
            // With FileSize 200000 and the 81920-byte buffer, reads ask for at most 81920, 81920
            // and then 36160 bytes, so no byte of the next message is taken. Short socket reads
            // just go round the loop again.
            for (long remaining = fileSize; remaining > 0;)
            {
                int bytesRead = await stream.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, remaining)));
                // A connection closed mid-file leaves the bytes written so far on disk, and the
                // exception ends the session.
                if (bytesRead == 0) throw new EndOfStreamException($"文件内容不完整：{targetPath}");
                await target.WriteAsync(buffer.AsMemory(0, bytesRead));
                remaining -= bytesRead;
            }
            Log.Debug($"TcpServerService.ReceiveFileAsync {(skip ? "跳过已存在文件" : "已保存")} {targetPath}");
        }
        #endregion

        #region 家目录查询
        /// <summary>
        /// Any exception becomes a reply with IsSuccess false and the error text. The client still
        /// gets an answer and the session continues.
        /// </summary>
        private ServerQueryResponse QueryHomeDirectory()
        {
            try
            {
                return new ServerQueryResponse
                {
                    IsSuccess = true,
                    HomeDirectoryPath = _homeDirectory,
                    HomeDeviceDiskFreeSize = new DriveInfo(Path.GetPathRoot(_homeDirectory)!).TotalFreeSpace,
                    DiskInfos = DriveInfo.GetDrives()
                        .Where(d => d.IsReady && d.DriveType == DriveType.Fixed)
                        .Select(d => new ServerDiskInfo { DriveName = d.Name, TotalSize = d.TotalSize, FreeSize = d.TotalFreeSpace, FileSystem = d.DriveFormat })
                        .ToList(),
                };
            }
            catch (Exception ex)
            {
                Log.Error("TcpServerService.QueryHomeDirectory Exception Error=" + ex.Message, ex);
                return new ServerQueryResponse { IsSuccess = false, ErrorMessage = ex.Message };
            }
        }
        #endregion

        private static async Task SendMessageAsync(NetworkStream stream, object message)
        {
            byte[] json = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(message));
            // 长度和内容一次写出，客户端一次就能读到4字节长度
            await stream.WriteAsync(BitConverter.GetBytes(json.Length).Concat(json).ToArray());
        }
    }
}
