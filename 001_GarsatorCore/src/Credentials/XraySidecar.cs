using System.Net.Sockets;
using System.Text.Json.Nodes;

namespace Garsator.Core.Credentials;

/// <summary>
/// A node spoken to BY XRAY: the vless/vmess/trojan family.
/// </summary>
public sealed record XrayHandshakeNode(
    string Host,
    int Port,
    int Proxy,
    int Transport,
    int Security,
    bool Vision,
    string? Pin,
    XrayReality? Reality,
    string Uuid)
{
    /// <summary>The protocol string for each Proxy code.</summary>
    public static readonly string[] Proxies = ["vless", "vmess", "trojan"];

    /// <summary>The stream network string for each Transport code.</summary>
    public static readonly string[] Transports = ["tcp", "ws", "grpc", "httpupgrade", "xhttp"];

    /// <summary>The stream security string for each Security code.</summary>
    public static readonly string[] Securities = ["none", "tls", "reality"];

    /// <summary>
    /// Codes are 1-based: Proxy 1 is "vless", Transport 3 is "grpc", Security 3 is "reality". A
    /// code of 0 or past the table's end throws IndexOutOfRangeException here.
    /// </summary>
    public override string ToString()
        => $"XrayHandshakeNode {{ {Host}:{Port}, {Proxies[Proxy - 1]} over {Transports[Transport - 1]}, "
           + $"{Securities[Security - 1]}{(Vision ? ", vision" : "")} }}";
}

/// <summary>A REALITY node's disguise: the SNI it presents at, its short id, its public key and the fingerprint.</summary>
public sealed record XrayReality(string ServerName, string ShortId, string PublicKey, string Fingerprint);

/// <summary>
/// A hysteria2 node.
/// </summary>
public sealed record HysteriaNode(
    string Host,
    int Port,
    string Auth,
    string? ObfsPassword,
    string? Pin,
    string? Sni)
{
    /// <summary>
    /// Only whether the obfs password and pin are present is shown; their values and Auth never
    /// appear in the text.
    /// </summary>
    public override string ToString()
        => $"HysteriaNode {{ {Host}:{Port}, obfs {(ObfsPassword is null ? "off" : "salamander")}, "
           + $"tls {(Pin is null ? "system roots" : "pinned")} }}";
}
