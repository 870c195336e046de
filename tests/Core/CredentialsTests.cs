/*
 * Feeds hand-built credential payloads and handshake responses into the recipe builders, then
 * checks the configurations they produce. The WireGuard and V2Ray tests pack raw byte payloads.
 * The Xray, Hysteria 2 and AmneziaWG tests go through Handshake, which wraps a JSON data string
 * the way a handshake response carries it. Each recipe's result is handed to its config writer.
 * Each test ends with inputs the recipe must refuse with CredentialsException.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using Garsator.Core.Credentials;
using Garsator.Core.Xray;

namespace Garsator.Tests.Core;

// Jobs 9-13: WireGuard and V2Ray credentials, the Xray and Hysteria 2 handshakes, AmneziaWG.
public class CredentialsTests
{
    /// <summary>
    /// Key is the bytes 1 to 32 and Peer the bytes 101 to 132, both in base64. The separate ranges
    /// let an assertion tell which key landed where, and Key's first two bytes show up as "0102" in
    /// the UAPI hex.
    /// </summary>
    private static readonly string Key = Convert.ToBase64String(Enumerable.Range(1, 32).Select(i => (byte)i).ToArray());
    private static readonly string Peer = Convert.ToBase64String(Enumerable.Range(101, 32).Select(i => (byte)i).ToArray());

    /// <summary>
    /// Wraps data in the handshake shape: the request carries the uuid and Key, and the response
    /// carries the host list plus data as base64 of its UTF-8 text. The default host is the
    /// endpoint that the later tests pass to the config writers.
    /// </summary>
    private static JsonObject Handshake(string data, string host = "203.0.113.5") => new()
    {
        ["network"] = "home_1",
        ["connection_handshake"] = new JsonObject
        {
            ["request"] = new JsonObject { ["uuid"] = "u-1", ["private_key"] = Key },
            ["response"] = new JsonObject { ["addrs"] = new JsonArray(host), ["data"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(data)) },
        },
    };

    [Fact]
    public void WireGuardPayloadBecomesAWgQuickFileAndTheDriverBlock()
    {
        // The 58 bytes hold the tunnel address at 0, the endpoint address at 20, the port
        // big-endian at 24 and the peer's 32-byte public key from 26 to 57. 0xCA6C is 51820, as
        // the Endpoint assertion shows.
        var payload = new byte[58];
        new byte[] { 10, 8, 0, 2 }.CopyTo(payload, 0);
        new byte[] { 198, 51, 100, 7 }.CopyTo(payload, 20);
        payload[24] = 0xCA; payload[25] = 0x6C;
        Convert.FromBase64String(Peer).CopyTo(payload, 26);
        var config = WireGuardRecipe.Build(new JsonObject { ["private_key"] = Key, ["payload"] = Convert.ToBase64String(payload) });
        Assert.Contains("Address = 10.8.0.2/32\n", config.ToWgQuick());
        Assert.Contains("Endpoint = 198.51.100.7:51820\n", config.ToWgQuick());
        Assert.Contains($"PublicKey = {Peer}\n", config.ToWgQuick());
        // The 264-byte driver block carries the port bytes followed by the endpoint address at the
        // sliced offset, in the same order as the payload.
        var block = config.ToDriverConfiguration();
        Assert.Equal(264, block.Length);
        Assert.Equal(new byte[] { 0xCA, 0x6C, 198, 51, 100, 7 }, block[(0x50 + 0x4E)..(0x50 + 0x54)]);
        // "AAAA" decodes to only 3 bytes, so the length check refuses it, and the message names
        // both sizes.
        Assert.Equal("credentials: payload is 3 bytes, expected 58",
            Assert.Throws<CredentialsException>(() => WireGuardRecipe.Build(new JsonObject { ["private_key"] = Key, ["payload"] = "AAAA" })).Message);
    }

    [Fact]
    public void V2RayPayloadBecomesAnXrayConfig()
    {
        // The seven bytes are an address, the port 0x01BB (443) and a network code. Code 3 yields
        // Ws here, and code 7 yields Tcp below.
        var node = XrayRecipe.Build(new JsonObject { ["uid"] = "id-1", ["payload"] = Convert.ToBase64String([198, 51, 100, 9, 0x01, 0xBB, 3]) });
        Assert.Equal(new XrayNode("198.51.100.9", 443, XNetwork.Ws, "id-1"), node);
        var config = XrayConfigBuilder.Build(node, 10808);
        Assert.Equal("ws", config["outbounds"]![0]!["streamSettings"]!["network"]!.GetValue<string>());
        Assert.Equal("198.51.100.9", config["outbounds"]![0]!["settings"]!["vnext"]![0]!["address"]!.GetValue<string>());
        Assert.Equal(XNetwork.Tcp, XNetworks.FromCode(7));
        Assert.Throws<CredentialsException>(() => XrayRecipe.Build(new JsonObject { ["payload"] = "AAAA" }));
    }

    [Fact]
    public void XrayHandshakePicksTheStrongestUsableWay()
    {
        // There are three entries: proxy 2 on port 80, proxy 1 over transport 2 on a port written
        // as the string "8443" with a pin, and proxy 1 with security 3 on 443. The second entry is
        // the one chosen, so a quoted port is accepted.
        var credentials = Handshake("""{"metadata":[{"proxy_protocol":2,"transport_protocol":1,"port":80},{"proxy_protocol":1,"transport_protocol":2,"port":"8443","transport_security":2,"tls_pin":"AB:""" + new string('c', 62) + "\"},{\"proxy_protocol\":1,\"transport_protocol\":1,\"port\":443,\"transport_security\":3}]}");
        var node = HandshakeRecipes.Xray(credentials);
        Assert.Equal((8443, 1, 2, 2), (node.Port, node.Proxy, node.Transport, node.Security));
        var config = HandshakeConfigs.Xray(node, IPAddress.Parse("203.0.113.5"), 10808);
        var proxy = config["outbounds"]![0]!;
        Assert.Equal(("vless", "ws", "tls"), (proxy["protocol"]!.GetValue<string>(), proxy["streamSettings"]!["network"]!.GetValue<string>(), proxy["streamSettings"]!["security"]!.GetValue<string>()));
        // The pin loses its colon and is lowercased, which leaves 64 hex characters.
        Assert.Equal("ab" + new string('c', 62), proxy["streamSettings"]!["tlsSettings"]!["pinnedPeerCertSha256"]!.GetValue<string>());
        Assert.Equal("home_1", HandshakeRecipes.Network(credentials));
        Assert.Equal(3, HandshakeRecipes.Xray(Handshake("""{"metadata":[{"proxy_protocol":3,"transport_protocol":1,"port":80}]}""")).Proxy);
        // A proxy code of 9 is refused, while 3 is accepted on the line above.
        Assert.Throws<CredentialsException>(() => HandshakeRecipes.Xray(Handshake("""{"metadata":[{"proxy_protocol":9,"transport_protocol":1,"port":1}]}""")));
        // A host of "-bad-" with no metadata makes the handshake fail.
        Assert.Throws<CredentialsException>(() => HandshakeRecipes.Xray(Handshake("{}", host: "-bad-")));
    }

    [Fact]
    public void HysteriaHandshakeBecomesItsClientAndTheXrayFront()
    {
        var node = HandshakeRecipes.Hysteria(Handshake("""{"metadata":[{"port":4443,"auth":"pw","sni":"h.example","obfs_password":"ob"}]}""", host: "h.example"));
        var client = HandshakeConfigs.Hysteria(node, IPAddress.Parse("203.0.113.6"), 20000);
        Assert.Equal("203.0.113.6:4443", client["server"]!.GetValue<string>());
        Assert.Equal(("pw", "h.example", false), (client["auth"]!.GetValue<string>(), client["tls"]!["sni"]!.GetValue<string>(), client["tls"]!["insecure"]!.GetValue<bool>()));
        Assert.Equal("ob", client["obfs"]!["salamander"]!["password"]!.GetValue<string>());
        Assert.Equal("127.0.0.1:20000", client["socks5"]!["listen"]!.GetValue<string>());
        // An IPv6 server address is put in brackets before the port.
        Assert.Equal("[2001:db8::6]:4443", HandshakeConfigs.Hysteria(node, IPAddress.Parse("2001:db8::6"), 20000)["server"]!.GetValue<string>());
        // The Xray front's first outbound points at the Hysteria client's SOCKS port, 20000.
        var front = HandshakeConfigs.HysteriaFront(10808, 20000);
        Assert.Equal(20000, front["outbounds"]![0]!["settings"]!["servers"]![0]!["port"]!.GetValue<int>());
        // A pin of "zz" is not accepted, and the whole handshake is refused.
        Assert.Throws<CredentialsException>(() => HandshakeRecipes.Hysteria(Handshake("""{"metadata":[{"port":4443,"tls_pin":"zz"}]}""")));
    }

    [Fact]
    public void AmneziaWgHandshakeBecomesItsConfAndUapiSet()
    {
        // The raw string doubles its braces, so only Peer is interpolated. H1 sits under "awg",
        // while S1 sits in the metadata entry.
        var data = $$"""{"addrs":["10.9.0.4/32"],"awg":{"H1":"5-9"},"metadata":[{"port":51820,"public_key":"{{Peer}}","s1":15}]}""";
        var config = HandshakeRecipes.AmneziaWg(Handshake(data));
        var endpoint = IPAddress.Parse("203.0.113.5");
        var conf = config.ToAwgQuick(endpoint);
        Assert.Contains("Address = 10.9.0.4/32\n", conf);
        // Jc is not in the data, yet the conf carries 4.
        Assert.Contains("Jc = 4\n", conf);
        Assert.Contains("S1 = 15\nH1 = 5-9\n", conf);
        var set = config.ToUapiSet(endpoint);
        Assert.StartsWith("set=1\nprivate_key=0102", set);
        Assert.Contains("endpoint=203.0.113.5:51820\n", set);
        // The UAPI set ends with an IPv6 catch-all allowed IP and the empty line that closes the
        // set.
        Assert.EndsWith("allowed_ip=::/0\n\n", set);
        var v6 = IPAddress.Parse("2001:db8::5");
        Assert.Contains("Endpoint = [2001:db8::5]:51820\n", config.ToAwgQuick(v6));
        Assert.Contains("endpoint=[2001:db8::5]:51820\n", config.ToUapiSet(v6));
        // Swapping s1 for an s4 of 400 makes the whole handshake fail.
        Assert.Throws<CredentialsException>(() => HandshakeRecipes.AmneziaWg(Handshake(data.Replace("\"s1\":15", "\"s4\":400"))));

        // ParseStats returns rx, tx and handshake seconds when errno is 0 and all three fields are
        // present. A nonzero errno or missing fields give null.
        Assert.Equal(new Garsator.Core.Watchdog.WireGuardStats(10, 20, 1700000000),
            AmneziaWgConfig.ParseStats("rx_bytes=10\ntx_bytes=20\nlast_handshake_time_sec=1700000000\nerrno=0\n\n"));
        Assert.Null(AmneziaWgConfig.ParseStats("rx_bytes=10\ntx_bytes=20\nerrno=2\n"));
        Assert.Null(AmneziaWgConfig.ParseStats("rx_bytes=10\n"));
    }
}
