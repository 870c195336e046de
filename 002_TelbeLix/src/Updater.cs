using System.Security.Cryptography;
using Garsator.Core.Updates;

namespace TelbeLix;

/// <summary>
/// Takes an update the app asked for: the feed must offer that version, and the installer it
/// names must have the feed's size and SHA-512, the feed's signature over them, and an
/// Authenticode signature from <see cref="UpdateFeed.Publisher"/> before it runs.
/// </summary>
internal sealed class Updater(Uri feed)
{
    /// <summary>The checked installer for <paramref name="wanted"/>, or why there is none.</summary>
    public async Task<(string? Error, string? Installer)> FetchAsync(Version wanted, CancellationToken cancel)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        string? path = null;
        try
        {
            using var answer = await http.GetAsync(feed, cancel).ConfigureAwait(false);
            if (UpdateFeed.IsNoFeed((int)answer.StatusCode)) return ("update: no update is published", null);
            if (!answer.IsSuccessStatusCode) return ($"update: the feed answered {(int)answer.StatusCode}", null);
            var info = UpdateFeed.Parse(await answer.Content.ReadAsStringAsync(cancel).ConfigureAwait(false));
            if (info is null) return ("update: the feed is unreadable", null);
            if (info.Version != wanted) return ($"update: the feed offers {info.Version}, not {wanted}", null);

            path = Path.Combine(Machine.Sub("update"), info.FileName);
            await using (var file = File.Create(path))
            await using (var body = await http.GetStreamAsync(UpdateFeed.InstallerUrl(feed, info), cancel).ConfigureAwait(false))
                await body.CopyToAsync(file, cancel).ConfigureAwait(false);
            var why = await Check(path, info, cancel).ConfigureAwait(false);
            if (why is null) return (null, path);
            File.Delete(path);
            return ("update: " + why, null);
        }
        // The client's own timeout is a cancel too: answered as a failure; the caller's cancel stays a cancel.
        catch (Exception e) when (e is HttpRequestException or IOException or UnauthorizedAccessException
                                  || (e is OperationCanceledException && !cancel.IsCancellationRequested))
        {
            if (path is not null) try { File.Delete(path); } catch (IOException) { }
            return ("update: " + e.Message, null);
        }
    }

    private static async Task<string?> Check(string path, UpdateInfo info, CancellationToken cancel)
    {
        var size = new FileInfo(path).Length;
        if (size != info.Size) return $"the installer is {size} bytes, the feed says {info.Size}";
        byte[] sha512;
        await using (var file = File.OpenRead(path))
            sha512 = await SHA512.HashDataAsync(file, cancel).ConfigureAwait(false);
        if (!CryptographicOperations.FixedTimeEquals(sha512, info.Sha512)) return "the installer's SHA-512 is not the feed's";
        if (!UpdateFeed.SignedBy(info, sha512)) return "the feed's signature does not hold for this installer";
        var (signed, why) = Authenticode.Check(path, UpdateFeed.Publisher);
        return signed ? null : why;
    }

    /// <summary>Runs the checked installer silently, then starts the shell again for the console
    /// user, with <c>--reconnect</c> and the protocol of the tunnel that was up.</summary>
    public static async Task<string?> RunAsync(string installer, string? reconnect)
    {
        var (code, output) = await Machine.Run(installer, "/S").ConfigureAwait(false);
        try { File.Delete(installer); } catch (IOException) { }
        if (code != 0) return $"update: the installer failed ({code}) {output}";
        Machine.Log($"[update] installed; the shell starts again{(reconnect is null ? "" : " to reconnect " + reconnect)}");
        UserSession.StartForConsoleUser(Path.Combine(Machine.InstallFolder, "GARSATOR.exe"), reconnect is null ? null : "--reconnect " + reconnect);
        return null;
    }
}
