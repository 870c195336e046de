using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garsator.Core.Bridge;

/// <summary>
/// A message a page posted to the host over the bridge, decoded off the JSON
/// every platform encodes it in.
/// <para>
/// <see cref="Parse"/> never throws: a page controls its JSON, so anything that
/// does not fit one of the three shapes comes back as
/// <see cref="BridgeMessage.Malformed"/> for the caller to log and drop.
/// </para>
/// </summary>
public abstract record BridgeMessage
{
    public sealed record Native(string Name, JsonNode? Payload) : BridgeMessage;

    public sealed record Log(string Text) : BridgeMessage;

    /// <summary>A #RRGGBB theme colour the host paints its tab stack with.</summary>
    public sealed record Theme(byte R, byte G, byte B) : BridgeMessage
    {
        // Rec. 709 relative luminance over linearised channels, so the verdict
        // matches the eye instead of demanding the mid-grey a non-linear sum
        // would put the boundary at.
        public bool IsDark
        {
            get
            {
                // Example: #808080 linearises to about 0.216 per channel, so mid grey counts as
                // light; the weights sum to 1, so v runs 0 to 1.
                double v = 0.2126 * Linear(R) + 0.7152 * Linear(G) + 0.0722 * Linear(B);
                return v < 0.18;
            }
        }

        public string Hex => $"#{R:X2}{G:X2}{B:X2}";

        private static double Linear(byte c)
        {
            double s = c / 255.0;
            // This is the sRGB transfer curve. Channels at or below 0.04045 (byte 10 or less) take
            // the straight segment; the rest take the power curve.
            return s <= 0.04045 ? s / 12.92 : Math.Pow((s + 0.055) / 1.055, 2.4);
        }

        public static Theme? FromHex(string? hex)
        {
            // Only '#' plus exactly six characters gets past here. A non-hex digit such as
            // "#12345G" then fails TryParse, and six hex digits always fit a uint.
            if (hex is null || hex.Length != 7 || hex[0] != '#') return null;
            // Each byte cast keeps the low 8 bits. For "#1A2B3C", v is 0x1A2B3C, so R=0x1A, G=0x2B
            // and B=0x3C.
            return uint.TryParse(hex.AsSpan(1), System.Globalization.NumberStyles.AllowHexSpecifier,
                       null, out uint v)
                ? new Theme((byte)(v >> 16), (byte)(v >> 8), (byte)v)
                : null;
        }
    }

    public sealed record Malformed(string Reason) : BridgeMessage;

    public static BridgeMessage Parse(string webMessageAsJson)
    {
        JsonNode? root;
        try { root = JsonNode.Parse(webMessageAsJson); }
        catch (JsonException) { return new Malformed("not JSON"); }

        // The JSON literal null parses to a null root and lands here too.
        if (root is not JsonObject obj) return new Malformed("not an object");
        // A missing or non-string handler leaves null, which falls to default as "unknown handler
        // ''".
        string? handler = obj["handler"] is JsonValue hv && hv.TryGetValue(out string? h) ? h : null;

        switch (handler)
        {
            case "log":
            {
                JsonNode? body = obj["body"];
                // A string body is logged verbatim, any other body as its JSON text, and a missing
                // body as empty text.
                string text = body is JsonValue bv && bv.TryGetValue(out string? s)
                    ? s
                    : body?.ToJsonString() ?? "";
                return new Log(text);
            }
            case "native":
            {
                if (obj["body"] is not JsonObject body)
                    return new Malformed("native body is not an object");
                if (body["name"] is not JsonValue nv || !nv.TryGetValue(out string? name) || name.Length == 0)
                    return new Malformed("native message without a name");
                // Cloning gives a payload with no parent, detached from the parsed message tree.
                return new Native(name, body["payload"]?.DeepClone());
            }
            case "theme":
            {
                BridgeMessage? t = obj["body"] is JsonValue tv && tv.TryGetValue(out string? hex)
                    ? Theme.FromHex(hex)
                    : null;
                return t ?? new Malformed("theme is not a #RRGGBB colour");
            }
            default:
                return new Malformed($"unknown handler '{handler}'");
        }
    }
}
