using System.Diagnostics;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;
using Garsator.Core;
using Garsator.Core.Bridge;
using Garsator.Core.Tunnel;
using Garsator.Core.Updates;

namespace Garsator.App;

/// <summary>Translates page messages to native calls and evaluates results back into the page.</summary>
sealed class WebBridge
{
    /// <summary>
    /// Read on every call rather than stored once, so a web view created or replaced after this
    /// bridge still receives evaluations.
    /// </summary>
    readonly Func<CoreWebView2?> core;
    readonly Func<string, bool> trustedHost;
    readonly Func<string, bool> maySignIn;
    TunnelLink tunnel;
    readonly List<string> pending = new();
    readonly FetchRelay fetch = new(devBuild: Shell.Dev);
    bool pageReady;
    readonly AuthReplyGate authGate = new();
    readonly CloseNoticeGate closeNotice = new();

    public WebBridge(Func<CoreWebView2?> core, Func<string, bool> trustedHost, Func<string, bool> maySignIn, TunnelLink tunnel)
    {
        this.core = core;
        this.trustedHost = trustedHost;
        this.maySignIn = maySignIn;
        this.tunnel = tunnel;
    }

    public Action<Uri>? OpenExternal { get; set; }
    public Action<BridgeMessage.Theme>? ThemeChanged { get; set; }
    public NativeAuth? Auth { get; set; }
    /// <summary>The page asked for a new command. The string is the page's action; the page reports back through OnUpdateState.</summary>
    public Action<string>? UpdateAsked { get; set; }
    /// <summary>Whether the page draws the update UI: set once it has asked for the update status.</summary>
    public bool PageDrawsUpdates { get; private set; }
    /// <summary>Closes this window, for a page's notice and for the window's X button.</summary>
    public Action? CloseWindow { get; set; }
    /// <summary>Connection alerts were asked for again, from the page: repaint the tray surface, which reads the same setting.</summary>
    public Action? AlertsChanged { get; set; }
    public bool PageReady => pageReady;

    /// <summary>
    /// Every new document starts unready and unclaimed: queued scripts wait for its own "ready",
    /// and auth replies or notices meant for the old document are dropped.
    /// </summary>
    public void PageDidStartLoading()
    {
        pageReady = false;
        PageDrawsUpdates = false;
        authGate.NewDocument();
        closeNotice.NewDocument();
    }

    /// <summary>Runs a call on the page; queued until `ready` if the page isn't listening yet.</summary>
    public void Evaluate(string js)
    {
        // Scripts evaluated before "ready", or while no web view exists, are kept in call order
        // and replayed once when the page signals ready.
        var web = core();
        if (!pageReady || web is null)
        {
            pending.Add(js);
            return;
        }

        // Not awaited: a failing script is only logged, so one page error never stops the caller.
        _ = Run(web, js);
    }

    static async Task Run(CoreWebView2 web, string js)
    {
        try
        {
            await web.ExecuteScriptAsync(js);
        }
        catch (Exception e)
        {
            Shell.Log($"[bridge] ExecuteScriptAsync failed: {e.Message}");
        }
    }

    public void OnForeground()
    {
        // Before "ready" nothing is sent; the "ready" handler pushes the same state itself.
        if (!pageReady) return;
        Evaluate(PageCalls.OnForeground());
        PushAlerts();
    }

    // --- Receiving a page's message. ---

    public void Receive(string source, string json)
    {
        // Trust is decided from where the page really came from, never from the form.
        if (!Uri.TryCreate(source, UriKind.Absolute, out var from) || !trustedHost(from.Host))
        {
            Shell.Log("[bridge] message from an untrusted page ignored");
            return;
        }

        // Only messages from a trusted host reach here; each parsed kind is handled and anything
        // unrecognised is logged as malformed.
        switch (BridgeMessage.Parse(json))
        {
            case BridgeMessage.Log log: Shell.Log($"[web] {log.Text}"); break;
            case BridgeMessage.Native native: Handle(native.Name, native.Payload, from); break;
            case BridgeMessage.Theme theme: ThemeChanged?.Invoke(theme); break;
            case BridgeMessage.Malformed bad: Shell.Log($"[bridge] malformed message: {bad.Reason}"); break;
        }
    }

    void Handle(string name, JsonNode? payload, Uri from)
    {
        switch (name)
        {
            case "ready":
                Shell.Log("[bridge] page ready");
                // Set before replaying, so the replayed scripts run at once instead of landing
                // back in the queue.
                pageReady = true;
                // Push whatever is already due once; later changes reach the page through their own handlers.
                var queued = pending.ToArray();
                pending.Clear();
                foreach (var js in queued) Evaluate(js);
                PushVpnState();
                PushBackground();
                PushLoginItem();
                PushAlerts();
                break;
            case "vpn": HandleVpn(payload as JsonObject); break;
            case "activity": Evaluate(PageCalls.OnLiveActivityUnavailable()); break;
            case "openURL":
                // Accepts either an object with a "url" string or a bare string payload; any other
                // shape gives null and is refused below.
                var urlText = (payload as JsonObject)?["url"] is JsonValue urlValue && urlValue.TryGetValue<string>(out var url) ? url
                    : payload is JsonValue textValue && textValue.TryGetValue<string>(out var text) ? text : null;
                // Only http and https leave the app, so the page cannot launch a file, custom
                // protocol or other local handler.
                if (Uri.TryCreate(urlText, UriKind.Absolute, out var target) &&
                    (target.Scheme == Uri.UriSchemeHttps || target.Scheme == Uri.UriSchemeHttp))
                    OpenExternal?.Invoke(target);
                else
                    Shell.Log("[bridge] openURL: ignoring a non-http(s) URL");
                break;
            // Fire and forget: the result reaches the page later through OnFetch, and a malformed
            // request gets no reply at all.
            case "fetch": _ = RelayFetch(payload); break;
            case "auth": HandleAuth(payload, from); break;
            case "update": HandleUpdate(payload, from); break;
            case "background": HandleBackground(payload, from); break;
            case "loginItem": HandleLoginItem(payload, from); break;
            case "alerts": HandleAlerts(payload, from); break;
            // Accepted and ignored so it is not logged as unknown.
            case "haptic": break;
            default: Shell.Log($"[bridge] native message '{name}' ignored"); break;
        }
    }

    void HandleVpn(JsonObject? payload)
    {
        var action = payload?["action"] is JsonValue v && v.TryGetValue<string>(out var a) ? a : "";
        switch (action)
        {
            // A connect without a credentials object is answered with a disconnected state, so the
            // page never waits on a connect that was not tried.
            case "connect" when (payload?["credentials"] is JsonObject):
                _ = Connect(payload!);
                break;
            case "connect":
                Shell.Log("[bridge] vpn connect without credentials");
                Evaluate(PageCalls.OnVpnState("disconnected", null, "connect: credentials missing"));
                break;
            case "disconnect": _ = tunnel.DisconnectAsync(); break;
            case "status": PushVpnState(); break;
            default: Shell.Log($"[bridge] vpn: unknown action '{action}'"); break;
        }
    }

    async Task Connect(JsonObject payload)
    {
        if (!tunnel.Available)
        {
            Evaluate(PageCalls.OnVpnState("disconnected", null, "vpn: tunnel service unavailable"));
            return;
        }

        // Success is not reported here; the state change reaches the page through OnTunnelState.
        var failure = await tunnel.ConnectAsync(payload);
        if (failure is not null) Shell.Log($"[vpn] connect: {failure}");
    }

    public void OnTunnelState(TunnelState state)
    {
        Shell.Log($"[vpn] {TunnelState.Wire(state.Status)}" + (state.Error is null ? "" : $": {state.Error}"));
        if (pageReady) Evaluate(PageCalls.Call("onVpnState", state.ToPage()));
    }

    void PushVpnState()
    {
        if (!pageReady) return;
        // Before the tunnel has reported any state, the page is told it is disconnected.
        Evaluate(PageCalls.Call("onVpnState", (tunnel.State ?? TunnelState.Disconnected).ToPage()));
    }

    void HandleUpdate(JsonNode? payload, Uri from)
    {
        // Update, background, login item and alert requests all need a host allowed to sign in,
        // not just a trusted one.
        if (!maySignIn(from.Host))
        {
            Shell.Log($"[bridge] update: refused for host {from.Host}");
            return;
        }

        var action = UpdateState.Action(payload);
        if (action is null)
        {
            Shell.Log("[bridge] update: unknown action");
            return;
        }
        // The page drives from its state alone. Asking for the status means it drew its update link, so later pushes are for it.
        if (!PageDrawsUpdates && action == "status") PageDrawsUpdates = true;
        UpdateAsked?.Invoke(action);
    }

    /// <summary>A new state from the check: the page's link row, if the page is listening at all.</summary>
    public void OnUpdateState(UpdateState state)
    {
        if (PageDrawsUpdates) Evaluate(PageCalls.OnUpdate(state));
    }

    void HandleBackground(JsonNode? payload, Uri from)
    {
        if (!maySignIn(from.Host))
        {
            Shell.Log($"[bridge] background: refused for host {from.Host}");
            return;
        }

        switch (BackgroundAsk.Action(payload))
        {
            case "notice": closeNotice.Ask(); break;
            // Returns without pushing state, because the window is going away.
            case "close": CloseWindow?.Invoke(); return;
        }
        // A choice may come alongside a "notice" action; a payload without one leaves the setting
        // and only repushes the current value.
        var choice = BackgroundAsk.QuitOnClose(payload);
        if (choice is not null)
        {
            Settings.Current.QuitOnClose = choice.Value;
            Settings.Current.Save();
        }
        PushBackground();
    }

    void PushBackground()
    {
        if (pageReady) Evaluate(PageCalls.OnBackground(Settings.Current.QuitOnClose, closing: false));
    }

    /// <summary>The window's X button: in background mode, the first time only, keep the window open and show the notice.</summary>
    public bool HoldCloseForNotice()
    {
        // The gate decides whether this close is the one to hold, from page readiness and the
        // quit-on-close setting.
        if (!closeNotice.Hold(pageReady, Settings.Current.QuitOnClose))
            return false;
        Shell.Log("[bridge] background: first close held for the notice");
        Evaluate(PageCalls.OnBackground(false, closing: true));
        return true;
    }

    void HandleLoginItem(JsonNode? payload, Uri from)
    {
        if (!maySignIn(from.Host))
        {
            Shell.Log($"[bridge] loginItem: refused for host {from.Host}");
            return;
        }

        if (LoginItem.Open(payload))
        {
            try
            {
                // The page may only open the system Startup apps list, not change anything there;
                // a failure to launch it is only logged.
                Process.Start(new ProcessStartInfo(LoginItem.StartupApps) { UseShellExecute = true });
            }
            catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
            {
                Shell.Log($"[bridge] loginItem: Startup apps not opened: {e.Message}");
            }
        }
        else
        {
            // Only the toggle. The registry decides what a row reads, so the page can never show a setting the tray does not read.
            var wanted = LoginItem.Set(payload);
            if (wanted is not null)
            {
                try
                {
                    // Writes go to the current user only, so no elevation is needed.
                    using (var run = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(LoginItem.RunKey))
                    {
                        using (var approved = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(LoginItem.ApprovedKey, writable: true))
                            approved?.DeleteValue(LoginItem.Name, false); // a disabled mark must not hide our own entry
                        if (wanted.Value) run?.SetValue(LoginItem.Name, LoginItem.Command(Environment.ProcessPath));
                        else run?.DeleteValue(LoginItem.Name, false);
                    }
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException)
                {
                    Shell.Log($"[bridge] loginItem: {(wanted.Value ? "register" : "unregister")} failed: {e.Message}");
                }
            }
        }

        // Pushed after every request, even a failed or refused write, so the page shows what the
        // registry actually holds.
        PushLoginItem();
    }

    void PushLoginItem()
    {
        if (!pageReady) return;
        bool on;
        try
        {
            on = LoginItem.IsOn(
                Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\" + LoginItem.RunKey, LoginItem.Name, null),
                Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\" + LoginItem.ApprovedKey, LoginItem.Name, null),
                Environment.ProcessPath);
        }
        catch (Exception e) when (e is IOException or System.Security.SecurityException)
        {
            Shell.Log($"[bridge] loginItem: not read: {e.Message}");
            // An unreadable registry shows as off rather than leaving the page without an answer.
            on = false;
        }
        Shell.Log($"[bridge] loginItem: {(on ? "on" : "off")}");
        Evaluate(PageCalls.OnLoginItem(on));
    }

    /// <summary>Opens the notification settings, or stores whether connection alerts are wanted.</summary>
    void HandleAlerts(JsonNode? payload, Uri from)
    {
        if (!maySignIn(from.Host))
        {
            Shell.Log($"[bridge] alerts: refused for host {from.Host}");
            return;
        }

        if (AlertsAsk.Action(payload) == "open")
        {
            try
            {
                Process.Start(new ProcessStartInfo("ms-settings:notifications") { UseShellExecute = true });
            }
            catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
            {
                Shell.Log($"[bridge] alerts: notification settings not opened: {e.Message}");
            }
        }
        else
        {
            var wanted = AlertsAsk.On(payload);
            // Null means the payload carried no choice, so the stored setting is left alone.
            if (wanted is { } setting)
            {
                Settings.Current.ConnectionAlerts = setting;
                Settings.Current.Save();
                Shell.Log($"[bridge] alerts: {(setting ? "on" : "off")}");
                AlertsChanged?.Invoke();
            }
        }
        PushAlerts();
    }

    void PushAlerts()
    {
        if (pageReady) Evaluate(PageCalls.OnAlerts(Settings.Current.ConnectionAlerts, ConnectionAlertToast.Allowed));
    }

    /// <summary>Start one sign-in. The answer goes back only to the page that asked, and you get one at a time.</summary>
    void HandleAuth(JsonNode? payload, Uri from)
    {
        // Taken when the request arrives; a reply is delivered only if this ticket is still
        // current when it comes back.
        var ticket = authGate.Ticket;
        switch (AuthRequest.Parse(payload))
        {
            case AuthRequest.Begin begin when maySignIn(from.Host):
                Shell.Log($"[bridge] auth start {begin.Provider}");
                if (Auth is null)
                {
                    ReplyAuth(SocialAuth.Error(begin.Provider, "unavailable", "no sign-in in this window"));
                    break;
                }
                Auth.Start(begin, ReplyAuth);
                break;
            // A trusted host that may not sign in still gets an error, but only if its page is
            // ready to hear it.
            case AuthRequest.Begin begin:
                Shell.Log($"[bridge] auth: refused for host {from.Host}");
                if (pageReady)
                    Evaluate(PageCalls.OnAuth(SocialAuth.Error(begin.Provider, "unavailable", "this page may not sign in")));
                break;
            // A refused request is answered through the same gate as a real result.
            case AuthRequest.Refuse refused:
                ReplyAuth(refused.Reply);
                break;
            case AuthRequest.Ignore ignored:
                Shell.Log($"[bridge] auth: {ignored.Reason}");
                break;
        }

        // Whether the answer still has a page to reach, read when it is here. What the page asked from and what it asked for
        // can both change while the page waits, and either would hand it what it had already left.
        void ReplyAuth(JsonObject result)
        {
            var state = result["error"];
            var outcome = state is null ? "token" : $"{state} {result["message"]}";
            string? now = null;
            // The host is read from the address shown now, not from the request, so navigating
            // away in between stops delivery.
            if (Uri.TryCreate(core()?.Source, UriKind.Absolute, out var shown)) now = shown.Host;
            if (!authGate.MayDeliver(ticket, pageReady, maySignIn(now!)))
            {
                Shell.Log($"[bridge] auth {result["provider"]}: {outcome}, dropped (the page that asked is gone)");
                return;
            }
            Shell.Log($"[bridge] auth {result["provider"]}: {outcome}");
            Evaluate(PageCalls.OnAuth(result));
        }
    }

    async Task RelayFetch(JsonNode? payload)
    {
        // Timed only to put the elapsed milliseconds in the failure log.
        var sw = Stopwatch.StartNew();
        var result = await fetch.RunAsync(payload);
        if (result is null) { Shell.Log("[bridge] fetch: malformed request"); return; }
        // The failure behind a page that can only say "Server unreachable".
        if (result["ok"]?.GetValue<bool>() != true)
            Shell.Log($"[bridge] fetch failed after {sw.ElapsedMilliseconds} ms: {result["error"]}");
        Evaluate(PageCalls.OnFetch(result));
    }
}
