/*
 * Lifecycle stages of a connection, from Disconnected through Connected, plus Error.
 */
namespace ObviRo.Models;

public enum ConnectionStatus
{
    Disconnected,
    Registering,
    Connecting,
    WaitingForViewer,
    Connected,
    Error
}
