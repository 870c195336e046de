using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Garsator.Core.Watchdog;

namespace TelbeLix.Watchdog;

/// <summary>
/// The worker API a connection's failover names (<see cref="FailoverConfig"/>): the probes sent
/// through the tunnel, and, outside it, the backend the watchdog fails over with: fresh
/// credentials, attempt reports, reachability and the connection's report.
/// </summary>
internal sealed class WorkerApi(FailoverConfig config, Func<string?> network) : IWatchdogBackend
{
    /// <summary>How long a call outside the tunnel may take.</summary>
    private static readonly TimeSpan DirectTimeout = TimeSpan.FromSeconds(10);

    /// <summary>The connect id the next request carries: the connection's own, then each one the API mints.</summary>
    private string connectId = config.ConnectId;

    /// <summary>A handler whose connections go the way the routes say, which is through the tunnel; fresh for each probe.</summary>
    public HttpMessageHandler ThroughTunnel() => new SocketsHttpHandler { PooledConnectionLifetime = TimeSpan.Zero, UseProxy = false };

    /// <summary>A handler whose connections leave outside the tunnel (<see cref="DirectRelay"/>).</summary>
    private static HttpMessageHandler Direct() => new SocketsHttpHandler
    {
        PooledConnectionLifetime = TimeSpan.Zero, UseProxy = false,
        ConnectCallback = (context, cancel) => DirectRelay.ConnectAsync(context.DnsEndPoint.Host, context.DnsEndPoint.Port, cancel),
    };

    /// <summary>The probe for one node, with the network the tunnel's credentials name.</summary>
    public Uri PingUrl(string? node) => config.PingUrl(node, network());

    /// <summary>The plain probe: whether anything answers through the tunnel.</summary>
    public Uri ProbeUrl => config.PingUrl(null);

    /// <summary>One probe: Failed without an answer in time, Move where the answer asks to move, else Ok.</summary>
    public static async Task<ProbeResult> Ping(HttpMessageHandler handler, Uri url, double timeoutSeconds, CancellationToken cancel)
    {
        using var http = new HttpClient(handler, disposeHandler: true) { Timeout = Timeout.InfiniteTimeSpan };
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        deadline.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
        try
        {
            using var answer = await http.GetAsync(url, deadline.Token).ConfigureAwait(false);
            var body = await answer.Content.ReadAsStringAsync(deadline.Token).ConfigureAwait(false);
            return ProbeHealth.SaysMove(body) ? ProbeResult.Move : ProbeResult.Ok;
        }
        catch (Exception e) when (e is HttpRequestException or IOException || (e is OperationCanceledException && !cancel.IsCancellationRequested))
        {
            return ProbeResult.Failed;
        }
    }

    /// <summary>Whether the probe got an answer at all.</summary>
    public static async Task<bool> Ok(HttpMessageHandler handler, Uri url, double timeoutSeconds, CancellationToken cancel)
        => await Ping(handler, url, timeoutSeconds, cancel).ConfigureAwait(false) != ProbeResult.Failed;

    public bool CanFailover => true;

    public Task<bool> InternetReachableAsync(CancellationToken cancel) => Ok(Direct(), ProbeUrl, DirectTimeout.TotalSeconds, cancel);

    public async Task<FailoverCredentials> RequestCredentialsAsync(IReadOnlyList<string> exclude, CancellationToken cancel)
    {
        using var answer = await PostAsync("api/failover", config.CredentialsBody(exclude, connectId), cancel).ConfigureAwait(false);
        answer.EnsureSuccessStatusCode();
        var credentials = FailoverCredentials.From(await answer.Content.ReadFromJsonAsync<JsonNode>(cancel).ConfigureAwait(false))
            ?? throw new HttpRequestException("failover: the answer carries no credentials");
        if (credentials.ConnectId is { } minted) connectId = minted;
        return credentials;
    }

    public void Report(AttemptReport attempt) => Send("api/attempt", config.AttemptBody(attempt, connectId));

    /// <summary>The connection's report, final with the reason it ended.</summary>
    public void Report(ConnectionReport report, string endReason) => Send("api/report", report.ToJson(config, endReason));

    /// <summary>Posts in the background; a report that does not arrive is only logged.</summary>
    private void Send(string path, JsonObject body) => _ = Task.Run(async () =>
    {
        try
        {
            using var answer = await PostAsync(path, body, CancellationToken.None).ConfigureAwait(false);
            if (!answer.IsSuccessStatusCode) Machine.Log($"[api] {path}: {(int)answer.StatusCode}");
        }
        catch (Exception e) when (e is HttpRequestException or IOException or OperationCanceledException)
        {
            Machine.Log($"[api] {path}: {e.Message}");
        }
    });

    private async Task<HttpResponseMessage> PostAsync(string path, JsonObject body, CancellationToken cancel)
    {
        using var http = new HttpClient(Direct(), disposeHandler: true) { Timeout = DirectTimeout };
        using var request = new HttpRequestMessage(HttpMethod.Post, config.Url(path)) { Content = JsonContent.Create(body) };
        if (config.Token is { } token) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return await http.SendAsync(request, cancel).ConfigureAwait(false);
    }
}
