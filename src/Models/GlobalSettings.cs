/*
 * Process-wide settings. MachineCode defaults to the computer name when the object is created, and
 * SourceDirs lists the folders to scan, each by its local path.
 */
using System;
using System.Collections.Generic;

namespace ixvaZo.LinkSync.Models;

public class GlobalSettings
{
    /// <summary>
    /// 本机标识（计算机名）
    /// </summary>
    public string MachineCode { get; set; } = Environment.MachineName;

    /// <summary>
    /// 需要扫描的源文件夹，由调用方填写
    /// </summary>
    public List<SourceDir> SourceDirs { get; set; } = [];
}

public class SourceDir
{
    public string LocalPath { get; set; } = string.Empty;
}
