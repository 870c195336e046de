using System.Text.Json.Nodes;

namespace Garsator.Core.Bridge;

/// <summary>What the web app's <c>window.garsatorNative</c> object reports: the environment, version and build, the
/// <see cref="Platform"/> tag and the capability flags.</summary>
public sealed record NativeInfo(
    string Env,
    string AppVersion,
    string Build,
    bool Vpn,
    bool Updates = false,
    bool Background = false,
    bool LoginItem = false,
    bool Alerts = false,
    bool Xray = false,
    bool Hysteria2 = false,
    bool AmneziaWG = false)
{
    /// <summary>Platform tag the web app branches its behavioral <c>isMac</c> splits on.</summary>
    public const string Platform = "windows";

    /// <summary>The exact JSON object the <c>window.garsatorNative</c> carries, with its key names and order.</summary>
    public JsonObject ToJson()
    {
        // Keys are written in insertion order, so this layout is the order the page sees. The
        // fetch and auth flags are always true, and liveActivity, dock and store are always false.
        // localNetwork always mirrors Vpn rather than taking a value of its own.
        return new JsonObject
        {
            ["env"] = Env,
            ["platform"] = Platform,
            ["appVersion"] = AppVersion,
            ["build"] = Build,
            ["capabilities"] = new JsonObject
            {
                ["vpn"] = Vpn,
                ["liveActivity"] = false,
                ["fetch"] = true,
                ["dock"] = false,
                ["store"] = false,
                ["auth"] = true,
                ["localNetwork"] = Vpn,
                ["updates"] = Updates,
                ["background"] = Background,
                ["loginItem"] = LoginItem,
                ["alerts"] = Alerts,
                ["xray"] = Xray,
                ["hysteria2"] = Hysteria2,
                ["amneziawg"] = AmneziaWG,
            },
        };
    }
}
