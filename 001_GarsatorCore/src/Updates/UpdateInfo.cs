namespace Garsator.Core.Updates;

/// A parsed update feed entry — see `UpdateFeed`. `Sha512` is the 64-byte binary
/// digest (not hex); `Signature` is the decoded feed signature, or null when the
/// feed omits it — unsigned feeds are refused by the verifier.
/// Equality is REFERENCE equality for the byte[] members.
public sealed record UpdateInfo(Version Version, string FileName, byte[] Sha512, long Size, byte[]? Signature) {
  /// <summary>
  /// Strictly greater: the same version as current is not offered as an update.
  /// </summary>
  public bool IsNewerThan(Version current) => Version > current;
}
