/*
 * Rate-limits failover to at most MaxAttempts attempts within any sliding Window of seconds, with
 * a backoff that grows with consecutive failures. Callers record attempts, failures and successes,
 * and CanAttempt and NextBackoff read that state.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Garsator.Core.Watchdog;

/// <summary>
/// Limits failover attempts within a time window and picks the backoff.
/// </summary>
public sealed class FailoverPolicy
{
    public int MaxAttempts { get; init; } = 3;
    public double Window { get; init; } = 600;
    public IReadOnlyList<double> Backoffs { get; init; } = [0, 20, 60];
    public int ConsecutiveFailures { get; private set; }

    private readonly List<double> attempts = [];

    public bool CanAttempt(double now) => attempts.Count(t => now - t < Window) < MaxAttempts;

    /// <summary>
    /// With the defaults, 0, 1 and 5 failures give backoffs of 0, 20 and 60 seconds.
    /// </summary>
    public double NextBackoff => Backoffs.Count == 0 ? 0 : Backoffs[Math.Min(ConsecutiveFailures, Backoffs.Count - 1)];

    public void RecordAttempt(double now)
    {
        attempts.RemoveAll(t => now - t >= Window);
        attempts.Add(now);
    }

    public void RecordFailure() => ConsecutiveFailures++;
    public void RecordSuccess() => ConsecutiveFailures = 0;
}
