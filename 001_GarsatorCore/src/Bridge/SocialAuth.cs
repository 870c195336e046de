using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Web;

namespace Garsator.Core.Bridge;

/// Request a page makes to the host, parsed.
public abstract record AuthRequest
{
    public const string Apple = "apple";
    public const string Google = "google";

    /// a failure envelope to send back to the page as-is.
    public sealed record Refuse(JsonObject Reply) : AuthRequest;

    /// nothing to say to the page.
    public sealed record Ignore(string Reason) : AuthRequest;

    /// start sign-in with the given provider.
    public sealed record Begin(string Provider, string Nonce) : AuthRequest;

    public static AuthRequest Parse(JsonNode? payload)
    {
        // Ignore sends nothing back, so a stray or malformed message gets no reply; Refuse is used
        // only once the action is "start".
        if (payload is not JsonObject o)
            return new Ignore("payload is not an object");

        if (Text(o["action"]) is not "start")
            return new Ignore($"unknown action '{Text(o["action"])}'");

        // A missing provider becomes "" so the refusal envelope still carries a string provider.
        var provider = Text(o["provider"]) ?? "";
        if (provider is not (Apple or Google))
            return new Refuse(SocialAuth.Error(provider, "failed", "unknown provider"));

        var nonce = Text(o["nonce"]);
        // The nonce must be 16 to 256 characters inclusive; a non-string nonce reads as null and
        // is refused.
        if (nonce is null or { Length: < 16 or > 256 })
            return new Refuse(SocialAuth.Error(provider, "failed", "bad nonce"));

        return new Begin(provider, nonce);
    }

    /// <summary>
    /// Only JSON strings count; numbers, booleans and objects read as null.
    /// </summary>
    private static string? Text(JsonNode? n) => n is JsonValue v && v.TryGetValue(out string? s) ? s : null;
}

/// Envelopes the host sends back to the page:
///
///     {provider, id_token}
///     {provider, error:"cancelled"|"failed", message}
public static class SocialAuth
{
    public static readonly TimeSpan Timeout = TimeSpan.FromMinutes(2);

    public static JsonObject Token(string provider, string idToken,
        string? code = null, string? name = null, string? email = null)
    {
        // id_token is always present; the optional fields are left out when null or empty, so the
        // page never sees an empty string.
        var o = new JsonObject { ["provider"] = provider, ["id_token"] = idToken };
        if (!string.IsNullOrEmpty(code)) o["authorization_code"] = code;
        if (!string.IsNullOrEmpty(name)) o["name"] = name;
        if (!string.IsNullOrEmpty(email)) o["email"] = email;
        return o;
    }

    public static JsonObject Error(string provider, string error, string? message = null)
    {
        var o = new JsonObject { ["provider"] = provider, ["error"] = error };
        // Unlike Token, an empty message is kept; only null is left out.
        if (message is not null) o["message"] = message;
        return o;
    }

    /// Malformed JSON means no provider is enabled.
    public static bool Enabled(string providersJson, string provider)
    {
        try
        {
            // Only a JSON boolean true enables; "true" or 1 do not. A root that is not an object
            // makes the indexer throw InvalidOperationException, caught below.
            return JsonNode.Parse(providersJson)?[provider]?["enabled"] is JsonValue v
                && v.TryGetValue(out bool b) && b;
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException)
        {
            return false;
        }
    }

    /// lowercase hex SHA-256 of the UTF-8 text
    public static string Sha256Hex(string text)
        => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    /// <summary>
    /// Example: 48 bytes give 64 base64 characters and no padding; 32 bytes give 44, trimmed to 43.
    /// </summary>
    public static string Base64Url(ReadOnlySpan<byte> data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// 64 chars when bytes = 48
    public static string RandomUrlSafe(int bytes) =>
        Base64Url(System.Security.Cryptography.RandomNumberGenerator.GetBytes(bytes));

    /// RFC 7636 S256
    public static string CodeChallenge(string verifier) =>
        Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));

    /// constant time, since the expected value is secret-adjacent
    public static bool SameState(string? got, string expected) =>
        got is not null
        && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(got), Encoding.UTF8.GetBytes(expected));

    /// a provider's word without control characters, cut to 64 characters
    public static string Word(string text)
    {
        // Control characters are dropped before the 64-character cut, so they never use up the
        // limit; an empty result becomes "?".
        var word = new string(text.Where(c => !char.IsControl(c)).Take(64).ToArray());
        return word.Length > 0 ? word : "?";
    }

    /// <summary>
    /// Keys and values are percent-encoded, so "openid email profile" goes out as
    /// openid%20email%20profile.
    /// </summary>
    internal static string Query(IEnumerable<KeyValuePair<string, string>> items) =>
        string.Join("&", items.Select(kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value)));

    internal static Dictionary<string, string> ParseQuery(string query)
    {
        // Percent escapes are decoded and '+' reads as a space.
        var nv = HttpUtility.ParseQueryString(query);
        var d = new Dictionary<string, string>(StringComparer.Ordinal);
        // A part without '=' is filed under a null key and skipped here.
        foreach (var k in nv.AllKeys)
            if (k is not null)
            {
                var vals = nv.GetValues(k);
                // A repeated key keeps only its first value.
                if (vals is { Length: >= 1 }) d[k] = vals[0];
            }
        return d;
    }

    /// a cancel or access_denied from the provider is "cancelled", anything else "failed"
    internal static JsonObject ProviderError(string provider, string error) =>
        Error(provider,
            error.Contains("cancel", StringComparison.Ordinal) || error == "access_denied" ? "cancelled" : "failed",
            Word(error));
}

/// Credentials resolved after the page moved on, or when the page or host can no longer
/// take them, are discarded.
public sealed class AuthReplyGate
{
    private int generation;

    /// <summary>
    /// Tickets taken before this call no longer match.
    /// </summary>
    public void NewDocument() { generation++; }
    public int Ticket => generation;

    /// <summary>
    /// All three must hold; a ticket from an earlier document fails even when the page and host are
    /// ready.
    /// </summary>
    public bool MayDeliver(int ticket, bool pageReady, bool hostMaySignIn)
        => ticket == generation && pageReady && hostMaySignIn;
}

/// Google for Desktop: loopback receiver, PKCE (RFC 7636), `authorization_code` exchanged
/// in the host, `id_token` returned.
public static class GoogleDesktopFlow
{
    public static readonly Uri AuthorizeEndpoint = new("https://accounts.google.com/o/oauth2/v2/auth");
    public static readonly Uri TokenEndpoint = new("https://oauth2.googleapis.com/token");

    public static Uri AuthorizeUrl(string clientId, string redirectUri,
        string codeChallenge, string state, string hashedNonce) =>
        new($"{AuthorizeEndpoint}?{SocialAuth.Query(new KeyValuePair<string, string>[]
        {
            new("client_id", clientId),
            new("redirect_uri", redirectUri),
            new("response_type", "code"),
            new("scope", "openid email profile"),
            new("code_challenge", codeChallenge),
            new("code_challenge_method", "S256"),
            new("state", state),
            new("nonce", hashedNonce),
            new("prompt", "select_account"),
        })}");

    /// second leg of the installed-app flow; a client without a secret leaves it out
    public static Dictionary<string, string> TokenForm(string clientId, string? clientSecret,
        string code, string verifier, string redirectUri)
    {
        var form = new Dictionary<string, string>
        {
            ["grant_type"] = "authorization_code",
            ["code"] = code,
            ["code_verifier"] = verifier,
            ["client_id"] = clientId,
            ["redirect_uri"] = redirectUri,
        };
        // An empty secret counts as none.
        if (!string.IsNullOrEmpty(clientSecret)) form["client_secret"] = clientSecret;
        return form;
    }

    /// the query of `GET /?... HTTP/1.x` carrying a state; anything else is null
    public static Dictionary<string, string>? ParseRedirect(string requestHead)
    {
        // Only the request line counts, and it must split on single spaces into exactly three
        // parts.
        var line = requestHead.Split("\r\n", 2)[0].Split(' ');
        if (line is not [var verb, var target, var http]
            || verb != "GET" || !http.StartsWith("HTTP/1.", StringComparison.Ordinal))
            return null;
        var q = target.IndexOf('?');
        // Only the root path with a query is accepted; "/callback?x" or a bare "/" is not.
        if (q < 0 || target[..q] != "/") return null;
        var query = SocialAuth.ParseQuery(target[(q + 1)..]);
        // A request without a state yields null.
        return query.ContainsKey("state") ? query : null;
    }

    /// the host's verdict on a redirect: the code to exchange, or the envelope to say now.
    /// A wrong state fails closed; an error is reported even when a code arrives with it.
    public static (string? Code, JsonObject? Failure) Interpret(
        IReadOnlyDictionary<string, string> query, string expectedState)
    {
        // State is checked first, so an error or code on a redirect with the wrong state is
        // reported only as a state mismatch.
        if (!SocialAuth.SameState(query.GetValueOrDefault("state"), expectedState))
            return (null, SocialAuth.Error("google", "failed", "state mismatch"));
        // An error wins over a code sent with it.
        if (query.TryGetValue("error", out var e))
            return (null, SocialAuth.ProviderError("google", e));
        if (!query.TryGetValue("code", out var code) || code.Length == 0)
            return (null, SocialAuth.Error("google", "failed", "no code"));
        return (code, null);
    }

    /// Google's answer to the code exchange, as the page hears it
    public static JsonObject TokenReply(int status, string body)
    {
        JsonObject? doc = null;
        // A malformed or non-object body leaves doc null and falls through to a failure.
        try { doc = JsonNode.Parse(body) as JsonObject; } catch (JsonException) { }

        // Needs both status 200 and a non-empty string id_token; a 200 without one is a failure.
        if (status == 200 && doc?["id_token"] is JsonValue v
            && v.TryGetValue(out string? token) && token.Length > 0)
            return SocialAuth.Token("google", token);

        // Example: a 400 whose body has no string error gives "token exchange 400".
        var why = doc?["error"] is JsonValue ev && ev.TryGetValue(out string? es)
            ? SocialAuth.Word(es)
            : $"token exchange {status}";
        return SocialAuth.Error("google", "failed", why);
    }
}

/// Apple on the web: response_mode=form_post to a redirect on the page's own origin; the
/// hand-back is read from the fragment of the page the browser lands on afterwards.
public static class AppleWebFlow
{
    public static readonly Uri AuthorizeEndpoint = new("https://appleid.apple.com/auth/authorize");

    public sealed record Config(string ServicesId, Uri RedirectUri);

    /// null when absent, disabled, incomplete, or when the RedirectUri's origin differs from the page's
    public static Config? ParseConfig(string providersJson, Uri origin)
    {
        try
        {
            if (JsonNode.Parse(providersJson)?["apple"] is not JsonObject a) return null;
            if (a["enabled"] is not JsonValue ev || !ev.TryGetValue(out bool en) || !en) return null;
            if (a["servicesId"] is not JsonValue sv || !sv.TryGetValue(out string? sid) || sid.Length == 0) return null;
            // The redirect must parse as an absolute URI.
            if (a["redirectUri"] is not JsonValue rv || !rv.TryGetValue(out string? ru)
                || !Uri.TryCreate(ru, UriKind.Absolute, out var red)) return null;
            // Scheme, host and port must match the page's, ignoring case; otherwise the whole
            // config is null.
            return SameOrigin(red, origin) ? new Config(sid, red) : null;
        }
        catch (JsonException) { return null; }
    }

    public static Uri AuthorizeUrl(Config cfg, string state, string hashedNonce) =>
        new($"{AuthorizeEndpoint}?{SocialAuth.Query(new KeyValuePair<string, string>[]
        {
            new("client_id", cfg.ServicesId),
            new("redirect_uri", cfg.RedirectUri.ToString()),
            new("response_type", "code id_token"),
            new("response_mode", "form_post"),
            new("scope", "name email"),
            new("state", state),
            new("nonce", hashedNonce),
        })}");

    /// true once the browser has left the redirect path for another page on its origin
    public static bool IsReturn(Uri target, Config cfg) =>
        SameOrigin(target, cfg.RedirectUri) && target.AbsolutePath != cfg.RedirectUri.AbsolutePath;

    /// Apple's own sign-in hosts over https, and the redirect path itself
    public static bool MayLoad(Uri target, Config cfg) =>
        target.Scheme == Uri.UriSchemeHttps
            && (target.Host.ToLowerInvariant() is "appleid.apple.com" or "idmsa.apple.com")
        || SameOrigin(target, cfg.RedirectUri) && target.AbsolutePath == cfg.RedirectUri.AbsolutePath;

    /// the fragment read off the landing navigation
    public static JsonObject Interpret(Uri target, string expectedState)
    {
        // A missing fragment parses to no keys and fails the state check.
        var q = SocialAuth.ParseQuery(target.Fragment.TrimStart('#'));
        if (!SocialAuth.SameState(q.GetValueOrDefault("state"), expectedState))
            return SocialAuth.Error("apple", "failed", "state mismatch");
        if (q.TryGetValue("error", out var e))
            return SocialAuth.ProviderError("apple", e);
        if (!q.TryGetValue("id_token", out var token) || token.Length == 0)
            return SocialAuth.Error("apple", "failed", "no token");

        string? name = null, email = null;
        try
        {
            // A missing or malformed user value only drops name and email; the token is still
            // returned.
            if (q.TryGetValue("user", out var user)
                && JsonNode.Parse(user) is JsonObject u)
            {
                var n = u["name"] as JsonObject;
                // Names are trimmed and blanks dropped: " Ann " and "" give "Ann"; none at all
                // gives "", which Token leaves out.
                name = string.Join(" ", new[] { n?["firstName"], n?["lastName"] }
                    .Select(x => x is JsonValue v && v.TryGetValue(out string? s) ? s.Trim() : "")
                    .Where(s => s.Length > 0));
                if (u["email"] is JsonValue ev && ev.TryGetValue(out string? address)) email = address;
            }
        }
        catch (JsonException) { }
        // The code is optional; Token omits it when absent.
        return SocialAuth.Token("apple", token, q.GetValueOrDefault("code"), name, email);
    }

    private static bool SameOrigin(Uri a, Uri b) =>
        Uri.Compare(a, b, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0;
}
