/*
 * Describes one scanned subfolder: its name, '/'-separated path relative to its source folder,
 * counts of folders and files, total size and timestamps.
 */
using System;

namespace ixvaZo.LinkSync.Models;

public class FolderInfo
{
    public string FolderName { get; set; } = string.Empty;
    /// <summary>
    /// 相对于源文件夹的路径，使用 '/' 分隔
    /// </summary>
    public string FolderPath { get; set; } = string.Empty;
    public int FoldersCount { get; set; }
    public int FilesCount { get; set; }
    public long TotalSize { get; set; }
    public DateTime CreatedTime { get; set; }
    public DateTime LastModified { get; set; }
}
