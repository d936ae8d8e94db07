/*
 * Probes and writes to another Windows machine through its administrative drive shares (\\host\C$
 * and the like) using plain System.IO over UNC paths. The access probe and the copy both catch
 * their own failures, print console guidance and return false; only cancellation of a copy escapes
 * as an exception. A copy turns a local-style remote path into a UNC path and streams the file in
 * 4 MB blocks into a uniquely named temporary file beside the target. It renames that file over
 * the target only after the last block, then copies the source timestamps, updating the caller's
 * SyncProgress as it goes. The two path helpers at the end stand alone and are not used by the
 * other methods here.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ixvaZo.LinkSync.Models;

// SMB 通信与文件操作帮助类
// 使用标准 System.IO
public static class SmbHelper
{
    // 测试能否访问对方电脑的 C$。
    public static async Task<bool> CanAccessDollarShareAsync(string targetIpOrHostname)
    {
        // Only a blank argument throws; every failure to reach the share is reported through the
        // return value instead.
        if (string.IsNullOrWhiteSpace(targetIpOrHostname))
            throw new ArgumentException("目标地址不能为空", nameof(targetIpOrHostname));

        // For "pc1" this yields \\pc1\C$, the administrative share of drive C.
        string uncPath = $"\\\\{targetIpOrHostname}\\C$";
        Console.WriteLine($"🔍 正在检查 SMB 访问权限: {uncPath}");

        try
        {
            // 尝试列出一个文件或目录（非必须，但能验证权限）
            var entries = Directory.EnumerateFileSystemEntries(uncPath);
            // Reading at most one entry proves the listing is allowed without walking the whole
            // drive root. Because the Task.Run result is awaited inside the try, an exception
            // thrown while enumerating still reaches the catch blocks below.
            string? first = await Task.Run(() => entries.Take(1).FirstOrDefault());

            // Both branches return true; the check only changes the console text.
            if (first != null)
            {
                Console.WriteLine($"✅ 成功访问 {uncPath}，当前用户有读取权限。");
                return true;
            }
            else
            {
                // 目录为空，也算访问成功
                Console.WriteLine($"✅ 可访问 {uncPath}（目录为空），权限正常。");
                return true;
            }
        }
        catch (UnauthorizedAccessException)
        {
            // Access was refused, so the share exists but the current credentials are not accepted
            // on the target.
            Console.WriteLine($"❌ 拒绝访问 {uncPath}：当前用户无权限。");
            Console.WriteLine("   请确保：");
            Console.WriteLine("   1. 你两台电脑使用相同的用户名和密码");
            Console.WriteLine("   2. 你的账号是这两台电脑的本地管理员");
            return false;
        }
        catch (DirectoryNotFoundException)
        {
            // A missing share is treated separately from a refused one so the printed causes fit.
            Console.WriteLine($"❌ 共享路径不存在：{uncPath}");
            Console.WriteLine("   可能原因：");
            Console.WriteLine("   - B 电脑未开启管理共享（C$）");
            Console.WriteLine("   - B 电脑未启用‘文件和打印机共享’");
            Console.WriteLine("   - 目标 IP/主机名错误或电脑离线");
            return false;
        }
        catch (IOException ioEx) when (ioEx.Message.Contains("网络路径") || ioEx.Message.Contains("network path"))
        {
            Console.WriteLine($"❌ 网络错误：无法连接到 {targetIpOrHostname}");
            Console.WriteLine("   请确认：");
            Console.WriteLine("   - 目标电脑已开机并联网");
            Console.WriteLine("   - 两台电脑在同一局域网");
            Console.WriteLine("   - 防火墙未阻止 SMB（TCP 445 端口）");
            return false;
        }
        catch (Exception ex)
        {
            // Any other exception also yields false, so callers cannot tell it apart from a
            // refusal except by the console output.
            Console.WriteLine($"❌ 未知错误访问 {uncPath}: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// 将本地文件复制到目标电脑SMB共享路径
    /// </summary>
    public static async Task<bool> CopyFileToSmbAsync(
        string localFilePath,
        string targetIpOrHostname,
        string remotePath,
        SyncProgress syncProgress,
        CancellationToken cancellationToken)
    {
        // These three checks throw before any I/O; a missing local file, by contrast, returns
        // false.
        if (string.IsNullOrWhiteSpace(localFilePath))
            throw new ArgumentException("本地文件路径不能为空", nameof(localFilePath));
        if (string.IsNullOrWhiteSpace(targetIpOrHostname))
            throw new ArgumentException("目标地址不能为空", nameof(targetIpOrHostname));
        if (string.IsNullOrWhiteSpace(remotePath))
            throw new ArgumentException("远程路径不能为空", nameof(remotePath));

        if (!File.Exists(localFilePath))
        {
            Console.WriteLine($"❌ 本地文件不存在：{localFilePath}");
            return false;
        }

        // Declared outside the try so the finally block can delete a leftover temporary file
        // whichever way the method exits.
        string? tempPath = null;
        try
        {
            // 从linkman中的远程路径（格式：C:\Users\用户名\xxx）生成UNC路径（\\192.168.1.X\C$\Users\用户名\xxx）
            var driveLetter = remotePath.Substring(0, 1); // 假设格式为 C:\ ...
            var relativePath = remotePath.Substring(3); // 去掉 "C:\" 部分
            var uncPath = $@"\\{targetIpOrHostname}\{driveLetter}$\{relativePath}";

            // 确保目标目录存在
            var directoryPath = Path.GetDirectoryName(uncPath);
            // Missing parent folders on the remote share are created first, because opening the
            // temporary file there would fail without them.
            if (!Directory.Exists(directoryPath))
            {
                Directory.CreateDirectory(directoryPath);
                Console.WriteLine($"✅ 创建目录：{directoryPath}");
            }

            // 更新进度
            syncProgress.CurrentOperation = $"正在复制：{Path.GetFileName(localFilePath)}";
            // The caller's progress object is mutated directly, so it sees the file name before
            // any bytes move.
            syncProgress.CurrentFile = localFilePath;

            // 大文件复制优化：分块读写 + 取消支持 + 传输速度
            var fileInfo = new FileInfo(localFilePath);
            var fileSize = fileInfo.Length;

            // 1. 打开本地文件流（只读）
            using var sourceStream = new FileStream(
                localFilePath,
                FileMode.Open,
                FileAccess.Read
            );

            // 2. 打开远程文件流（写入临时文件，复制完成后才替换目标文件，中途取消或出错时原有文件保持不变）
            tempPath = $"{uncPath}.{Guid.NewGuid():N}.tmp";
            // The temporary name is the target path plus a 32-digit GUID and ".tmp", so it sits in
            // the same remote folder and the later File.Move is a rename on that share.
            using var destinationStream = new FileStream(
                tempPath,
                FileMode.Create,
                FileAccess.Write
            );

            // 3. 分块复制（4MB缓冲区，平衡速度和内存）
            const int bufferSize = 4 * 1024 * 1024; // 4MB
            var buffer = new byte[bufferSize];
            long totalRead = 0;
            int bytesRead;
            var startTime = DateTime.Now;
            long speedBytes = 0;
            var speedStartTime = DateTime.Now;

            // ReadAsync returns 0 only at end of file, which ends the loop.
            while ((bytesRead = await sourceStream.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
            {
                // 检查取消状态
                cancellationToken.ThrowIfCancellationRequested();

                // 写入目标流
                await destinationStream.WriteAsync(buffer, 0, bytesRead, cancellationToken);

                // 更新进度
                totalRead += bytesRead;
                // speedBytes counts only the bytes since the last speed sample and is reset with
                // it.
                speedBytes += bytesRead;




                // 计算传输速度（每1秒刷新一次）
                var speedElapsed = DateTime.Now - speedStartTime;
                // Speed is recomputed at most once per second, so files copied in under a second
                // never set TransferSpeed.
                if (speedElapsed.TotalSeconds >= 1)
                {
                    // The bytes are turned into whole KB before dividing. Example: 3,145,728 bytes
                    // over 1.5 s gives 3072 / 1.5 = 2048 KB/s, which FormatSpeed shows as "2.0
                    // MB/s".
                    var speedKbps = (speedBytes / 1024) / speedElapsed.TotalSeconds;
                    syncProgress.TransferSpeed = FormatSpeed(speedKbps);
                    speedBytes = 0;
                    speedStartTime = DateTime.Now;
                }
            }

            // 保留文件创建/修改时间（先关闭目标文件，关闭时写出的缓冲不会再改动修改时间）
            await destinationStream.DisposeAsync();
            // The overwrite flag replaces an existing target. Until this rename, the previous
            // target is untouched.
            File.Move(tempPath, uncPath, true);
            // Timestamps are applied to the final path after the rename, taken from the FileInfo
            // of the local source.
            File.SetCreationTime(uncPath, fileInfo.CreationTime);
            File.SetLastWriteTime(uncPath, fileInfo.LastWriteTime);
            File.SetLastAccessTime(uncPath, fileInfo.LastAccessTime);

            Console.WriteLine($"✅ 文件复制完成：{localFilePath} → {uncPath}");
            return true;
        }
        catch (OperationCanceledException)
        {
            Console.WriteLine($"⏹️ 文件复制被取消：{localFilePath}");
            // Rethrowing lets the caller stop the whole job; the finally block still removes the
            // partial temporary file.
            throw; // 重新抛出取消异常
        }
        catch (UnauthorizedAccessException ex)
        {
            Console.WriteLine($"❌ 无权限访问SMB共享：{ex.Message}");
            syncProgress.CurrentOperation = "复制失败：无权限访问目标路径";
            return false;
        }
        catch (IOException ex)
        {
            Console.WriteLine($"❌ IO错误复制文件：{ex.Message}");
            syncProgress.CurrentOperation = $"复制失败：IO错误 - {ex.Message}";
            return false;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"❌ 未知错误复制文件：{ex.Message}");
            syncProgress.CurrentOperation = $"复制失败：未知错误 - {ex.Message}";
            return false;
        }
        finally
        {
            // 未完成的临时文件不留在目标电脑上
            if (tempPath != null && File.Exists(tempPath))
                File.Delete(tempPath);
        }
    }

    /// <summary>
    /// 格式化传输速度（KB/s → KB/s/MB/s）
    /// </summary>
    private static string FormatSpeed(double speedKbps)
    {
        // Below 1024 KB/s the value stays in KB, e.g. 512.34 gives "512.3 KB/s"; otherwise it is
        // divided by 1024, e.g. 1536 gives "1.5 MB/s".
        if (speedKbps < 1024)
        {
            return $"{speedKbps:F1} KB/s";
        }
        else
        {
            var speedMbps = speedKbps / 1024;
            return $"{speedMbps:F1} MB/s";
        }
    }



    // 构造目标电脑的 SMB 路径
    public static string BuildSmbPath(string targetIpOrHostname, string driveLetter, string relativePath)
    {
        // relativePath is not checked here, unlike the host and drive letter.
        if (string.IsNullOrWhiteSpace(targetIpOrHostname))
            throw new ArgumentException("目标地址不能为空", nameof(targetIpOrHostname));
        if (string.IsNullOrWhiteSpace(driveLetter))
            throw new ArgumentException("驱动器字母不能为空", nameof(driveLetter));

        // 标准化路径（避免双反斜杠）
        var cleanRelative = relativePath.Replace("/", "\\");
        // Forward slashes become backslashes and one leading backslash is dropped. Example:
        // ("pc1", "D", "/data/x.txt") gives \\pc1\D$\data\x.txt.
        if (cleanRelative.StartsWith("\\"))
            cleanRelative = cleanRelative.Substring(1);

        return $"\\\\{targetIpOrHostname}\\{driveLetter}$\\{cleanRelative}";
    }


    // 检查 SMB 路径是否存在
    public static bool SmbPathExists(string smbPath)
    {
        try
        {
            // True for either a file or a directory at that path. Any exception is reported as
            // false, the same as an absent path.
            return File.Exists(smbPath) || Directory.Exists(smbPath);
        }
        catch
        {
            return false;
        }
    }
}
