/*
 * Server query result: success flag or error message, home directory and its free space, and
 * per-disk details.
 */
using System.Collections.Generic;

namespace ixvaZo.LinkSync.Models;

public class ServerQueryResponse
{
    public bool IsSuccess { get; set; }
    public string ErrorMessage { get; set; }
    public string HomeDirectoryPath { get; set; }
    public long HomeDeviceDiskFreeSize { get; set; }
    public List<ServerDiskInfo> DiskInfos { get; set; }
}
