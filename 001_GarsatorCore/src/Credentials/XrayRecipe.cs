/*
 * Reads a V2Ray/Xray credential into an XrayNode. The uid comes from the credentials, while the
 * address, port and network come from a 7-byte base64 payload. Network codes map to XNetwork
 * values, whose lowercase names form the wire text.
 */
using System.Text.Json.Nodes;

namespace Garsator.Core.Credentials;

#nullable enable

public static class XNetworks
{
    /// <c>streamSettings.network</c> for a payload's network code.
    public static XNetwork FromCode(byte code) => code switch
    {
        1 => XNetwork.Tcp,
        2 => XNetwork.Kcp,
        3 => XNetwork.Ws,
        4 => XNetwork.Http,
        6 => XNetwork.Quic,
        8 => XNetwork.Grpc,
        _ => XNetwork.Tcp,
    };

    /// <summary>
    /// The wire form is the enum name in lowercase, so Grpc becomes "grpc", and renaming a member
    /// changes this text.
    /// </summary>
    public static string ToWire(this XNetwork network) => network.ToString().ToLowerInvariant();
}

/// <summary>
/// A V2Ray/Xray node: address, port, network and user id.
/// </summary>
public sealed record XrayNode(string Address, int Port, XNetwork Network, string Uid)
{
    public string Endpoint => $"{Address}:{Port}";
    /// <summary>
    /// Leaves Uid out of the text.
    /// </summary>
    public override string ToString() => $"XrayNode {{ Endpoint = {Endpoint}, Network = {Network.ToWire()} }}";
}

/// The one place the wire shape of a V2Ray/Xray credential is spelled out.
public static class XrayRecipe
{
    public static XrayNode Build(JsonObject credentials)
    {
        var uid = VpnCredentials.Text(credentials, "uid")
                  ?? throw new CredentialsException("credentials: uid missing (V2Ray)");
        var payload = VpnCredentials.Base64(
            VpnCredentials.Text(credentials, "payload") ?? throw new CredentialsException("credentials: payload missing"),
            n => $"credentials: payload is {n} bytes, expected {VpnCredentials.XrayPayloadLength} (V2Ray)",
            VpnCredentials.XrayPayloadLength);

        return new XrayNode(
            Address: VpnCredentials.Ipv4(payload, 0),
            Port: VpnCredentials.Port(payload, 4),
            Network: XNetworks.FromCode(payload[6]),
            Uid: uid);
    }
}
