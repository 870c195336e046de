using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garsator.Core.Tunnel;

/// <summary>Service and GUI exchange newline-delimited JSON over the named pipe.</summary>
public static class PipeProtocol
{
    /// <summary>The pipe's name.</summary>
    public const string PipeName = "GarsatorTunnel";

    /// <summary>The most a reader buffers without finding a line's end.</summary>
    public const int MaxLine = 65536;

    /// <summary>One message's JSON, as a full line, written under writeLock.</summary>
    public static async Task WriteAsync(Stream stream, JsonObject message, SemaphoreSlim writeLock, CancellationToken cancel)
    {
        // The message is encoded before the lock is taken, so the lock is held only for the write
        // and the flush.
        var bytes = System.Text.Encoding.UTF8.GetBytes(message.ToJsonString() + "\n");
        await writeLock.WaitAsync(cancel).ConfigureAwait(false);
        // Writing and flushing under one lock keeps concurrent messages from interleaving within a
        // line.
        try { await stream.WriteAsync(bytes, cancel).ConfigureAwait(false); await stream.FlushAsync(cancel).ConfigureAwait(false); }
        finally { writeLock.Release(); }
    }

    /// <summary>Null at EOF, with no partial line. A line that isn't a JSON object reads as an empty one.
    /// Lines over MaxLine are a protocol fault.</summary>
    public static async Task<JsonObject?> ReadAsync(Stream stream, byte[] buffer, MemoryStream line, CancellationToken cancel)
    {
        while (true)
        {
            // A complete line already buffered from an earlier read is returned before the stream
            // is read again.
            var full = TakeLine(line);
            if (full != null)
            {
                // Malformed or non-object lines become an empty object rather than ending the
                // connection.
                try { return JsonNode.Parse(full) as JsonObject ?? new JsonObject(); }
                catch (JsonException) { return new JsonObject(); }
            }
            var n = await stream.ReadAsync(buffer, cancel).ConfigureAwait(false);
            // At EOF any unterminated partial line is dropped.
            if (n == 0) return null;
            line.Write(buffer, 0, n);
            // The check fires only while no newline is buffered. A long buffer that still holds a
            // complete line is let through, so that line can be taken first.
            if (line.Length > MaxLine && Array.IndexOf(line.GetBuffer(), (byte)'\n', 0, (int)line.Length) < 0)
                throw new InvalidDataException("pipe: line too long");
        }
    }

    /// <summary>The first line in the buffer, removed from it; null while no full line is there.</summary>
    private static string? TakeLine(MemoryStream line)
    {
        var buf = line.GetBuffer();
        var nl = Array.IndexOf(buf, (byte)'\n', 0, (int)line.Length);
        if (nl < 0) return null;
        var text = System.Text.Encoding.UTF8.GetString(buf, 0, nl);
        var rest = (int)line.Length - nl - 1;
        // The bytes after the newline are moved to the front, so the next line starts at offset 0.
        Buffer.BlockCopy(buf, nl + 1, buf, 0, rest);
        line.SetLength(rest);
        return text;
    }

    public static JsonObject StateEvent(TunnelState s) => new() { ["event"] = "state", ["state"] = s.ToJson() };
}
