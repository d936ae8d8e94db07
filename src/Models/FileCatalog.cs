/*
 * Result of one scan of a machine's source folders: the folders and files found, the machine code
 * and the scan time.
 */
using System;
using System.Collections.Generic;

namespace ixvaZo.LinkSync.Models;

/// <summary>
/// 一次扫描的结果：本机所有源文件夹下的子文件夹和文件
/// </summary>
public class FileCatalog
{
    public string MachineCode { get; set; } = string.Empty;
    public List<FolderInfo> Folders { get; set; } = [];
    public List<FileMetaData> Files { get; set; } = [];
    public DateTime ScanTime { get; set; }
}
