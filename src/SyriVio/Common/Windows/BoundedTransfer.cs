/*
 * Caps how many bytes are read from an HTTP body or copied between streams, and hashes a file with
 * SHA-256. Both loops ask for one byte more than the remaining allowance once the cap is near. A
 * source that reaches the cap exactly then ends cleanly, and one that goes past it throws the
 * caller's exception without buffering the excess.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;

namespace SyriVio.Common.Windows;

internal static class BoundedTransfer
{
    internal static async Task<byte[]> ReadBodyAsync(
        HttpContent content,
        int limit,
        Func<Exception> invalidBody,
        Func<Exception>? oversizedHeader = null,
        CancellationToken cancellationToken = default)
    {
        if (limit < 1) throw new ArgumentOutOfRangeException(nameof(limit));
        // A declared length over the limit fails before any data is read; the loop below still
        // enforces the limit when the header is absent or understated.
        if (content.Headers.ContentLength is { } contentLength && contentLength > limit)
            throw (oversizedHeader ?? invalidBody)();

        await using var source = await content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var output = new MemoryStream();
        var buffer = new byte[Math.Min(limit, 8192)];
        while (true)
        {
            var remaining = limit - (int)output.Length;
            // Example with limit 10 and buffer 10: the first read asks for 10 bytes; after 10
            // arrive, remaining is 0 and the window is 1, so any further byte throws.
            var window = remaining >= buffer.Length ? buffer.Length : remaining + 1;
            var read = await source.ReadAsync(buffer.AsMemory(0, window), cancellationToken).ConfigureAwait(false);
            if (read == 0) break;
            if (read > remaining) throw invalidBody();
            output.Write(buffer, 0, read);
        }
        // An empty body counts as invalid, not as an empty result.
        if (output.Length == 0) throw invalidBody();
        return output.ToArray();
    }

    internal static async Task CopyUpToAsync(
        Stream source,
        Stream destination,
        long maximum,
        Func<Exception> limitExceeded,
        CancellationToken cancellationToken = default)
    {
        if (maximum < 0) throw new ArgumentOutOfRangeException(nameof(maximum));
        var buffer = new byte[1024 * 1024];
        long written = 0;
        while (true)
        {
            var remaining = maximum - written;
            // The cast is in range because this branch runs only when remaining is below the 1 MiB
            // buffer size.
            var window = remaining >= buffer.Length ? buffer.Length : (int)remaining + 1;
            var count = await source.ReadAsync(buffer.AsMemory(0, window), cancellationToken).ConfigureAwait(false);
            if (count == 0) break;
            if (count > remaining) throw limitExceeded();
            await destination.WriteAsync(buffer.AsMemory(0, count), cancellationToken).ConfigureAwait(false);
            written += count;
        }
    }

    internal static async Task<string> FileSha256Async(string path)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
            1024 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
        var digest = await SHA256.HashDataAsync(stream);
        // Lowercase hex gives a 64-character digest string.
        return Convert.ToHexString(digest).ToLowerInvariant();
    }
}
