namespace Garsator.Core.Tunnel;

/// <summary>
/// The control surface shared by the UI and the watchdog. Raises <see cref="Changed"/>
/// when the tunnel state changes.
/// </summary>
public interface ITunnelControl
{
    /// <summary>
    /// Read by both the UI and the watchdog; the interface itself states no rule on which thread
    /// reads it or raises Changed.
    /// </summary>
    TunnelState State { get; }

    event Action<TunnelState> Changed;

    /// <summary>Connect to the request's tunnel.</summary>
    Task<string> ConnectAsync(ConnectRequest request, CancellationToken cancel);

    /// <summary>Tear the tunnel down.</summary>
    Task DisconnectAsync(CancellationToken cancel);

    /// <summary>Update the connected tunnel to the given version.</summary>
    Task<string> UpdateAsync(Version version, CancellationToken cancel);
}

/// <summary>
/// Connecting and Disconnecting are transitional values between the two settled states.
/// </summary>
public enum TunnelStatus { Disconnected, Connecting, Connected, Disconnecting }
