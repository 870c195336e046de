using Garsator.Core.Watchdog;

namespace TelbeLix.Watchdog;

/// <summary>
/// A WireGuard-family tunnel's health, from its own counters beside the probes. Bytes received
/// prove the tunnel; bytes sent with nothing coming back while the last handshake has gone
/// stale (past WireGuard's own rekey deadline) prove it dead. The probes are judged by
/// <see cref="ProbeHealth"/>.
/// </summary>
internal sealed class WireGuardHealth(WireGuardHealth.Config? config)
{
    /// <param name="HandshakeStale">Seconds after which a handshake that was not renewed means the peer is gone.</param>
    /// <param name="SilentFor">Seconds of sending with nothing received before the counters speak.</param>
    public sealed record Config(double HandshakeStale = 180, double SilentFor = 40);

    /// <summary>One reading of the counters, at a time in Unix seconds.</summary>
    public readonly record struct Sample(double At, WireGuardStats Stats);

    /// <summary>The counters' dead reason.</summary>
    public const string StaleReason = "handshake_stale";

    private readonly Config settings = config ?? new Config();
    private readonly ProbeHealth probes = new();
    private Sample? last;
    /// <summary>When bytes last came in, or when the counters were first read.</summary>
    private double receivedAt;

    public bool ProbeTrusted => probes.Trusted;

    /// <summary>Forgets the counters and the probe streak; the probe's trust stays.</summary>
    public void Reset()
    {
        last = null;
        probes.Reset();
    }

    /// <summary>The counters' verdict for a new reading.</summary>
    public HealthVerdict Add(Sample sample)
    {
        var before = last;
        last = sample;
        // A first reading, or counters that went back (the tunnel restarted), only set the baseline.
        if (before is not { } previous || sample.Stats.RxBytes < previous.Stats.RxBytes || sample.Stats.TxBytes < previous.Stats.TxBytes)
        {
            receivedAt = sample.At;
            return HealthVerdict.Unknown;
        }
        if (sample.Stats.RxBytes > previous.Stats.RxBytes)
        {
            receivedAt = sample.At;
            return HealthVerdict.Healthy;
        }
        var sending = sample.Stats.TxBytes > previous.Stats.TxBytes;
        var stale = sample.At - sample.Stats.LastHandshakeSec >= settings.HandshakeStale;
        return sending && stale && sample.At - receivedAt >= settings.SilentFor
            ? HealthVerdict.Dead(StaleReason)
            : HealthVerdict.Unknown;
    }

    /// <summary>The probes' verdict with one more result; an answer counts as bytes received.</summary>
    public HealthVerdict AddProbe(ProbeResult result, double now)
    {
        if (result != ProbeResult.Failed) receivedAt = now;
        return probes.Record(result);
    }

    /// <summary>Seconds to the next probe: sooner while a failure is being rechecked.</summary>
    public double NextProbeIn(double usual) => probes.NextProbeIn(usual);
}
