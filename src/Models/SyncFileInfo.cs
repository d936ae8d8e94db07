/*
 * One file queued for sending: local and relative paths, size in bytes, sent flag and retry count.
 */
namespace ixvaZo.LinkSync.Models;

public class SyncFileInfo
{
    public string LocalPath { get; set; } = string.Empty;
    public string RelativePath { get; set; } = string.Empty;
    public long FileSize { get; set; } = 0;
    public bool IsSent { get; set; } = false;
    public int RetryCount { get; set; } = 0;
}
