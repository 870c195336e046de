/*
 * Parses failover settings from a JSON object and builds the service request URLs and bodies from
 * them. From returns null instead of throwing when a required value is missing, empty or invalid.
 * A non-null instance therefore has an absolute HTTPS ApiBase whose host passed
 * Hosts.IsFetchAllowed, along with non-empty install, city, protocol and connect IDs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Garsator.Core.Bridge;

namespace Garsator.Core.Watchdog;

/// <summary>
/// Failover settings, validated on read, with the service URLs and
/// request bodies built from them.
/// </summary>
public sealed class FailoverConfig
{
    public required Uri ApiBase { get; init; }
    public required string InstallId { get; init; }
    public string? Token { get; init; }
    public required string CityId { get; init; }
    public required string Protocol { get; init; }
    public required string ConnectId { get; init; }
    public string? AppVersion { get; init; }

    public static FailoverConfig? From(JsonObject? o)
    {
        if (o is null) return null;
        var baseUrl = Str(o, "apiBase");
        if (baseUrl is null) return null;
        // Without the trailing slash, Url would resolve relative paths against the parent segment
        // and drop the last part of the base path.
        if (!baseUrl.EndsWith('/')) baseUrl += "/";
        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var api) ||
            api.Scheme != Uri.UriSchemeHttps || !Hosts.IsFetchAllowed(api.Host, devBuild: false)) return null;
        var install = Str(o, "installId");
        var city = Str(o, "cityId");
        var protocol = Str(o, "protocol");
        var connect = Str(o, "connectId");
        if (install is not { Length: > 0 } || city is not { Length: > 0 } ||
            protocol is not { Length: > 0 } || connect is not { Length: > 0 }) return null;
        // An empty token is stored as null, while AppVersion is kept exactly as read, even when it
        // is empty.
        var token = Str(o, "token");
        // Protocol is upper-cased so that lower-case input matches the upper-case cases in
        // ConnectionReport.ToJson.
        return new FailoverConfig
        {
            ApiBase = api, InstallId = install, Token = token is { Length: > 0 } ? token : null,
            CityId = city, Protocol = protocol.ToUpperInvariant(), ConnectId = connect,
            AppVersion = Str(o, "appVersion"),
        };
    }

    public Uri Url(string path) => new(ApiBase, path);

    /// <summary>
    /// The network parameter is added only when a node is given, and both values are URL-escaped.
    /// </summary>
    public Uri PingUrl(string? node, string? network = null) =>
        Url(node is null ? "api/ping"
            : network is null ? "api/ping?node=" + Uri.EscapeDataString(node)
            : "api/ping?node=" + Uri.EscapeDataString(node) + "&network=" + Uri.EscapeDataString(network));

    /// <summary>
    /// The connectId argument is sent instead of the ConnectId property, so each caller chooses
    /// which ID a request carries.
    /// </summary>
    public JsonObject CredentialsBody(IEnumerable<string> exclude, string connectId)
    {
        var body = new JsonObject
        {
            ["installId"] = InstallId, ["cityId"] = CityId, ["protocol"] = Protocol,
            ["exclude"] = new JsonArray([.. exclude.Select(e => (JsonNode)JsonValue.Create(e)!)]),
            ["connectId"] = connectId, ["platform"] = "windows",
        };
        if (AppVersion is not null) body["appVersion"] = AppVersion;
        return body;
    }

    public JsonObject AttemptBody(AttemptReport a, string connectId)
    {
        var body = new JsonObject
        {
            ["connectId"] = connectId, ["installId"] = InstallId, ["address"] = a.Address,
            ["stage"] = a.Stage, ["outcome"] = a.Ok ? "ok" : "fail",
            ["cityId"] = CityId, ["protocol"] = Protocol, ["platform"] = "windows",
        };
        // error, ms and appVersion are omitted when they are absent.
        if (a.Error is not null) body["error"] = a.Error;
        if (a.Ms is { } ms) body["ms"] = ms;
        if (AppVersion is not null) body["appVersion"] = AppVersion;
        return body;
    }

    /// <summary>
    /// Returns null when the key is missing or holds a non-string value, such as a number.
    /// </summary>
    private static string? Str(JsonObject o, string key) => o[key] is JsonValue v && v.TryGetValue(out string? s) ? s : null;
}
