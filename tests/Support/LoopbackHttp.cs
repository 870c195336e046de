/*
 * Runs an HttpListener on a free loopback port and answers each request through the caller's
 * function on a background task, one request at a time. Dispose closes the listener, which ends
 * that loop.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Garsator.Tests.Support;

/// <summary>An HTTP server on loopback for one test, answering each request through the given function.</summary>
public sealed class LoopbackHttp : IDisposable
{
    private readonly HttpListener listener = new();

    public Uri Base { get; }

    public LoopbackHttp(Func<HttpListenerRequest, (int Status, byte[] Body)> answer)
    {
        // Binding to port 0 lets the system pick a free port, which is read and released for the
        // HttpListener prefix.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Base = new Uri($"http://127.0.0.1:{port}/");
        listener.Prefixes.Add(Base.ToString());
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                // Closing the listener makes GetContextAsync throw, which ends the loop.
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                // The status and body are written and the response closed before the next request
                // is taken.
                var (status, body) = answer(context.Request);
                context.Response.StatusCode = status;
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });
    }

    public static (int, byte[]) Text(int status, string body) => (status, Encoding.UTF8.GetBytes(body));

    public void Dispose() => listener.Close();
}
