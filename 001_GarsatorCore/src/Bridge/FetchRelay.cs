using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace Garsator.Core.Bridge;

/// <summary>
/// Delegate for HTTP fetch requests received from the web layer. Runs the request
/// on a native <see cref="HttpClient"/>, so the page's CSP <c>connect-src</c>
/// does not apply to it (that is the design), and replies with an object clone.
///
/// <para>Why native: on one network, fetches the page itself made were
/// cancelled at our 12 s timeout ~80 % of the time with zero bytes of headers in
/// that window, from three OS-level stacks, while every other HTTPS host
/// connected at once. The missing variable is the webview's HTTP client; a plain
/// <c>HttpClient</c> made the identical request from the same machine in 1.2 s.
/// Don't re-fix that as WebView2 state — it isn't.</para>
///
/// <para>Connection setup is IPv4-first. On that network a dual-stack
/// <c>Socket.ConnectAsync</c> that offers several AAAA candidates completed in
/// ~25 s while each AAAA address answered its own handshake in under two — it is
/// Happy Eyeballs, not the network, that loses. <c>HttpClient</c> adopts an
/// already-connected socket without ever calling <c>ConnectAsync</c>, hence
/// <c>ConnectCallback</c>. Every fetched host publishes AAAA records, so a
/// default client is slow on all of them; IPv4 comes back in about one second.
/// </para>
/// </summary>
public sealed class FetchRelay
{
    /// <summary>
    /// Applies only when the page sends no positive "timeoutMs"; zero, negative or non-numeric
    /// values fall back to this.
    /// </summary>
    public const int DefaultTimeoutMs = 12000;

    private readonly Func<HttpMessageHandler> newHandler;
    private readonly bool devBuild;

    /// <summary>
    /// A fresh handler per request with zero pooled lifetime means no connection outlives one relay
    /// call, so every request redoes DNS and the IPv4-first connect.
    /// </summary>
    public FetchRelay(Func<HttpMessageHandler>?
        handlerFactory = null, bool devBuild = false)
    {
        newHandler = handlerFactory ?? (() =>
        new SocketsHttpHandler
        {
            PooledConnectionLifetime = TimeSpan.Zero,
            UseCookies = false,
            AllowAutoRedirect = false,
            ConnectCallback = ConnectIPv4FirstAsync,
        });
        this.devBuild = devBuild;
    }

    /// <summary>
    /// Tries each resolved address in turn, IPv4 first, and returns the first socket that connects;
    /// a SocketException moves on to the next address.
    /// </summary>
    public static async ValueTask<Stream> ConnectIPv4FirstAsync(
        SocketsHttpConnectionContext context, CancellationToken cancel)
    {
        var endpoint = context.DnsEndPoint;
        // The ordering is stable, so within each family the resolver's own order is kept.
        var addresses = PreferIPv4(
            await Dns.GetHostAddressesAsync(endpoint.Host, cancel).ConfigureAwait(false));
        Exception? last = null;

        foreach (IPAddress address in addresses)
        {
            Socket socket = new(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
            try
            {
                await socket.ConnectAsync(
                    new IPEndPoint(address, endpoint.Port), cancel).ConfigureAwait(false);
                // The stream owns the socket, so disposing the connection closes it; the socket is
                // not disposed here on success.
                return new NetworkStream(socket, ownsSocket: true);
            }
            catch (SocketException ex)
            {
                socket.Dispose();
                last = ex;
            }
            catch
            {
                socket.Dispose();
                throw;
            }
        }

        // Reached with last still null only when DNS returned no addresses at all.
        throw last ?? new SocketException((int)SocketError.HostNotFound);
    }

    public static IEnumerable<IPAddress> PreferIPv4(IEnumerable<IPAddress> addresses) =>
        addresses.OrderBy(a => a.AddressFamily == AddressFamily.InterNetwork ? 0 : 1);

    /// <summary>
    /// Returns the clone to resolve the page's request with, or <c>null</c>
    /// when there is nothing safe to send one back to — answering a malformed
    /// payload would invent an id, and a rejection without an id is
    /// indistinguishable from a real response.
    /// </summary>
    public async Task<JsonObject?> RunAsync(JsonNode payload, CancellationToken cancel = default)
    {
        // A request without a string id gets no reply at all, not even a failure, since the page
        // could not match it.
        if (payload is not JsonObject o || Str(o, "id") is not string id)
        {
            return null;
        }
        if (!Uri.TryCreate(Str(o, "url"), UriKind.Absolute, out Uri? uri)
            || (uri.Scheme is not "https" and not "http"))
        {
            return Fail(id, "malformed request");
        }
        if (!Hosts.IsFetchAllowed(uri.Host, devBuild))
        {
            return Fail(id, "host not allowed");
        }

        // Example: {"timeoutMs": 3000} gives a 3 s client timeout; {"timeoutMs": "3000"} is a
        // string, so 12000 is used.
        double timeoutMs = o["timeoutMs"] is JsonValue t && t.TryGetValue(out double v) && v > 0
            ? v : DefaultTimeoutMs;

        using HttpRequestMessage request = new(
            new HttpMethod((Str(o, "method") ?? "GET").ToUpperInvariant()), uri);
        // The relay must reflect the backend as it is now, not as a shared
        // cache last saw it.
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };

        string contentType = "text/plain; charset=utf-8";
        if (o["headers"] is JsonObject headers)
        {
            // Non-string header values are skipped. Content-Type is held back because it belongs
            // on the content, not on the request headers.
            foreach ((string name, JsonNode? value) in headers)
            {
                if (value is not JsonValue hv || !hv.TryGetValue(out string? hs))
                {
                    continue;
                }
                if (name.Equals("content-type", StringComparison.OrdinalIgnoreCase))
                {
                    contentType = hs;
                }
                else
                {
                    request.Headers.TryAddWithoutValidation(name, hs);
                }
            }
        }
        // Without a string body no content is attached, so a page-supplied content-type is then
        // ignored.
        if (Str(o, "body") is string body)
        {
            request.Content = new StringContent(body, Encoding.UTF8);
            // Parse throws on a malformed content-type, and that exception is not caught below.
            request.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(contentType);
        }

        using var client = new HttpClient(newHandler());
        client.Timeout = TimeSpan.FromMilliseconds(timeoutMs);
        try
        {
            using HttpResponseMessage response = await client.SendAsync(request, cancel).ConfigureAwait(false);
            JsonObject respHeaders = new();
            // Names are lowercased so the page sees one key per header; a duplicate name across
            // the two collections keeps the content header's value.
            foreach ((string name, IEnumerable<string> values) in response.Headers.Concat(response.Content.Headers))
            {
                respHeaders[name.ToLowerInvariant()] = string.Join(", ", values);
            }
            return new JsonObject
            {
                ["id"] = id,
                ["ok"] = true,
                ["status"] = (int)response.StatusCode,
                ["headers"] = respHeaders,
                ["body"] = await response.Content.ReadAsStringAsync(cancel).ConfigureAwait(false),
            };
        }
        catch (TaskCanceledException) when (!cancel.IsCancellationRequested)
        {
            return Fail(id, $"timed out after {timeoutMs} ms", timedOut: true);
        }
        catch (HttpRequestException ex)
        {
            // The error kind is appended only when it adds something beyond Unknown.
            return Fail(id, ex.HttpRequestError == HttpRequestError.Unknown
                    ? ex.Message : $"{ex.Message} ({ex.HttpRequestError})");
        }
    }

    private static string? Str(JsonObject o, string key) =>
        o[key] is JsonValue v && v.TryGetValue(out string? s) ? s : null;

    private static JsonObject Fail(string id, string error, bool timedOut = false)
    {
        JsonObject o = new() { ["id"] = id, ["ok"] = false, ["error"] = error };
        if (timedOut)
        {
            o["timedOut"] = true;
        }
        return o;
    }
}
