/*
 * Copies one or more source directory trees into destination folders through a producer/consumer
 * pipeline on an unbounded channel. One scan task per source walks its tree depth-first and
 * enqueues only files that are new or differ in size or UTC write time. A single consumer copies
 * them one after another through a temporary file and reports progress after each file. Completing
 * the channel writer once all scans have finished is what lets the consumer's loop end. Because
 * each copy stamps the destination with the source's write time, an unchanged file is skipped on
 * the next run.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ixvaZo.LinkSync.Models;
using System.Collections.Generic;
using System.Threading.Channels;
using Serilog;

public record FileToCopy(string SourcePath, string DestPath, long Size);
public record SyncProgressSmb(
    int TotalEstimated,      // 扫描到的文件总数（预估）
    int Processed,           // 已上传的文件数
    string CurrentFile = ""  // 当前正在上传的文件名
);
public record SyncTaskItem(
    string SourcePath,
    string DestinationPath
);

public class SyncService
{
    public SyncService() { }

    /// <summary>
    /// 将一个或多个源目录同步到目标目录
    /// </summary>
    /// <param name="syncItems">同步项：源路径与目标文件夹路径的配对</param>
    /// <param name="progress">进度报告</param>
    /// <param name="cancellationToken">取消令牌</param>
    public async Task SyncAsync(
        IReadOnlyList<SyncTaskItem> syncItems,
        IProgress<SyncProgress> progress,
        CancellationToken cancellationToken = default)
    {
        // An empty or null list returns without reporting any progress.
        if (syncItems == null || syncItems.Count == 0) return;

        // 创建一个无界队列（推荐）
        var channel = Channel.CreateUnbounded<FileToCopy>(new UnboundedChannelOptions
        {
            SingleReader = true // 只有一个消费者线程
        });

        // 启动遍历任务（生产者）
        var scanTasks = new List<Task>();
        foreach (var item in syncItems)
        {
            // Each source is scanned on the thread pool, so entries from different sources can
            // interleave in the channel. The foreach variable is fresh per iteration, so each
            // lambda sees its own item.
            var scanTask = Task.Run(() => ScanDirectoryAsync(item.SourcePath, item.DestinationPath, channel.Writer, cancellationToken), cancellationToken);
            // The consumer starts before the scans finish and reads entries as they arrive; its
            // loop ends only after the writer is completed and the channel is drained.
            scanTasks.Add(scanTask);
        }

        // 启动复制任务（消费者）
        var copyTask = CopyFilesAsync(channel.Reader, progress, cancellationToken);

        // 等待所有扫描完成
        await Task.WhenAll(scanTasks).ContinueWith(_ => channel.Writer.Complete(), cancellationToken);

        // 等待复制完成
        await copyTask;
    }

    /// <summary>
    /// 递归扫描目录，将需要复制的文件写入通道
    /// </summary>
    /// <param name="srcRoot">源根目录</param>
    /// <param name="destRoot">目标根目录</param>
    /// <param name="writer">通道写入器</param>
    /// <param name="ct">取消令牌</param>
    private async Task ScanDirectoryAsync(
    string srcRoot,
    string destRoot,
    ChannelWriter<FileToCopy> writer,
    CancellationToken ct)
    {
        // 检查源路径是否存在
        if (!Directory.Exists(srcRoot))
        {
            // A missing source only skips that item; the other scans and the copy continue.
            Log.Warning("源路径不存在，跳过: {Path}", srcRoot);
            return;
        }

        // The roots are passed twice: the first pair stays fixed for computing relative paths
        // while the second pair descends.
        await EnumerateAndEnqueueAsync(srcRoot, destRoot, srcRoot, destRoot, writer, ct);
    }
    private async Task EnumerateAndEnqueueAsync(string srcRoot, string destRoot,
    string currentSrc, string currentDest,
    ChannelWriter<FileToCopy> writer,
    CancellationToken ct)
    {
        // Cancellation ends the walk quietly. An OperationCanceledException from WriteAsync is
        // caught by the handler below and logged like any other failure.
        if (ct.IsCancellationRequested) return;

        try
        {
            // All files of a folder are enqueued before its subfolders are visited, giving a
            // depth-first order.
            var files = Directory.GetFiles(currentSrc, "*", SearchOption.TopDirectoryOnly);
            var dirs = Directory.GetDirectories(currentSrc, "*", SearchOption.TopDirectoryOnly);

            foreach (var file in files)
            {
                if (ct.IsCancellationRequested) return;

                // Example: srcRoot "D:\src" and file "D:\src\a\b.txt" give "a\b.txt", so with
                // destRoot "E:\dst" the target is "E:\dst\a\b.txt".
                var relPath = Path.GetRelativePath(srcRoot, file);
                var destFile = Path.Combine(destRoot, relPath);

                if (ShouldCopyFile(file, destFile))
                {
                    var fi = new FileInfo(file);
                    // A file that vanished after the listing is skipped rather than queued.
                    if (!fi.Exists)
                    {
                        continue;
                    }

                    var fileToCopy = new FileToCopy(file, destFile, fi.Length);
                    // On an unbounded channel this write does not wait for the consumer.
                    await writer.WriteAsync(fileToCopy, ct);
                }
            }

            foreach (var dir in dirs)
            {
                var relPath = Path.GetRelativePath(srcRoot, dir);
                var destDir = Path.Combine(destRoot, relPath);

                // A failure inside a subfolder is caught in that nested call, so the parent goes
                // on with its next subfolder.
                await EnumerateAndEnqueueAsync(srcRoot, destRoot, dir, destDir, writer, ct);
            }
        }
        catch (Exception ex)
        {
            // One unreadable folder, such as one with denied access, is logged and its remaining
            // contents skipped.
            Log.Warning(ex, "扫描目录失败: {Path}", currentSrc);
        }
    }

    // 复用之前的增量判断逻辑
    private static bool ShouldCopyFile(string src, string dest)
    {
        // A missing destination always needs a copy.
        if (!File.Exists(dest))
            return true;

        try
        {
            var srcInfo = new FileInfo(src);
            var destInfo = new FileInfo(dest);
            // Copy when the length or the UTC last-write time differs.
            return srcInfo.Length != destInfo.Length ||
                   srcInfo.LastWriteTimeUtc != destInfo.LastWriteTimeUtc;
        }
        catch
        {
            // If the two files cannot be compared, the file is copied anyway.
            return true;
        }
    }

    private async Task CopyFilesAsync(
        ChannelReader<FileToCopy> reader,
        IProgress<SyncProgress> progress,
        CancellationToken ct)
    {
        long processedFiles = 0;
        long processedBytes = 0;
        long totalFilesEstimated = 0;
        long totalBytesEstimated = 0;

        // Files are copied strictly one at a time in dequeue order.
        await foreach (var file in reader.ReadAllAsync(ct))
        {
            // The "scanned" totals grow only as entries are dequeued, so ScannedFileCount equals
            // SentFileCount in each report. The byte totals differ only when a copy returned 0.
            totalFilesEstimated++;
            totalBytesEstimated += file.Size;

            // 执行复制
            var copiedBytes = await CopySingleFileAsync(file.SourcePath, file.DestPath, ct);
            processedFiles++;
            processedBytes += copiedBytes;

            // Progress is optional and is reported once per file, after its copy.
            progress?.Report(new SyncProgress
            {
                CurrentFile = file.SourcePath,
                CurrentOperation = $"已迁移：{file.SourcePath}",
                ScannedFileCount = (int)totalFilesEstimated,
                ScannedTotalSize = totalBytesEstimated,
                SentFileCount = (int)processedFiles,
                SentTotalSize = processedBytes
            });
        }
    }

    /// <summary>
    /// Returns the source length on success and 0 on any failure, including cancellation. A
    /// cancelled token then stops the consumer's ReadAllAsync on its next iteration.
    /// </summary>
    private async Task<long> CopySingleFileAsync(string src, string dest, CancellationToken ct)
    {
        string? tempPath = null;
        try
        {
            // 确保目标目录存在（关键！）
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);

            var srcInfo = new FileInfo(src);
            const int bufferSize = 1024 * 1024; // 1MB 缓冲区（提速关键）

            // FileShare.ReadWrite lets files that other processes hold open for writing still be
            // read.
            using var srcStream = new FileStream(src, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, bufferSize);
            // The copy is written to a temporary file that replaces the destination only once it is
            // complete, so a cancelled or failed copy leaves the previous copy as it was.
            tempPath = $"{dest}.{Guid.NewGuid():N}.tmp";
            using var destStream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize);

            await srcStream.CopyToAsync(destStream, 81920, ct); // 使用缓冲复制
            // 先关闭目标文件：关闭时写出的缓冲会改动修改时间，所以时间要在关闭之后设置
            await destStream.DisposeAsync();
            // The rename replaces an existing destination only after the full copy succeeded.
            File.Move(tempPath, dest, true);

            // 设置创建时间（用户要求）
            File.SetCreationTimeUtc(dest, srcInfo.CreationTimeUtc);
            // Matching the source's UTC write time makes ShouldCopyFile skip this file on later
            // runs.
            File.SetLastWriteTimeUtc(dest, srcInfo.LastWriteTimeUtc);

            return srcInfo.Length; // 返回原始文件大小
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "复制失败: {Source} → {Dest}", src, dest);
            // A failed file is still counted as processed in the progress, with 0 bytes.
            return 0;
        }
        finally
        {
            // 未完成的临时文件不留在目标计算机上
            if (tempPath != null && File.Exists(tempPath))
                File.Delete(tempPath);
        }
    }
}
