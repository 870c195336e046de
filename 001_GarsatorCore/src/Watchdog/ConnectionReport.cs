/*
 * Accumulates health statistics for one connection and renders them as a JSON report. Callers
 * report what happens through the public methods, and each one takes the lock and reads the
 * injected clock. Failures open broken, stuck and offline intervals, and a success through Working
 * closes the broken and stuck ones into running totals. ToJson can be called repeatedly: without
 * an end reason it produces a checkpoint, and with one it produces a final report that also
 * carries end battery data. Traffic totals are polled on each Check and each ToJson, and counter
 * resets are folded into an earlier sum.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json.Nodes;

namespace Garsator.Core.Watchdog;

/// <summary>
/// Bookkeeping for one connection. The clock, traffic and battery readers
/// are injected.
/// </summary>
public sealed class ConnectionReport
{
    public const int EventsMax = 30;
    public const int NodesMax = 6;
    /// <summary>
    /// Keeps only the part of the informational version before '+', so build metadata is dropped,
    /// and falls back to 0.0.0 when the attribute is absent.
    /// </summary>
    private static readonly string ShellVersion = typeof(ConnectionReport).Assembly
        .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        .Split('+')[0] ?? "0.0.0";

    /// <summary>
    /// These are the end_reason values passed to ToJson; a null reason is reported as lost.
    /// </summary>
    public static class Ends
    {
        public const string User = "user";
        public const string Replaced = "replaced";
        public const string GaveUp = "gave_up";
        public const string ServiceStop = "system:service_stop";
        public const string EngineFailed = "system:provider_failed";
    }

    public string Id { get; } = Guid.NewGuid().ToString();
    /// <summary>
    /// Every public method holds this lock, and the private helpers assume it is already held.
    /// </summary>
    private readonly object gate = new();
    private readonly Func<double> now;
    private readonly Func<(ulong, ulong)?> traffic;
    private readonly Func<BatteryReading?> battery;
    private readonly BatteryReading? batteryStart;
    private readonly double started;
    private double? firstPass;
    /// <summary>
    /// These are the start times of the currently open broken, stuck and offline intervals, null
    /// when closed; the doubles below hold the closed-interval totals in seconds.
    /// </summary>
    private double? brokenSince, stuckSince, offlineSince;
    private double broken, stuck, recover, offline;
    /// <summary>
    /// maxGap is the longest time between consecutive Check calls, with the first one measured from
    /// construction, and maxGapAt is its offset from the start.
    /// </summary>
    private double maxGap, maxGapAt, lastCheck;
    private int failoversOk, failoversFailed, restartsOk, restartsFailed;
    private int probesOk, probesFailed, probesSkipped, networkChanges, networkBlamed;
    private string? netStart, netEnd;
    /// <summary>
    /// This is the last traffic reading, while earlier carries the totals from before each counter
    /// reset.
    /// </summary>
    private (ulong Rx, ulong Tx)? bytes;
    private (ulong Rx, ulong Tx) earlier;
    private readonly List<(string Address, double At)> nodes;
    private readonly List<(int S, string Word)> events = [];
    private readonly Dictionary<string, int> dead = [];

    /// <summary>
    /// Iso reads the clock's values as Unix seconds. A missing traffic reader leaves rx_mb and
    /// tx_mb null, and a missing battery reader means no battery fields are written. The start
    /// battery is read once here, and a starting node, if one is given, opens the node list at the
    /// start time.
    /// </summary>
    public ConnectionReport(Func<double> now, string? node,
        Func<(ulong, ulong)?>? traffic = null,
        Func<BatteryReading?>? battery = null)
    {
        this.now = now;
        this.traffic = traffic ?? (() => null);
        this.battery = battery ?? (() => null);
        batteryStart = this.battery();
        started = lastCheck = now();
        nodes = node is null ? [] : [(node, started)];
    }

    /// The health probe's answer, so probes_ok is the test count
    /// and a check with nothing to test stops counting as a probe.
    public void Check(bool? ok)
    {
        lock (gate)
        {
            var counted = now();
            // Example: checks at 10, 25 and 31 seconds after the start give maxGap 15 with
            // maxGapAt 25.
            if (counted - lastCheck > maxGap) { maxGap = counted - lastCheck; maxGapAt = counted - started; }
            lastCheck = counted;
            ReadTraffic();
            if (ok is null) { probesSkipped++; return; }
            if (ok == true) { probesOk++; Working(counted); return; }
            probesFailed++;
            // A failed probe opens a broken interval only if none is open, so repeated failures
            // keep the time of the first failure.
            brokenSince ??= counted;
        }
    }

    public void Working()
    {
        lock (gate) { Working(now()); }
    }

    public void Dead(string reason)
    {
        lock (gate)
        {
            var counted = now();
            // A reason not seen before yields 0, so its first report stores 1.
            dead.TryGetValue(reason, out var seen);
            dead[reason] = seen + 1;
            brokenSince ??= counted;
            Event(counted, "dead:" + reason);
        }
    }

    public void Switched(bool ok, double deadAt)
    {
        lock (gate)
        {
            var counted = now();
            if (!ok)
            {
                failoversFailed++;
                Event(counted, "switch_failed");
                return;
            }
            failoversOk++;
            // deadAt must come from the same clock as now, because the time from it to the
            // successful switch is added to recover_s.
            recover += counted - deadAt;
            Working(counted);
            Event(counted, "switch");
        }
    }

    public void Moved(string node)
    {
        lock (gate)
        {
            if (nodes.Count == NodesMax) nodes.RemoveAt(nodes.Count - 1);
            nodes.Add((node, now()));
        }
    }

    public void Restarted(bool ok)
    {
        lock (gate)
        {
            var counted = now();
            if (ok) { restartsOk++; Working(counted); } else restartsFailed++;
            Event(counted, ok ? "restart" : "restart_failed");
        }
    }

    public void Stuck()
    {
        lock (gate)
        {
            // Repeated calls while stuck keep the first start time; only a success that goes
            // through Working closes the interval.
            if (stuckSince is not null) return;
            stuckSince = now();
            Event(stuckSince.Value, "stuck");
        }
    }

    public void GaveUp()
    {
        lock (gate)
        {
            Event(now(), "gave_up");
        }
    }

    public void NetworkBlamed()
    {
        lock (gate)
        {
            networkBlamed++;
        }
    }

    public void NetworkChanged()
    {
        lock (gate)
        {
            networkChanges++;
            Event(now(), "network");
        }
    }

    public void Net(string? kind)
    {
        lock (gate)
        {
            var counted = now();
            // A null kind means offline. net_start keeps the first non-null kind and net_end keeps
            // the latest one.
            if (kind is not null) { netStart ??= kind; netEnd = kind; }
            if (kind is null && offlineSince is null)
            {
                offlineSince = counted;
                Event(counted, "offline");
            }
            else if (kind is not null && offlineSince is { } since)
            {
                offline += counted - since;
                offlineSince = null;
                Event(counted, "online");
            }
        }
    }

    public JsonObject ToJson(FailoverConfig who, string? endReason)
    {
        lock (gate)
        {
            var t = now();
            ReadTraffic();
            var body = new JsonObject
            {
                ["id"] = Id,
                ["connect_id"] = who.ConnectId,
                ["install_id"] = who.InstallId,
                ["platform"] = "windows",
                ["web_version"] = who.AppVersion,
                ["shell_version"] = ShellVersion,
                ["os_version"] = Environment.OSVersion.Version.ToString(3),
                ["engine"] = who.Protocol switch
                {
                    "WIREGUARD" => "wireguard-nt",
                    "AMNEZIAWG" => "amneziawg",
                    "HYSTERIA2" => "hysteria",
                    _ => "xray",
                },
                ["protocol"] = who.Protocol,
                ["started_at"] = Iso(started),
                ["ended_at"] = Iso(t),
                ["duration_s"] = S(t - started),
                ["first_pass_s"] = firstPass is { } first ? S(first - started) : null,
                ["end_reason"] = endReason ?? "lost",
                ["complete"] = endReason is null ? "checkpoint" : "final",
                ["nodes"] = new JsonArray([.. nodes.Select((n, i) => (JsonNode)new JsonObject
                {
                    // Each node's seconds run until the next node's time, and the last node's run
                    // until now; nodes at 0 and 40 with now at 100 give 40 and 60.
                    ["address"] = n.Address,
                    ["s"] = S((i + 1 < nodes.Count ? nodes[i + 1].At : t) - n.At),
                })]),
                ["failovers_ok"] = failoversOk,
                ["failovers_failed"] = failoversFailed,
                ["recover_s"] = S(recover),
                ["restarts_ok"] = restartsOk,
                ["restarts_failed"] = restartsFailed,
                ["dead_reasons"] = new JsonObject([.. dead.Select(d => KeyValuePair.Create(d.Key, (JsonNode?)d.Value))]),
                ["stuck_s"] = S(stuck + Open(stuckSince, t)),
                ["probes_ok"] = probesOk,
                ["probes_failed"] = probesFailed,
                ["probes_skipped"] = probesSkipped,
                ["broken_s"] = S(broken + Open(brokenSince, t)),
                ["max_gap_s"] = S(maxGap),
                ["max_gap_at_s"] = S(maxGapAt),
                ["offline_s"] = S(offline + Open(offlineSince, t)),
                ["network_changes"] = networkChanges,
                ["network_blamed"] = networkBlamed,
                ["net_start"] = netStart,
                ["net_end"] = netEnd,
                ["rx_mb"] = bytes is { } b ? Mb(earlier.Rx + b.Rx) : null,
                ["tx_mb"] = bytes is { } b2 ? Mb(earlier.Tx + b2.Tx) : null,
                ["tries"] = 0,
                ["events"] = new JsonArray([.. events.Select(e => (JsonNode)new JsonObject { ["t"] = e.S, ["e"] = e.Word })]),
            };
            // battery_start is included whenever a start reading exists, even on checkpoints.
            if (batteryStart is { } start)
                body["battery_start"] = start.Level;
            if (endReason is not null)
            {
                var end = battery();
                if (end is not null)
                    body["battery_end"] = end.Value.Level;
                // on_battery is false if either reading was plugged in, true only when both
                // readings exist and neither was plugged, and absent otherwise.
                if (batteryStart?.Plugged == true || end?.Plugged == true)
                    body["on_battery"] = false;
                else if (batteryStart is not null && end is not null)
                    body["on_battery"] = true;
            }
            return body;
        }
    }

    private void ReadTraffic()
    {
        var total = traffic();
        if (total is null) return;
        // A drop in either counter is taken as a reset, so the previous reading is banked.
        // Example: a reading of (100, 50) followed by (10, 60) adds (100, 50) to earlier, and
        // rx_mb is then computed from 110 bytes.
        if (bytes is { } b && (total.Value.Item1 < b.Rx || total.Value.Item2 < b.Tx))
            earlier = (earlier.Rx + b.Rx, earlier.Tx + b.Tx);
        bytes = total;
    }

    private void Working(double t)
    {
        firstPass ??= t;
        Close(ref brokenSince, ref broken, t);
        Close(ref stuckSince, ref stuck, t);
    }

    private void Event(double t, string word)
    {
        // Event times are whole seconds since the start; once EventsMax is passed, the oldest
        // event is dropped so only the latest 30 remain.
        events.Add((S(t - started), word));
        if (events.Count > EventsMax) events.RemoveAt(0);
    }

    private static void Close(ref double? since, ref double total, double t)
    {
        // Adds the open span to the total and marks the interval closed; an interval that is
        // already closed adds nothing.
        if (since is { } at) total += t - at;
        since = null;
    }

    private static double Open(double? since, double t) => since is { } at ? t - at : 0;
    /// <summary>
    /// Rounds to whole seconds and clamps negative values to zero.
    /// </summary>
    private static int S(double seconds) => (int)Math.Round(Math.Max(0, seconds));
    /// <summary>
    /// Converts bytes to mebibytes, rounded to two decimals.
    /// </summary>
    private static double Mb(ulong b) => Math.Round(b / 1048576.0, 2);

    /// <summary>
    /// Truncates to milliseconds and formats as UTC ISO 8601 with a Z suffix, independent of the
    /// current culture.
    /// </summary>
    public static string Iso(double unixSeconds) =>
        DateTimeOffset.FromUnixTimeMilliseconds((long)(unixSeconds * 1000)).UtcDateTime
            .ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture);
}
