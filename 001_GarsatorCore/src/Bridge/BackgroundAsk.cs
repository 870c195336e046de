using System.Text.Json.Nodes;

namespace Garsator.Core.Bridge;

/// <summary>
/// The background handler's own question surface — the dual of
/// <c>NativeServices.cs</c>'s requestKinds (values.yaml header). Pages reach it as
/// <c>Garsator.background(...)</c> with the host-less spawn attached (bg.js),
/// the host as <c>handler: "native"</c> name <c>garsator.background</c>; Qt's
/// native ports are keyed by name alone (QML <c>onMessage(name,
/// payload)</c>), so no port is registered under it and the page gets a null
/// reply — never a question nobody answers.
///
/// The payload parse lives here, tested: hosts answer the question and never
/// parse payload fields, so host impls are built from a proven vocabulary.
/// </summary>
public static class BackgroundAsk
{
    /// <summary>The ask's <c>action</c>: "query" or "set"; typed client code
    /// always sends one of them. (Needed before <see cref="QuitOnClose"/> for
    /// a read through the widened port, whose reply indexes on the action.)</summary>
    public static string? Action(JsonNode? payload)
        => payload is JsonObject o && o["action"] is JsonValue av && av.TryGetValue(out string? a)
            ? a
            : null;

    /// <summary>The "set" ask's answer — "close the window keeps running"
    /// (on) or quits; absent when the payload is no set ask or any other
    /// shape (the host keeps its current value).</summary>
    public static bool? QuitOnClose(JsonNode? payload)
        => payload is JsonObject o
           && o["action"] is JsonValue ov && ov.TryGetValue(out string? action) && action == "set"
           && o["quitOnClose"] is JsonValue qv && qv.TryGetValue(out bool quit)
            ? quit
            : null;
}

/// <summary>
/// The notification toggle's surface — beside <see cref="BackgroundAsk"/>
/// (the shape it copies) and <c>NativeServices.cs</c> (<c>garsator.alerts</c> in
/// requestKinds): pages reach it as <c>Garsator.alerts()</c>, and it is
/// host-less (<c>alerts.js</c> spawns no pane) — the window owns both
/// the per-device setting and one OS authorization for the whole app (see
/// app/Www/Js/alerts.js's header). A separate name per toggle, not one widened
/// port (background.js's rationale): a third toggle regrowing a widened
/// contract was the exact pressure the notification setting met.
/// </summary>
public static class AlertsAsk
{
    /// <summary>The ask's <c>action</c>: "query" or "set"; typed client code
    /// always sends one of them.</summary>
    public static string? Action(JsonNode? payload)
        => BackgroundAsk.Action(payload);

    /// <summary>The "set" ask's answer — notifications on (true) or muted;
    /// absent when the payload is no set ask or any other shape (the host
    /// keeps its current value).</summary>
    public static bool? On(JsonNode? payload)
        => Action(payload) == "set"
           && payload?["on"] is JsonValue v && v.TryGetValue(out bool on)
            ? on
            : null;
}
