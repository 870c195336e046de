using System.Text.Json.Nodes;

namespace Garsator.Core.Watchdog;

/// <summary>
/// The watchdog's probe classification. A move request from the probe is a dead-lease claim.
/// Any other answer is healthy. A transport failure feeds a consecutive-failure streak that is
/// re-probed at a shorter cadence.
///
/// Once the streak reaches the threshold, the verdict depends on the trust gate. If the probe
/// has never succeeded, the verdict is Suspect (the probe is unusable). Otherwise it is Dead.
/// The trust gate is sticky: <see cref="Reset"/> clears only the streak.
/// </summary>
public sealed class ProbeHealth
{
    private readonly int _failureThreshold;

    /// <summary>The `Dead` reason fed to the failover caller.</summary>
    public const string Reason = "probe_failed";

    /// <summary>The `Suspect` reason: repeated failures while the probe is unusable (never proven).</summary>
    public const string UnusableReason = "probe_unusable";

    /// <summary>Steady-state probe interval (seconds).</summary>
    public const double CheckInterval = 15;

    /// <summary>Re-probe cadence (seconds) while on strike.</summary>
    public const double Recheck = 5;

    public ProbeHealth(int failureThreshold = 2) => _failureThreshold = failureThreshold;

    public int ConsecutiveFailures { get; private set; }

    /// <summary>True once the probe has ever reported healthy.</summary>
    public bool Trusted { get; private set; }

    /// <summary>Clear the failure streak.</summary>
    public void Reset()
    {
        ConsecutiveFailures = 0;
        // the trust gate is deliberately NOT reset here
    }

    /// <summary>The probe cadence for the next check: after the first failure, re-check quickly.</summary>
    public double NextProbeIn(double usual) => ConsecutiveFailures == 1 ? Recheck : usual;

    /// <summary>Folds a classified probe result into the streak; a move request is a dead-lease claim.</summary>
    public HealthVerdict Record(ProbeResult result)
    {
        // The streak is always updated first, so a Move counts as a success and sets Trusted. Any
        // result but Failed counts as a success.
        var verdict = Record(result != ProbeResult.Failed);
        // Move overrides the streak verdict with a dead-lease claim even though the streak has
        // just been cleared.
        return result == ProbeResult.Move ? HealthVerdict.Dead(HealthVerdict.LeaseEnd) : verdict;
    }

    /// <summary>The body asks to move (`move:true`); absent/false/unparsable = no move (fail open).</summary>
    public static bool SaysMove(string? body)
    {
        try
        {
            // A null body is parsed as an empty string, which throws and so returns false. A
            // non-object root or a non-bool "move" value also returns false.
            var value = (JsonNode.Parse(body ?? "") as JsonObject)?["move"] as JsonValue;
            return value?.TryGetValue<bool>(out var move) == true && move;
        }
        catch (Exception)
        {
            // Every parse failure means "no move", so a malformed body never triggers a failover.
            return false;
        }
    }

    /// <summary>Folds one probe outcome into the streak. <see cref="HealthKind.Unknown"/> means keep going (below the failure threshold).</summary>
    public HealthVerdict Record(bool success)
    {
        if (success)
        {
            Trusted = true;
            ConsecutiveFailures = 0;
            return HealthVerdict.Healthy;
        }

        // For example, with threshold 2 the first failure returns Unknown and the second returns
        // Dead, or Suspect if the probe has never succeeded. A threshold of 0 or 1 gives a verdict
        // on the first failure.
        ConsecutiveFailures++;
        if (ConsecutiveFailures < _failureThreshold)
            return HealthVerdict.Unknown;
        return Trusted
            ? HealthVerdict.Dead(Reason)
            : HealthVerdict.Suspect(UnusableReason);
    }
}
