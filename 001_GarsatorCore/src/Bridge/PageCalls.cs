using System.Text.Json.Nodes;
using Garsator.Core.Credentials;
using Garsator.Core.Updates;

namespace Garsator.Core.Bridge;

/// <summary>
/// The JavaScript the host evaluates against the page: function name plus one
/// JSON argument. The page's side is <c>window.garsator</c> (Js/native.js); names
/// and payloads must match it.
/// <para>
/// One place for spellings and payload shapes that were otherwise strings
/// inlined at four call sites — and tested, which is the point: each function
/// here is the claim that a host's answer reaches the page as the documented
/// <c>NativePort.request</c> reply.
/// </para>
/// </summary>
public static class PageCalls
{
    // Strings that are values, not sentences (JSON keys I18N cannot see, VPN
    // states the page reacts to) stay OUT of I18N (values.yaml header).
    public static string Call(string function, JsonNode? argument)
        => $"window.garsator?.{function}?.({argument?.ToJsonString()});";

    /// <summary>
    /// With a null argument the call has empty parentheses. The optional chaining makes the call a
    /// no-op when the page lacks window.garsator or the function.
    /// </summary>
    public static string OnForeground() => Call("onForeground", null);

    public static string OnVpnState(string status, string? destinationId = null, string? error = null)
    {
        JsonObject state = new() { ["status"] = status };
        // Optional fields are left out rather than sent as JSON null.
        if (destinationId is not null) state["destinationId"] = destinationId;
        if (error is not null) state["error"] = error;
        return Call("onVpnState", state);
    }

    /// <summary>
    /// This is a fixed reply: the feature is reported unavailable and disabled, whatever the page
    /// asked.
    /// </summary>
    public static string OnLiveActivityUnavailable() => Call("onLiveActivity",
        new JsonObject { ["enabled"] = false, ["available"] = false, ["reason"] = "windows" });

    public static string OnFetch(JsonObject reply) => Call("onFetch", reply);

    public static string OnAuth(JsonObject result) => Call("onAuth", result);

    public static string OnUpdate(UpdateState state) => Call("onUpdate", state.ToPage());

    /// <summary><paramref name="closing"/> distinguishes a Close-button ask
    /// from a minimise ask: only the questioned close itself (choice kept or
    /// made at this very click) is then confirmed in-page and quits.</summary>
    public static string OnBackground(bool quitOnClose, bool closing = false)
    {
        JsonObject payload = new() { ["quitOnClose"] = quitOnClose };
        // The key is present only on a close, so a minimise ask carries quitOnClose alone.
        if (closing) payload["closing"] = true;
        return Call("onBackground", payload);
    }

    /// <summary>Confirms a toggle — only ever sent after the page asked and the
    /// change actually applied, so the page's copy cannot drift from the host.</summary>
    public static string OnLoginItem(bool on)
        => Call("onLoginItem", new JsonObject { ["on"] = on });

    /// <summary><paramref name="allowed"/> is the OS's answer at this moment —
    /// not asked for (<c>canAsk</c> false): Windows rings per destination, and
    /// nobody starts a download to earn a notification permission dialog.</summary>
    public static string OnAlerts(bool on, bool allowed)
        => Call("onAlerts", new JsonObject { ["on"] = on, ["allowed"] = allowed, ["canAsk"] = false });

    /// <summary>A notification's action (all five hosts): the page opens the
    /// destination detail — or the transfer list, for an untargeted one
    /// (<c>Garsator.alertOpen(detail)</c>, app.js).</summary>
    public static string OnAlertOpen() => Call("onAlertOpen", null);

    /// <summary>The page retries the remembered destination over directly
    /// (<c>reconnect(destination, direct)</c>, app.js) — <paramref name="protocol"/>
    /// is what the failed attempt had actually used.</summary>
    public static string OnReconnect(VpnProtocol protocol)
        => Call("onReconnect", new JsonObject { ["protocol"] = VpnProtocols.ToWire(protocol) });
}
