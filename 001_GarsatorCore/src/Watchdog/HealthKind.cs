namespace Garsator.Core.Watchdog;

/// <summary>
/// The watchdog's per-check verdict on whether the tunnel is serving traffic.
/// </summary>
public enum HealthKind
{
    /// <summary>Not yet evaluated.</summary>
    Unknown,
    /// <summary>The tunnel is serving traffic.</summary>
    Healthy,
    /// <summary>Possibly unhealthy, not yet confirmed.</summary>
    Suspect,
    /// <summary>Confirmed not serving traffic.</summary>
    Dead,
}
