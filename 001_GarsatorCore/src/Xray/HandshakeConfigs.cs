using System.Net;
using System.Text.Json.Nodes;
using Garsator.Core.Credentials;

namespace Garsator.Core.Xray;

/// <summary>
/// The pin doors against captive networks: one server reached two ways, the node's own
/// transport directly or pinned forwarding through the Hysteria front.
/// </summary>
public static class HandshakeConfigs
{
    /// <summary>Where every loopback door listens.</summary>
    public const string HysteriaListen = "127.0.0.1";

    /// <summary>The ephemeral port the next loopback door takes.</summary>
    public static int FreeLoopbackPort()
    {
        // Port 0 lets the OS pick a free port; it is released on Stop, so another process may take
        // it before the door binds.
        var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        finally { listener.Stop(); }
    }

    /// <summary>
    /// A standalone Xray whose single outbound is the node's own transport, everything
    /// else (inbound, routing, log, stats) borrowed from <see cref="XrayConfigBuilder.Build"/>
    /// so the two doors cannot diverge in knobs.
    /// </summary>
    public static JsonObject Xray(XrayHandshakeNode x, IPAddress node, int inboundPort)
    {
        // Proxy is 1-based: 1 builds a vnext with encryption "none" and optional Vision flow, 2
        // one with alterId 0, and any other value a servers array addressed by password.
        JsonObject settings = x.Proxy switch
        {
            1 => Vnext(node, x.Port,
                new JsonObject { ["encryption"] = "none", ["id"] = x.Uuid }, x.Vision),
            2 => Vnext(node, x.Port,
                new JsonObject { ["alterId"] = 0, ["id"] = x.Uuid, ["security"] = "auto" }, false),
            // Trojan servers address outbounds by password, not by user.
            _ => new JsonObject { ["servers"] = new JsonArray(new JsonObject
            {
                ["address"] = node.ToString(), ["password"] = x.Uuid, ["port"] = x.Port
            }) }
        };
        // Transport and Security are 1-based indexes into the shared tables; 0 or a value beyond
        // the table length throws here.
        var stream = new JsonObject
        {
            ["network"] = XrayHandshakeNode.Transports[x.Transport - 1],
            ["security"] = XrayHandshakeNode.Securities[x.Security - 1]
        };
        // The pin stands in for verification; the host is sent as SNI only when it is
        // a name rather than an address.
        if (x.Security == 2)
            stream["tlsSettings"] = new JsonObject
            {
                ["fingerprint"] = "chrome",
                ["pinnedPeerCertSha256"] = x.Pin,
                ["serverName"] = IPAddress.TryParse(x.Host, out _) ? "" : x.Host
            };
        // Reality settings are added whenever present, whatever Security says, so the node data
        // must keep the two consistent.
        if (x.Reality is { } r) stream["realitySettings"] = new JsonObject
        {
            ["fingerprint"] = r.Fingerprint,
            ["publicKey"] = r.PublicKey,
            ["serverName"] = r.ServerName,
            ["shortId"] = r.ShortId,
            ["show"] = false,
            ["spiderX"] = ""
        };
        // Transport 1 and any value above 5 get no extra settings block; the others get fixed
        // defaults with path "/" and empty host.
        switch (x.Transport)
        {
            case 2:
                stream["wsSettings"] = new JsonObject { ["headers"] = new JsonObject(), ["path"] = "/" };
                break;
            case 3:
                stream["grpcSettings"] = new JsonObject { ["multiMode"] = false, ["serviceName"] = "" };
                break;
            case 4:
                stream["httpupgradeSettings"] = new JsonObject { ["host"] = "", ["path"] = "/" };
                break;
            case 5:
                stream["xhttpSettings"] = new JsonObject { ["host"] = "", ["mode"] = "auto", ["path"] = "/" };
                break;
        }
        return With(inboundPort, new JsonObject
        {
            ["protocol"] = XrayHandshakeNode.Proxies[x.Proxy - 1],
            ["settings"] = settings,
            ["streamSettings"] = stream,
            ["tag"] = "proxy"
        });
    }

    /// <summary>
    /// The flow is set on the caller's user object, so that object ends up in this config with the
    /// flag.
    /// </summary>
    static JsonObject Vnext(IPAddress node, int port, JsonObject user, bool vision)
    {
        if (vision) user["flow"] = "xtls-rprx-vision";
        return new JsonObject
        {
            ["vnext"] = new JsonArray(new JsonObject
            {
                ["address"] = node.ToString(), ["port"] = port, ["users"] = new JsonArray(user)
            })
        };
    }

    /// <summary>
    /// The Xray front of the Hysteria door: the Hysteria client only exposes a local SOCKS
    /// port, so Xray stands in front and forwards every stream into it. Routing rules ride
    /// along untouched, exactly as in the pin door.
    /// </summary>
    public static JsonObject HysteriaFront(int inboundPort, int hysteriaPort) => With(inboundPort, new JsonObject
    {
        ["protocol"] = "socks",
        ["settings"] = new JsonObject { ["servers"] = new JsonArray(new JsonObject
        {
            ["address"] = HysteriaListen, ["port"] = hysteriaPort
        }) },
        ["tag"] = "proxy"
    });

    /// <summary>
    /// A standalone Hysteria client whose only inbound is the SOCKS door Xray forwards into.
    /// </summary>
    /// <remarks>
    /// There is no inbound authentication: the port is handed to Xray as the front
    /// door's fixed upstream, so no other process can know it, and a localhost socket
    /// not bound by Garsator is another program's business anyway (the same assumption
    /// Windows' own manual proxy setting rests on).
    /// </remarks>
    public static JsonObject Hysteria(HysteriaNode h, IPAddress node, int socksPort)
    {
        // The pin stands in for public verification. SNI defaults to the host when it
        // is a name rather than an address.
        JsonObject tls = new()
        {
            ["insecure"] = h.Pin is not null
        };
        // With no pin, insecure stays false and ordinary certificate checks apply; with a pin the
        // chain check is off and the pin does the work.
        if (h.Pin is not null) tls["pinSHA256"] = h.Pin;
        // An explicit Sni wins; otherwise a literal IP host sends no SNI at all.
        string? sni = h.Sni ?? (IPAddress.TryParse(h.Host, out _) ? null : h.Host);
        if (sni is not null) tls["sni"] = sni;
        var o = new JsonObject
        {
            ["server"] = new IPEndPoint(node, h.Port).ToString(),
            ["auth"] = h.Auth,
            ["tls"] = tls,
            ["socks5"] = new JsonObject { ["listen"] = $"{HysteriaListen}:{socksPort}", ["disableUDP"] = false },
            ["fastOpen"] = true,
            ["lazy"] = false
        };
        if (h.ObfsPassword is not null)
            o["obfs"] = new JsonObject { ["type"] = "salamander", ["salamander"] = new JsonObject {
                ["password"] = h.ObfsPassword } };
        return o;
    }

    /// <summary>
    /// <paramref name="proxy"/> becomes the single outbound, tagged "proxy"; the
    /// inbound, routing, log and statistics are borrowed from the ordinary builder
    /// (a dummy node it is then amended from) so pin and hysteria proxies cannot
    /// diverge in knobs.
    /// </summary>
    static JsonObject With(int inboundPort, JsonObject proxy)
    {
        // The placeholder node only fills the outbound slot; everything else in the result comes
        // from the builder with this inbound port.
        var built = XrayConfigBuilder.Build(new XrayNode("0.0.0.0", 0, XNetwork.Tcp, ""), inboundPort);
        ((JsonArray)built["outbounds"]!)[0] = proxy;
        return built;
    }
}
