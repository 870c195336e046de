using System.Security.Cryptography;
using System.Text;

namespace Garsator.Core.Updates;

/// Parses and authenticates the publisher-controlled UPDATE FEED.
///
/// The feed asserts ECDSA-P256-SHA256 over the exact installer file-basename plus
/// the base64 SHA-512.
///
/// Signed message:
///   UTF-8( FileName + "\n" + Convert.ToBase64String(Sha512Bytes) )
/// with NO trailing newline, the SubjectPublicKeyInfo base64, SHA256 +
/// Rfc3279DerSequence on the verify side. `Sha512Bytes` is the 64 RAW DECODED
/// digest (never the base64 text); `FileName` is the exact asset basename the
/// updater downloads.
public static class UpdateFeed {
  /// The published `latest.yml`.
  public const string FeedUrl =
    "https://garsator-updates.example/publish/win2/latest.yml";

  /// Publisher name.
  public const string Publisher = "PriviNix Inc.";

  /// Release SubjectPublicKeyInfo (base64 DER, 91 bytes, ECDSA P-256).
  public const string ReleaseKey =
    "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEIRIxXtUegw/kFpV4XYKZ9NZGMsPl9JIoSI0t5FUOr2CZv//50SPzfMPeyy2q+0CTi/RPNZvxA/me8faQ6fdmGQ==";

  /// Sane headroom only — never enforce an exact size.
  public const long MinInstallerBytes = 1_048_576;
  public const long MaxInstallerBytes = 419_430_400;

  /// <summary>
  /// Returns null rather than throwing on any missing, malformed or out-of-range field.
  /// </summary>
  public static UpdateInfo? Parse(string yaml) {
    if (string.IsNullOrWhiteSpace(yaml) || yaml.Length > 65_536) return null; // bound adversarial input
    string? version = null, url = null, hash = null, size = null, path = null, rootHash = null, signature = null;
    var inFiles = false;
    var assetFields = false;
    foreach (var raw in yaml.Split('\n')) {
      var line = raw.TrimEnd('\r');
      // Only whole-line comments are skipped; a trailing comment stays part of the value.
      if (line.Trim().Length == 0 || line.TrimStart().StartsWith('#')) continue;

      // Indexing is safe because blank lines were skipped above; any leading space or tab marks a
      // nested line.
      var top = !char.IsWhiteSpace(line[0]);
      var text = line.Trim();
      if (top) {
        // Any other top-level key closes the files block.
        inFiles = text == "files:";
        assetFields = false;
        string? value;
        if ((value = Value(text, "version")) != null) version = value;
        else if ((value = Value(text, "path")) != null) path = value;
        else if ((value = Value(text, "sha512")) != null) rootHash = value;
        else if ((value = Value(text, "signature")) != null) signature = value;
        continue;
      }
      if (!inFiles) continue;
      if (text.StartsWith("- ", StringComparison.Ordinal)) {
        if (url != null) {
          assetFields = false; // exactly one installer asset; never search past it
          continue;
        }
        assetFields = true;
        text = text[2..].TrimStart(); // keep the field specific: `- url:` is not top-level `url:`
        string? value;
        if ((value = Value(text, "url")) != null) url = value;
        continue;
      }
      if (!assetFields) continue;
      string? nested;
      // `??=` keeps the first occurrence, so a repeated key cannot override it.
      if ((nested = Value(text, "url")) != null) { url ??= nested; continue; }
      if ((nested = Value(text, "sha512")) != null) { hash ??= nested; continue; }
      if ((nested = Value(text, "size")) != null) { size ??= nested; continue; }
    }
    // files[0].url and files[0].sha512 fall back to the top-level path and sha512.
    url ??= path;
    // Size has no top-level fallback, so an entry without one is rejected below.
    hash ??= rootHash;

    var parsedVersion = ParseVersion(version);
    if (parsedVersion is null || url is null || hash is null) return null;
    // Accept ONLY the version-pinned canonical installer filename.
    var expectedInstaller = $"GARSATOR Setup {parsedVersion}.exe";
    // Ordinal exact match: for version 1.2.3 only "GARSATOR Setup 1.2.3.exe" passes, and absolute URLs
    // or paths fail.
    if (url != expectedInstaller) return null;

    byte[] digest;
    byte[]? sig;
    try {
      digest = Convert.FromBase64String(hash);
      // A missing signature is allowed here; SignedBy returns false for it.
      sig = signature is null ? null : Convert.FromBase64String(signature);
    } catch (FormatException) { return null; }
    if (digest.Length != SHA512.HashSizeInBytes) return null; // SHA-512 is exactly 64 raw bytes

    // Inclusive range of 1 MiB to 400 MiB; a missing or non-numeric size fails TryParse.
    if (!long.TryParse(size, out var length) || length < MinInstallerBytes || length > MaxInstallerBytes) return null;
    return new UpdateInfo(parsedVersion, expectedInstaller, digest, length, sig);
  }

  /// Feed signature over the exact installer filename + base64 SHA-512.
  public static bool SignedBy(UpdateInfo info, byte[] sha512, string publicKey = ReleaseKey) {
    if (info.Signature is null) return false;
    using var ecdsa = ECDsa.Create();
    ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
    // Must match the signed bytes exactly: e.g. "GARSATOR Setup 1.2.3.exe\n" followed by the
    // 88-character base64 of the 64-byte digest.
    var message = Encoding.UTF8.GetBytes(info.FileName + "\n" + Convert.ToBase64String(sha512));
    return ecdsa.VerifyData(message, info.Signature,
      HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
  }

  public static Version? ParseVersion(string? text) {
    if (text is null) return null;
    var core = text.Trim().Split('-', '+')[0];
    // the parsed form must be exactly MAJOR.MINOR.BUILD
    return Version.TryParse(core, out var v) && v.Build >= 0 && v.Revision < 0
      ? new Version(v.Major, v.Minor, v.Build) : null;
  }

  public static bool IsNoFeed(int httpStatus) =>
    httpStatus is 403 or 404; // a missing feed is "up to date", never an error UI

  /// Installer URL resolved relative to the feed URL.
  public static Uri InstallerUrl(Uri feed, UpdateInfo info) =>
    new(feed, Uri.EscapeDataString(info.FileName));

  /// `key: value` with optional single OR double quotes around the value — the key
  /// must be followed directly by ':' (`version` does not match `versionX`), and
  /// UNMATCHED surrounding quotes stay visible so corrupt fields fail validation.
  private static string? Value(string text, string key) {
    if (!text.StartsWith(key + ":", StringComparison.Ordinal)) return null;
    var value = text[(key.Length + 1)..].Trim();
    if (value.Length >= 2 && (value[0] == '\'' || value[0] == '"') && value[^1] == value[0])
      value = value[1..^1];
    // An empty value counts as no match, so the field stays unset.
    return value.Length == 0 ? null : value;
  }
}
