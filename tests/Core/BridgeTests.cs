/*
 * Each test feeds fixed inputs to the bridge's static parsers, builders and policies and checks
 * the exact output. The fetch relay runs against a loopback HTTP server, and the reply and close
 * gates are driven through a short sequence of calls to show how their state changes.
 */
using System.Text.Json.Nodes;
using Garsator.Core;
using Garsator.Core.Bridge;
using Garsator.Core.Credentials;
using Garsator.Tests.Support;

namespace Garsator.Tests.Core;

// Jobs 1-8: page messages, page calls and the bridge script, navigation, the fetch relay,
// sign-in, the environment, the page's asks, and the WebView2 blockers read-back.
public class BridgeTests
{
    [Fact]
    public void PageMessagesParseByHandlerAndRefuseTheRest()
    {
        // The handler field picks the record type; a log body is kept as raw JSON text instead of
        // being read.
        Assert.Equal("ready", Assert.IsType<BridgeMessage.Native>(BridgeMessage.Parse("""{"handler":"native","body":{"name":"ready"}}""")).Name);
        Assert.Equal("{\"a\":1}", Assert.IsType<BridgeMessage.Log>(BridgeMessage.Parse("""{"handler":"log","body":{"a":1}}""")).Text);
        // #1A2B3C reads as dark and #F0F0F0 as light, and a non-hex digit such as G gives null
        // instead of a colour.
        var theme = Assert.IsType<BridgeMessage.Theme>(BridgeMessage.Parse("""{"handler":"theme","body":"#1A2B3C"}"""));
        Assert.Equal(("#1A2B3C", true), (theme.Hex, theme.IsDark));
        Assert.False(BridgeMessage.Theme.FromHex("#F0F0F0")!.IsDark);
        Assert.Null(BridgeMessage.Theme.FromHex("#12345G"));
        // Malformed input keeps an exact reason string for invalid JSON, for an empty native name
        // and for an unknown handler.
        Assert.Equal("not JSON", Assert.IsType<BridgeMessage.Malformed>(BridgeMessage.Parse("{")).Reason);
        Assert.Equal("native message without a name", Assert.IsType<BridgeMessage.Malformed>(BridgeMessage.Parse("""{"handler":"native","body":{"name":""}}""")).Reason);
        Assert.Equal("unknown handler 'x'", Assert.IsType<BridgeMessage.Malformed>(BridgeMessage.Parse("""{"handler":"x"}""")).Reason);
    }

    [Fact]
    public void TheBridgeScriptCarriesNativeInfoAndTheTrustedHosts()
    {
        // localNetwork comes out true even though it is not among the flags passed in.
        var info = new NativeInfo("production", "1.2.3", "release", Vpn: true, Xray: true);
        var json = info.ToJson();
        Assert.Equal("windows", json["platform"]!.GetValue<string>());
        Assert.True(json["capabilities"]!["localNetwork"]!.GetValue<bool>());
        // Trusted hosts go into the script in lower case: "App.Example" becomes "app.example".
        var script = BridgeScript.Build(info, ["App.Example"]);
        Assert.Contains("""const trusted = ["app.example"];""", script);
        Assert.Contains(json.ToJsonString(), script);
        // "closing" is written only when it is passed, and a protocol is named in upper case.
        Assert.Contains("onBackground", PageCalls.OnBackground(true, closing: true));
        Assert.Contains("\"closing\":true", PageCalls.OnBackground(true, closing: true));
        Assert.DoesNotContain("closing", PageCalls.OnBackground(true));
        Assert.Contains("\"protocol\":\"HYSTERIA2\"", PageCalls.OnReconnect(VpnProtocol.Hysteria2));
    }

    [Fact]
    public void NavigationKeepsAppHostsInsideAndSendsTheRestOut()
    {
        var env = AppEnvironment.Production;
        Assert.Equal(Navigation.InWindow, NavigationPolicy.Decide(env.Url, env, devBuild: false));
        // about:blank stays in the window and file: is blocked; localhost opens outside in a
        // release build but inside in a dev build.
        Assert.Equal(Navigation.InWindow, NavigationPolicy.Decide(new Uri("about:blank"), env, false));
        Assert.Equal(Navigation.Block, NavigationPolicy.Decide(new Uri("file:///c:/x"), env, false));
        Assert.Equal(Navigation.External, NavigationPolicy.Decide(new Uri("http://localhost/"), env, false));
        Assert.Equal(Navigation.InWindow, NavigationPolicy.Decide(new Uri("http://localhost/"), env, true));
        Assert.Equal(Navigation.External, NavigationPolicy.Decide(new Uri("https://elsewhere.example/"), env, false));
        // The first of Hosts.Stripe loads in the window but gets no bridge.
        Assert.Equal(Navigation.InWindowWithoutBridge, NavigationPolicy.Decide(new Uri($"https://{Hosts.Stripe[0]}/"), env, false));
        // Fetches are allowed to subdomains of the account host but not to the bare host.
        Assert.True(Hosts.IsFetchAllowed("x.edge-account.example", false));
        Assert.False(Hosts.IsFetchAllowed("edge-account.example", false));
        // Sign-in hosts match case-insensitively, and a release build refuses localhost.
        Assert.True(Hosts.MaySignIn("APP.example", env, false));
        Assert.False(Hosts.MaySignIn("localhost", env, false));
    }

    [Fact]
    public async Task FetchRelayCarriesTheRequestAndRefusesOtherHosts()
    {
        // The server echoes the method and the body with status 201, and the relay sends the
        // lower-case "post" as "POST".
        using var server = new LoopbackHttp(request => LoopbackHttp.Text(201, $"{request.HttpMethod} {new StreamReader(request.InputStream).ReadToEnd()}"));
        var relay = new FetchRelay(devBuild: true);
        var reply = await relay.RunAsync(new JsonObject { ["id"] = "f1", ["url"] = new Uri(server.Base, "x").ToString(), ["method"] = "post", ["body"] = "hi" });
        Assert.Equal((true, 201, "POST hi"), (reply!["ok"]!.GetValue<bool>(), reply["status"]!.GetValue<int>(), reply["body"]!.GetValue<string>()));
        var refused = await relay.RunAsync(new JsonObject { ["id"] = "f2", ["url"] = "https://elsewhere.example/" });
        Assert.Equal((false, "host not allowed"), (refused!["ok"]!.GetValue<bool>(), refused["error"]!.GetValue<string>()));
        // A request without an id gets no reply at all, not even a refusal.
        Assert.Null(await relay.RunAsync(new JsonObject { ["url"] = "https://api.product.example/" }));
        // A release relay refuses the same loopback host that the dev relay reached.
        var release = await new FetchRelay().RunAsync(new JsonObject { ["id"] = "f3", ["url"] = server.Base.ToString() });
        Assert.Equal("host not allowed", release!["error"]!.GetValue<string>());
    }

    [Fact]
    public void SignInRequestsFlowsAndTheReplyGate()
    {
        // A 16-character nonce is accepted and "short" is refused as "bad nonce"; a "stop" action
        // is ignored.
        var begin = Assert.IsType<AuthRequest.Begin>(AuthRequest.Parse(new JsonObject { ["action"] = "start", ["provider"] = "google", ["nonce"] = new string('n', 16) }));
        Assert.Equal("google", begin.Provider);
        Assert.Equal("bad nonce", Assert.IsType<AuthRequest.Refuse>(AuthRequest.Parse(new JsonObject { ["action"] = "start", ["provider"] = "apple", ["nonce"] = "short" })).Reply["message"]!.GetValue<string>());
        Assert.IsType<AuthRequest.Ignore>(AuthRequest.Parse(new JsonObject { ["action"] = "stop" }));

        var query = GoogleDesktopFlow.ParseRedirect("GET /?state=s1&code=c1 HTTP/1.1\r\nHost: x\r\n\r\n")!;
        // A matching state yields the code with no failure, and a different state yields "state
        // mismatch".
        Assert.Equal(("c1", null), GoogleDesktopFlow.Interpret(query, "s1"));
        Assert.Equal("state mismatch", GoogleDesktopFlow.Interpret(query, "s2").Failure!["message"]!.GetValue<string>());
        // A request to /callback carrying only a state does not parse as the redirect.
        Assert.Null(GoogleDesktopFlow.ParseRedirect("GET /callback?state=s HTTP/1.1"));
        Assert.Equal("tok", GoogleDesktopFlow.TokenReply(200, """{"id_token":"tok"}""")["id_token"]!.GetValue<string>());
        Assert.Equal("token exchange 400", GoogleDesktopFlow.TokenReply(400, "{}")["message"]!.GetValue<string>());

        var providers = """{"apple":{"enabled":true,"servicesId":"svc","redirectUri":"https://app.example/auth/apple"},"google":{"enabled":false}}""";
        Assert.False(SocialAuth.Enabled(providers, "google"));
        var apple = AppleWebFlow.ParseConfig(providers, new Uri("https://app.example/home"))!;
        // The configured return is on a different host from this page, so Apple is off for it.
        Assert.Null(AppleWebFlow.ParseConfig(providers, new Uri("https://other.example/")));
        // A return is recognised by the state in the URL fragment.
        Assert.True(AppleWebFlow.IsReturn(new Uri("https://app.example/home#state=s"), apple));
        // The user's first name is trimmed and joined to the last name with one space.
        Assert.Equal("Ann Lee", AppleWebFlow.Interpret(new Uri("""https://app.example/home#state=s&id_token=t&user={"name":{"firstName":" Ann ","lastName":"Lee"}}"""), "s")["name"]!.GetValue<string>());

        var gate = new AuthReplyGate();
        var ticket = gate.Ticket;
        Assert.True(gate.MayDeliver(ticket, true, true));
        gate.NewDocument();
        // A new document voids tickets handed out before it.
        Assert.False(gate.MayDeliver(ticket, true, true));
    }

    [Fact]
    public void EnvironmentRoundTripsAndCustomUrlsAreForDevBuildsOnly()
    {
        // Names are trimmed and matched case-insensitively; a custom environment survives a round
        // trip through Serialize.
        Assert.Equal(AppEnvironment.Sandbox, AppEnvironment.Parse(" Sandbox ", false));
        var custom = AppEnvironment.Parse("http://localhost:8787/", devBuild: true);
        Assert.Equal(EnvironmentKind.Custom, custom.Kind);
        Assert.Equal(custom, AppEnvironment.Parse(custom.Serialize(), true));
        // A release build turns a custom URL into Production, while a dev build turns an unknown
        // value into Sandbox.
        Assert.Equal(AppEnvironment.Production, AppEnvironment.Parse("http://localhost:8787/", devBuild: false));
        Assert.Equal(AppEnvironment.Sandbox, AppEnvironment.Parse("nonsense", devBuild: true));
    }

    [Fact]
    public void LoginItemBackgroundAlertsAndTheCloseNotice()
    {
        // The quoted path matches case-insensitively. With the bytes shown as the second argument,
        // the item reads as off even though the path matches.
        Assert.True(LoginItem.IsOn("\"C:\\A\\GARSATOR.exe\"", null, @"c:\a\garsator.exe"));
        Assert.False(LoginItem.IsOn("\"C:\\A\\GARSATOR.exe\"", new byte[] { 3, 0 }, @"C:\A\GARSATOR.exe"));
        Assert.Equal(true, LoginItem.Set(JsonNode.Parse("""{"action":"set","on":true}""")));
        Assert.True(LoginItem.Open(JsonNode.Parse("""{"action":"open"}""")));
        // Only the "set" action carries quitOnClose; under "notice" the same field gives null.
        Assert.Equal(false, BackgroundAsk.QuitOnClose(JsonNode.Parse("""{"action":"set","quitOnClose":false}""")));
        Assert.Null(BackgroundAsk.QuitOnClose(JsonNode.Parse("""{"action":"notice","quitOnClose":false}""")));
        Assert.Equal("open", AlertsAsk.Action(JsonNode.Parse("""{"action":"open"}""")));

        var gate = new CloseNoticeGate();
        // The gate holds only after Ask and only once. A hold with quitOnClose true is refused but
        // does not use up the ask, so the next call holds.
        Assert.False(gate.Hold(pageReady: true, quitOnClose: false));
        gate.Ask();
        Assert.False(gate.Hold(pageReady: true, quitOnClose: true));
        Assert.True(gate.Hold(pageReady: true, quitOnClose: false));
        Assert.False(gate.Hold(pageReady: true, quitOnClose: false));
    }

    [Fact]
    public void WebViewBlockersAreReadBack()
    {
        // Only Deny rules are kept, and a rule without a Name gives an empty string.
        Assert.Equal(["msedgewebview2", ""], WebViewRules.DenyNames(["<R Name=\"msedgewebview2\" Action=\"Deny\"/>", "<R Name=\"x\" Action=\"Allow\"/>", "<R Action=\"Deny\"/>"]));
        // The summary counts the rules and names the second entry; with no rules it still prints
        // "for example" with nothing after it.
        Assert.Equal("2 blocking rule(s), naming WebView2: C:\\Program Files\\Microsoft\\Edge\\x", WebViewRules.Summary(["a", "C:\\Program Files\\Microsoft\\Edge\\x"]));
        Assert.Equal("0 blocking rule(s), for example ", WebViewRules.Summary([]));
    }
}
