using Garsator.Core.Tunnel;

namespace TelbeLix.Drivers;

/// <summary>What the controller needs of every tunnel, whatever engine carries it.</summary>
internal interface ITunnelDriver
{
    /// <summary>The network the credentials name, for the watchdog's probe; null when they name none.</summary>
    string? Network { get; }

    /// <summary>The tunnel ended by itself, with why.</summary>
    event Action<string>? Died;

    /// <summary>Brings the tunnel up; the node it reached, as <c>address:port</c>.</summary>
    Task<string> StartAsync(ConnectRequest request, CancellationToken cancel);

    /// <summary>Takes down the tunnel and all it set up.</summary>
    Task StopAsync();

    /// <summary>The machine's routes changed under the tunnel.</summary>
    Task NetworkChangedAsync();
}
