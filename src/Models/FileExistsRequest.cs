/*
 * Message asking the target whether a file exists under its user home directory.
 */
namespace ixvaZo.LinkSync.Models;

public class FileExistsRequest
{
    /// <summary>
    /// 相对于用户家目录的路径
    /// </summary>
    public string FilePath { get; set; } = string.Empty;
}
