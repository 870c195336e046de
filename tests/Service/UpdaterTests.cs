/*
 * Serves a feed and an installer from LoopbackHttp and has Updater fetch them. It checks that each
 * mismatch gets its own error and that no installer path is returned. The cases are ordered so
 * that each one passes the checks before it: version, then size, then SHA-512, then signature.
 */
using System.Security.Cryptography;
using Garsator.Tests.Support;
using TelbeLix;

namespace Garsator.Tests.Service;

public class UpdaterTests
{
    private const string Installer = "GARSATOR Setup 2.1.0.exe";

    /// <summary>
    /// The closing quotes set the indent that is stripped, so the YAML keeps its nesting. Every
    /// feed here carries the same 70-byte signature.
    /// </summary>
    private static string Feed(byte[] sha512, long size) => $"""
        version: 2.1.0
        files:
          - url: {Installer}
            sha512: {Convert.ToBase64String(sha512)}
            size: {size}
        signature: {Convert.ToBase64String(new byte[70])}
        """;

    private static async Task<string?> Fetch(string feed, byte[] installer, Version wanted)
    {
        // Only latest.yml and the escaped installer name under /publish/ are served; anything else
        // gets 404.
        using var server = new LoopbackHttp(request => request.Url!.AbsolutePath.EndsWith("latest.yml")
            ? LoopbackHttp.Text(200, feed)
            : request.Url.AbsolutePath == "/publish/" + Uri.EscapeDataString(Installer) ? (200, installer) : LoopbackHttp.Text(404, ""));
        // The feed URI sits under publish/, so the installer is fetched from that same folder.
        var (error, path) = await new Updater(new Uri(server.Base, "publish/latest.yml")).FetchAsync(wanted, default);
        Assert.Null(path);
        return error;
    }

    [Fact]
    public async Task AnUpdateIsRefusedUnlessTheFeedOffersItsVersionAndTheInstallerMatches()
    {
        // This is 1 MiB of random bytes, so the size message reads 1048576.
        var installer = RandomNumberGenerator.GetBytes(1_048_576);
        var sha512 = SHA512.HashData(installer);

        Assert.Equal("update: the feed offers 2.1.0, not 2.2.0", await Fetch(Feed(sha512, installer.Length), installer, new Version(2, 2, 0)));
        Assert.Equal("update: the installer is 1048576 bytes, the feed says 1048577",
            await Fetch(Feed(sha512, installer.Length + 1), installer, new Version(2, 1, 0)));
        Assert.Equal("update: the installer's SHA-512 is not the feed's",
            await Fetch(Feed(SHA512.HashData(new byte[1]), installer.Length), installer, new Version(2, 1, 0)));
        // Right size and digest, but the feed's signature is not the publisher's.
        Assert.Equal("update: the feed's signature does not hold for this installer",
            await Fetch(Feed(sha512, installer.Length), installer, new Version(2, 1, 0)));
    }
}
