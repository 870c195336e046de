namespace Garsator.Core.Watchdog;

/// <summary>
/// Lifetime <c>wg show</c> counters.
/// </summary>
public readonly record struct WireGuardStats(ulong RxBytes, ulong TxBytes, long LastHandshakeSec);
