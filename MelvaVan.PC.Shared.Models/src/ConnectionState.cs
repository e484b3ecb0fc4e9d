namespace MelvaVan.PC.Shared.Models;

/// <summary>
/// VPN connection state.
/// </summary>
public enum ConnectionState
{
    /// <summary>
    /// First member is 0, so default and unset values read Disconnected.
    /// </summary>
    Disconnected,
    Connecting,
    Connected,
    Disconnecting,
    Error
}
