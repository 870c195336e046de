namespace Garsator.Core.Tunnel;

/// <summary>
/// Decides whether a drop was asked for: remembering when a person asked to go
/// offline, so a disconnect that lands inside the window is recognised as ours.
/// Seconds throughout.
/// </summary>
public sealed class DropWatcher
{
    /// <summary>The span in which a disconnect is taken to be our own.</summary>
    public const double AskedWindowSeconds = 15;

    /// <summary>
    /// Negative infinity keeps the window closed until someone asks, so the first drop always
    /// counts as unexpected.
    /// </summary>
    private double askedAt = double.NegativeInfinity;
    private TunnelStatus? lastStatus;
    private bool shown;

    /// <summary>Stamps now as the moment a person asked to disconnect; the OFF controls call it.</summary>
    public void PersonAskedToDisconnect(double now) => askedAt = now;

    /// <summary>The notice for the status just reported, given the one before it.</summary>
    public DropNotice Next(TunnelState s, double now)
    {
        TunnelStatus? previous = lastStatus;
        lastStatus = s.Status;
        if (s.Status == TunnelStatus.Connected)
        {
            // Clear is sent only after a Dropped notice, and only once, so a steady connection
            // sends None.
            if (!shown) return DropNotice.None;
            shown = false;
            return DropNotice.Clear;
        }
        // Only a connected-to-disconnected step counts; a disconnect more than 15 seconds after
        // the ask is unexpected. Asking at 100 and dropping at 110 is ours; dropping at 116 shows
        // the notice.
        if (s.Status == TunnelStatus.Disconnected && previous == TunnelStatus.Connected && now - askedAt > AskedWindowSeconds)
        {
            shown = true;
            return DropNotice.Dropped;
        }
        return DropNotice.None;
    }
}
