namespace TelbeLix.Drivers;

/// <summary>Why a tunnel could not be brought up, changed or kept; the message is what the app shows.</summary>
internal class TunnelException(string message) : Exception(message);

/// <summary>A route, DNS or firewall step the tunnel stands on was refused.</summary>
internal sealed class TunnelRouteException(string message) : TunnelException(message);
