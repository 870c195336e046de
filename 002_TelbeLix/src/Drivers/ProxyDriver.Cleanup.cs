namespace TelbeLix.Drivers;

internal sealed partial class ProxyDriver
{
    /// <summary>What a crashed run left: the host route active.json names, the leak blocks, the
    /// configs and the kind file.</summary>
    public static Task CleanUpAfterCrash() =>
        XrayDriver.CleanUpAfterCrash(ActiveFile, KindFile, XrayConfig, HysteriaConfig);
}
