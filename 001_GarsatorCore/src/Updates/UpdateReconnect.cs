using Garsator.Core.Credentials;
using Garsator.Core.Tunnel;

namespace Garsator.Core.Updates;

/// <summary>
/// One reconnect after an update, and nothing more. The shell hands it the protocol the
/// user had on before the update took over, and this acts on the first status the
/// engine reports, reconnecting only when that status is disconnected.
/// </summary>
public sealed class UpdateReconnect
{
    /// <summary>
    /// Set once from the relaunch argument and cleared by the first Take, so at most one protocol
    /// is ever handed back.
    /// </summary>
    private VpnProtocol? pending;

    /// <param name="arg">
    /// The <c>--reconnect</c> hand-off GARSATOR relaunched the shell with - the active
    /// protocol. Missing or unknown means there is nothing to restore.
    /// </param>
    public UpdateReconnect(string? arg)
    {
        pending = VpnProtocols.Parse(arg);
    }

    /// <summary>
    /// The protocol to connect once for the given status, or null to hand back no
    /// instruction. The first status closes the watch either way, and only a disconnected
    /// one gets the protocol back; a drop after that point is DropWatcher's, never a
    /// second connect from here.
    /// </summary>
    public VpnProtocol? Take(TunnelStatus first)
    {
        // Clearing before the status check means a first status of connected or connecting still
        // ends the watch; a later disconnected status returns null.
        var protocol = pending;
        pending = null;
        return first == TunnelStatus.Disconnected ? protocol : null;
    }
}
