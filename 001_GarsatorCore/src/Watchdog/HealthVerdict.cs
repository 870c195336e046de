namespace Garsator.Core.Watchdog;

/// <summary>
/// Health claim for one VPN path, as derived by the watchdog. <see cref="HealthKind.Dead"/> and
/// <see cref="HealthKind.Suspect"/> carry the reason fed to the failover caller.
/// </summary>
public readonly record struct HealthVerdict(HealthKind Kind, string? Reason = null)
{
    /// <summary>The dead-lease reason fed to the failover caller.</summary>
    public const string LeaseEnd = "lease_end";

    /// <summary>
    /// Unknown means the probe is still below the failure threshold. Callers should keep probing
    /// and take no action.
    /// </summary>
    public static HealthVerdict Unknown => new(HealthKind.Unknown);
    public static HealthVerdict Healthy => new(HealthKind.Healthy);
    /// <summary>
    /// The reason is passed through unchecked, and callers use the shared constants such as
    /// LeaseEnd.
    /// </summary>
    public static HealthVerdict Dead(string reason) => new(HealthKind.Dead, reason);
    public static HealthVerdict Suspect(string reason) => new(HealthKind.Suspect, reason);
}
