/*
 * States a connection can be in, from Disconnected through Syncing, Paused or Error.
 */
namespace ixvaZo.LinkSync.Models;

public enum ConnectionStatus
{
    Disconnected,
    Connecting,
    Connected,
    Authenticated,
    Syncing,
    Paused,
    Error
}
