namespace ixvaZo.LinkSync.Models;

public class SyncConfig
{
    /// <summary>
    /// 是否覆盖已存在文件
    /// </summary>
    public bool OverwriteExisting { get; set; } = true;

    /// <summary>
    /// 是否启用带宽限制
    /// </summary>
    public bool EnableSpeedLimit { get; set; } = false;

    /// <summary>
    /// 最大速度（字节/秒）- 10MB/s
    /// </summary>
    public long MaxSpeedBytes { get; set; } = 10 * 1024 * 1024;
}
