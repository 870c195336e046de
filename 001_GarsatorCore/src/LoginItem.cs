using System.Text.Json.Nodes;

namespace Garsator.Core;

/// <summary>
/// The one rule both the login item and its look-alikes obey: it must launch GARSATOR at
/// login, and a disabled one is not a startup item at all.
///
/// Policy, no OS. AppHost supplies the keys and the shell verb; this class holds the
/// truth and nothing else.
/// </summary>
public static class LoginItem
{
    /// <summary>
    /// Both keys hold a value named by Name; IsOn needs the string under the first and reads only
    /// the first byte of the record under the second.
    /// </summary>
    public const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// Only byte 0 of this record matters; an empty or non-binary value counts as not disabled.
    /// </summary>
    public const string ApprovedKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";

    /// <summary>The value name under both keys.</summary>
    public const string Name = "GARSATOR";

    /// <summary>The one URL every "manage startup" link opens.</summary>
    public const string StartupApps = "ms-settings:startupapps";

    /// <summary>
    /// HKCU\Run holds one string: an unquoted command drags whatever follows in as arguments,
    /// and plenty of people's paths hold a space.
    /// </summary>
    public static string Command(string exe) => $"\"{exe}\"";

    /// <summary>
    /// On unless someone switched it off. A value missing from <c>StartupApproved</c> is
    /// on: that key is touched only by Task Manager and Settings, and is absent on a
    /// machine that has not been told there is a choice.
    /// </summary>
    /// <remarks>
    /// The first byte of the <c>StartupApproved</c> record says whether to run the item,
    /// and it is the real test: its presence means nothing on its own. Bit 0 of that byte
    /// is the disabled bit on every record kind the shell defines.
    /// </remarks>
    public static bool IsOn(object? run, object? approved, string exe)
        => run is string value
           && string.Equals(value, Command(exe), StringComparison.OrdinalIgnoreCase)
           && (approved is not byte[] { Length: > 0 } record || (record[0] & 1) != 1);

    /// <summary>
    /// The desired state out of one <c>{ "action": "set", "on": bool }</c> message, or
    /// <c>null</c> when it is not one.
    /// </summary>
    public static bool? Set(JsonNode? payload)
        => payload is JsonObject { } msg
           && (msg["action"] as JsonValue) is { } a && a.TryGetValue(out string? action)
           && action == "set"
           && (msg["on"] as JsonValue) is { } o && o.TryGetValue(out bool on) ? on : null;

    /// <summary>True when this is the message with which the user points at the shell.</summary>
    public static bool Open(JsonNode? payload)
        => payload is JsonObject { } msg
           && (msg["action"] as JsonValue) is { } a && a.TryGetValue(out string? action)
           && action == "open";
}
