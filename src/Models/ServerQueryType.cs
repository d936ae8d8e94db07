namespace ixvaZo.LinkSync.Models;

public enum ServerQueryType
{
    /// <summary>
    /// 用户家目录、剩余空间和磁盘信息
    /// </summary>
    HomeDirectory
}
