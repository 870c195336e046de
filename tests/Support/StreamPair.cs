using System.Net;
using System.Net.Sockets;

namespace Garsator.Tests.Support;

/// <summary>Two connected ends of a loopback socket, standing in for the named pipe's two ends.</summary>
public static class StreamPair
{
    public static async Task<(Stream Service, Stream App)> OpenAsync()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var app = new TcpClient();
        await app.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
        var service = await listener.AcceptTcpClientAsync();
        return (service.GetStream(), app.GetStream());
    }
}
