namespace TelbeLix.Drivers;

internal sealed partial class AmneziaWgDriver
{
    /// <summary>What a crashed run left: the tunnel service, the host route active.json names, and
    /// the conf. Without a record only a leftover service is looked for.</summary>
    public static async Task CleanUpAfterCrash()
    {
        await StopService(ServiceName).ConfigureAwait(false);
        if (!File.Exists(ActiveFile)) return;
        await XrayDriver.UndoHostRoute(ActiveFile).ConfigureAwait(false);
        Forget();
    }
}
