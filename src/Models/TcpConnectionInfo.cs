/*
 * Connection target address and port (default 8888), with a status and its display text, starting
 * disconnected.
 */
namespace ixvaZo.LinkSync.Models;

public class TcpConnectionInfo
{
    public string TargetIp { get; set; } = string.Empty;
    public int Port { get; set; } = 8888;
    public ConnectionStatus Status { get; set; } = ConnectionStatus.Disconnected;
    public string StatusText { get; set; } = "已断开连接";
}
