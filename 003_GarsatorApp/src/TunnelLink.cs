using System.Text.Json.Nodes;
using Garsator.Core.Tunnel;

namespace Garsator.App;

/// <summary>The app's end of the service pipe: connected and subscribed while the service is there,
/// and connected again whenever the pipe goes away.</summary>
sealed class TunnelLink
{
    const string Unavailable = "vpn: tunnel service unavailable";

    TunnelPipeClient? client;

    public bool Available => client is not null;

    /// <summary>The service's last reported state; null before it has reported one.</summary>
    public TunnelState? State => client?.LastState;

    /// <summary>The service's state events, on the pipe's thread.</summary>
    public event Action<TunnelState>? StateChanged;

    /// <summary>A person asked for the tunnel to go down.</summary>
    public event Action? DisconnectAsked;

    /// <summary>Keeps the pipe open for the life of the app.</summary>
    public async Task RunAsync()
    {
        while (true)
        {
            var opened = await TunnelPipeClient.ConnectAsync(TimeSpan.FromSeconds(2));
            if (opened is null)
            {
                await Task.Delay(TimeSpan.FromSeconds(3));
                continue;
            }
            var closed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            opened.Closed += () => closed.TrySetResult();
            opened.StateChanged += state => StateChanged?.Invoke(state);
            client = opened;
            Shell.Log("[vpn] service connected");
            if (await opened.SubscribeAsync() is { } refused) Shell.Log($"[vpn] subscribe: {refused}");
            await closed.Task;
            client = null;
            await opened.DisposeAsync();
            Shell.Log("[vpn] service gone");
        }
    }

    /// <summary>Null once connected, else the credentials complaint or the service's verdict.</summary>
    public Task<string?> ConnectAsync(JsonObject payload) => client?.ConnectAsync(payload) ?? Task.FromResult<string?>(Unavailable);

    public Task<string?> DisconnectAsync()
    {
        DisconnectAsked?.Invoke();
        return client?.DisconnectAsync() ?? Task.FromResult<string?>(Unavailable);
    }

    /// <summary>Asks the service to install the given version; null once it is in.</summary>
    public Task<string?> UpdateAsync(Version version) => client?.UpdateAsync(version) ?? Task.FromResult<string?>(Unavailable);
}
