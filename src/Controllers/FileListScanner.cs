/*
 * Builds a catalog of the files and subfolders under each configured source folder on this
 * machine. ScanAsync scans the source folders one at a time through ScanLocalFolderAsync, stamps
 * the machine code on the returned files and merges all folders and files into one FileCatalog.
 * ScanLocalFolderAsync first lists file paths with their sizes and write times, then rereads each
 * file's details concurrently, falling back to the listed values. It then lists subfolders with
 * counts of their direct contents. Paths in the result are relative to their source folder and use
 * forward slashes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Serilog;
using ixvaZo.LinkSync.Models;

namespace ixvaZo.LinkSync.Controllers;

public class FileListScanner
{
    public async Task<FileCatalog> ScanAsync()
    {
        var settings = GlobalSettingsController.GetSettings();
        var folderCatalogs = new List<FolderCatalog>();
        var allFolders = new List<FolderInfo>();
        var allFiles = new List<FileMetaData>();

        // A failure in one source folder is logged and that folder adds nothing, while the
        // remaining folders are still scanned.
        foreach (var folder in settings.SourceDirs)
        {
            try
            {
                Log.Information("[FLS] 正在扫描文件夹: {Folder}", folder.LocalPath);
                var scanResult = await ScanLocalFolderAsync(folder.LocalPath);
                var fileCount = scanResult.Files.Count;
                var totalSize = scanResult.Files.Sum(f => f.FileSize);
                Log.Information("[FLS] {Folder} 发现 {Count} 文件, {Size} 字节", folder.LocalPath, fileCount, totalSize);

                if (fileCount == 0)
                    Log.Warning("[FLS] {Folder} 扫描结果为空目录", folder.LocalPath);

                var folderCatalog = new FolderCatalog
                {
                    MachineCode = settings.MachineCode,
                    FolderPath = folder.LocalPath,
                    TotalFiles = scanResult.Files.Count,
                    TotalSize = scanResult.Files.Sum(f => f.FileSize),
                };

                // The local scan returns files without a machine code, so it is set here from the
                // settings read once at the start.
                foreach (var file in scanResult.Files)
                    file.MachineCode = settings.MachineCode;

                folderCatalogs.Add(folderCatalog);
                allFolders.AddRange(scanResult.Folders);
                allFiles.AddRange(scanResult.Files);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[FLS] 文件夹扫描失败: {Folder}", folder.LocalPath ?? "");
            }
        }

        return new FileCatalog
        {
            MachineCode = settings.MachineCode,
            Folders = allFolders,
            Files = allFiles,
            ScanTime = DateTime.Now
        };
    }

    private async Task<(List<FileMetaData> Files, List<FolderInfo> Folders)> ScanLocalFolderAsync(string localPath)
    {
        var files = new List<FileMetaData>(capacity: 5000);
        var folders = new List<FolderInfo>();
        var rel = new List<(string Rel, string Full, long Size, DateTime Mtime)>(capacity:10000);

        // 仅枚举本地文件（快）
        var localRoot = localPath;
        // Subfolders this process cannot read are skipped, so the rest of the source folder is
        // still scanned. Hidden and system files are listed as before.
        foreach (var full in Directory.EnumerateFiles(localRoot, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 }))
        {
            FileInfo fi;
            // A path that the FileInfo constructor rejects is left out rather than stopping the
            // enumeration.
            try { fi = new FileInfo(full); } catch { continue; }
            
            // Example: root C:\data and file C:\data\a\b.txt give the key "a/b.txt".
            var r = Path.GetRelativePath(localRoot, full).Replace('\\', '/');
            // A file deleted after being listed gets size 0 here, and these values become the
            // fallback for the second pass.
            rel.Add((r, full, fi.Exists ? fi.Length : 0, fi.LastWriteTime)); // 保存本地大小和时间
        }

        // 尝试并发补齐（对远程/慢盘提速；本地盘基本直通）
        var sem = new SemaphoreSlim(8); // 本地盘8就够，必要时可调到12
        // Select is lazy, so these tasks start only when Task.WhenAll enumerates them below.
        var tasks = rel.Select(async t =>
        {
            await sem.WaitAsync();
            try
            {
                // 轻量重试（只在 IOException 时重试）
                for (int i = 0; i < 3; i++)
                {
                    // Trace: an IOException on attempts 0 and 1 waits 20 ms, then 40 ms. On
                    // attempt 2 the when filter fails, so the general catch breaks out, as it does
                    // at once for any other exception, and the fallback below is returned.
                    try
                    {
                        // The file is read again so that size and times reflect its current state;
                        // a file gone since listing gets size 0 and keeps the listed write time.
                        var fi = new FileInfo(t.Full);
                        return new FileMetaData
                        {
                            FileName = Path.GetFileName(t.Full),
                            FilePath = t.Rel,                        // 本端相对键
                            CloudFilePath = t.Rel,                   // 先置空/默认=Rel，后续映射再填
                            FileSize = fi.Exists ? fi.Length : 0,
                            LastModified = fi.Exists ? fi.LastWriteTime : t.Mtime,
                            CreatedTime = fi.Exists ? fi.CreationTime : DateTime.MinValue,
                            FileType = Path.GetExtension(t.Full)
                        };
                    }
                    catch (IOException) when (i < 2) { await Task.Delay(20 * (i + 1)); }
                    catch { break; } // 任何异常直接退出，后面兜底
                }

                // 兜底：取不到/异常时，用枚举到的两个值，避免 0
                return new FileMetaData
                {
                    FileName     = Path.GetFileName(t.Full),
                    FilePath     = t.Rel,
                    CloudFilePath= t.Rel,
                    FileSize     = t.Size,         // ← 用枚举时的值兜底
                    LastModified = t.Mtime,
                    CreatedTime  = DateTime.MinValue,
                    FileType     = Path.GetExtension(t.Full)
                };
            }
            finally { sem.Release(); }
        });

        // WhenAll returns results in the order of rel, so files keep the enumeration order.
        var filled = await Task.WhenAll(tasks);
        files.AddRange(filled); // 这里是补齐后的版本

        // 文件夹结构（不递归）
        try
        {
            // Each entry counts only the files and subfolders directly inside it. Any exception
            // ends this listing, keeping the folders already added, while the file list stays as
            // it is.
            foreach (var sub in Directory.EnumerateDirectories(localPath, "*", SearchOption.AllDirectories))
            {
                var relDir = Path.GetRelativePath(localPath, sub).Replace('\\','/');
                var subFiles= Directory.GetFiles(sub);
                folders.Add(new FolderInfo
                {
                    FolderName = Path.GetFileName(sub),
                    FolderPath = relDir,
                    FoldersCount = Directory.GetDirectories(sub).Length,
                    FilesCount   = subFiles.Length,
                    TotalSize    = subFiles.Sum(f => new FileInfo(f).Length),
                    CreatedTime  = Directory.GetCreationTime(sub),
                    LastModified = Directory.GetLastWriteTime(sub)
                });
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[FLS] 扫描目录失败: {dir}", localPath);
        }

        return (files, folders);
    }

}
