/*
 * Declares VpnProtocol and XNetwork, both numbered from 0 in declaration order.
 */
namespace Garsator.Core.Credentials;

public enum VpnProtocol
{
    WireGuard,
    V2Ray,
    Xray,
    Hysteria2,
    AmneziaWG,
}

public enum XNetwork
{
    Tcp,
    Kcp,
    Ws,
    Http,
    Quic,
    Grpc,
}
