using System.Net;

namespace TelbeLix.Net;

/// The machine's own way out: the adapter, the router and the adapter's address, together.
/// <param name="IfIndex">The adapter's interface index.</param>
/// <param name="Gateway">The router on it.</param>
/// <param name="Local">The adapter's own IPv4 address.</param>
internal sealed record NetPath(int IfIndex, IPAddress Gateway, IPAddress Local);
