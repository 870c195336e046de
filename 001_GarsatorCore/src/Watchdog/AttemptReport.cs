namespace Garsator.Core.Watchdog;

/// <summary>
/// One node tried during a failover sweep, reported upstream with the sweep's outcome.
/// </summary>
public sealed record AttemptReport(
    string Address,
    string Stage,
    bool Ok,
    string? Error = null,
    int? Ms = null);
