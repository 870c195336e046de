using System.Text.Json.Nodes;

namespace Garsator.Core.Updates;

/// Pure description of the update entry's state.
public sealed record UpdateState(UpdateStatus Status, Version? Version = null) {
  /// <summary>
  /// Shared default carrying no version.
  /// </summary>
  public static readonly UpdateState Idle = new(UpdateStatus.Idle);

  /// What the update page is fed; `version` is only present when known.
  public JsonObject ToPage() {
    // Status is the lowercased enum name, e.g. Idle becomes "idle".
    var page = new JsonObject {
      ["status"] = Status.ToString().ToLowerInvariant()
    };
    // ToString(3) throws for a version with fewer than three components.
    if (Version is not null)
      page["version"] = Version.ToString(3); // MAJOR.MINOR.BUILD with revision stripped
    return page;
  }

  /// The update page may only send a small set of actions.
  /// Unknown/garbage payloads return null so the caller no-ops.
  public static string? Action(JsonNode? payload) => payload is JsonObject o
    && o["action"] is JsonValue v && v.TryGetValue<string>(out var action)
    && action is "status" or "check" or "install" ? action : null;
}
