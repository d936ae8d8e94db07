/*
 * Describes one scanned file: its owning machine, name, '/'-separated path relative to its source
 * folder, a cloud path, size, timestamps and type.
 */
using System;

namespace ixvaZo.LinkSync.Models;

public class FileMetaData
{
    public string MachineCode { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    /// <summary>
    /// 相对于源文件夹的路径，使用 '/' 分隔
    /// </summary>
    public string FilePath { get; set; } = string.Empty;
    public string CloudFilePath { get; set; } = string.Empty;
    public long FileSize { get; set; }
    public DateTime LastModified { get; set; }
    public DateTime CreatedTime { get; set; }
    public string FileType { get; set; } = string.Empty;
}
