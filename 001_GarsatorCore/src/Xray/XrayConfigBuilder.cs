/*
 * Assembles the JSON for one Xray client config from a node's address, port, id and network, plus
 * a caller-chosen local port. Build lays out the fixed inbounds, outbounds and routing, and calls
 * StreamSettings once to get the transport block of the VMess outbound. Nothing is cached or
 * shared between calls, so each call returns a fresh tree that the caller may edit or serialize.
 */
using System.Text.Json.Nodes;
using Garsator.Core.Credentials;

namespace Garsator.Core.Xray;

/// <summary>
/// Builds a minimal client-side Xray config that turns <c>xray run -c &lt;this&gt;</c>
/// into a local SOCKS5 proxy (plus one extra loopback SOCKS inbound for
/// connection probes) that tunnels through a single VMess outbound built from an
/// <see cref="XrayNode"/>.
/// The <c>streamSettings</c> block is the only part that varies per network.
/// </summary>
public static class XrayConfigBuilder
{
    /// <summary>
    /// The main inbound listens on IPv6 loopback and the probe inbound on IPv4 loopback; because
    /// the addresses differ, Build can give both the same port.
    /// </summary>
    public const string SocksListen = "[::1]";
    public const string ProbeListen = "127.0.0.1";

    public static JsonObject Build(XrayNode node, int inboundPort) => new()
    {
        ["inbounds"] = new JsonArray(
            new JsonObject
            {
                ["listen"] = SocksListen,
                ["port"] = inboundPort,
                ["protocol"] = "socks",
                ["settings"] = new JsonObject { ["auth"] = "noauth", ["udp"] = true },
                ["sniffing"] = new JsonObject
                {
                    ["destOverride"] = new JsonArray("http", "tls"),
                    ["enabled"] = true,
                    ["excludedDomains"] = new JsonArray(),
                    ["metadataOnly"] = false,
                    ["routeOnly"] = false
                },
                ["tag"] = "socks-in"
            },
            new JsonObject
            {
                ["listen"] = ProbeListen,
                ["port"] = inboundPort,
                ["protocol"] = "socks",
                ["settings"] = new JsonObject { ["auth"] = "noauth", ["udp"] = false },
                ["tag"] = "socks-probe"
            }
        ),
        ["outbounds"] = new JsonArray(
            new JsonObject
            {
                ["protocol"] = "vmess",
                ["settings"] = new JsonObject
                {
                    ["vnext"] = new JsonArray(
                        new JsonObject
                        {
                            ["address"] = node.Address,
                            ["port"] = node.Port,
                            ["users"] = new JsonArray(
                                new JsonObject { ["alterId"] = 0, ["id"] = node.Uid, ["security"] = "auto" }
                            )
                        }
                    )
                },
                ["streamSettings"] = StreamSettings(node.Network),
                ["tag"] = "proxy"
            },
            new JsonObject { ["protocol"] = "freedom", ["tag"] = "direct" },
            new JsonObject { ["protocol"] = "blackhole", ["tag"] = "block" }
        ),
        ["routing"] = new JsonObject
        {
            ["balancers"] = new JsonArray(),
            ["domainMatcher"] = "hybrid",
            ["domainStrategy"] = "AsIs",
            ["rules"] = new JsonArray()
        }
    };

    private static JsonObject StreamSettings(XNetwork network)
    {
        var settings = new JsonObject
        {
            ["network"] = XNetworks.ToWire(network),
            ["security"] = "none"
        };
        // The switch has no default, so a network value outside these six cases leaves only the
        // network name and security keys in the block.
        switch (network)
        {
            case XNetwork.Tcp:
                settings["tcpSettings"] = new JsonObject { ["header"] = new JsonObject { ["type"] = "none" } };
                break;
            case XNetwork.Kcp:
                // KCP gets a fixed profile rather than values from the node: an MTU of 1350, a tti
                // of 20, an uplink capacity of 5 and a downlink capacity of 20, no congestion
                // control and an empty seed.
                settings["kcpSettings"] = new JsonObject
                {
                    ["congestion"] = false,
                    ["downlinkCapacity"] = 20,
                    ["header"] = new JsonObject { ["type"] = "none" },
                    ["mtu"] = 1350,
                    ["readBufferSize"] = 1,
                    ["seed"] = "",
                    ["tti"] = 20,
                    ["uplinkCapacity"] = 5,
                    ["writeBufferSize"] = 1
                };
                break;
            case XNetwork.Ws:
                settings["wsSettings"] = new JsonObject { ["headers"] = new JsonObject(), ["path"] = "/" };
                break;
            case XNetwork.Http:
                settings["httpSettings"] = new JsonObject { ["host"] = new JsonArray(), ["path"] = "/" };
                break;
            // QUIC keeps its own security field, set to none with an empty key, separate from the
            // outer security key set above.
            case XNetwork.Quic:
                settings["quicSettings"] = new JsonObject
                {
                    ["security"] = "none",
                    ["header"] = new JsonObject { ["type"] = "none" },
                    ["key"] = ""
                };
                break;
            case XNetwork.Grpc:
                settings["grpcSettings"] = new JsonObject { ["multiMode"] = false, ["serviceName"] = "" };
                break;
        }
        return settings;
    }
}
