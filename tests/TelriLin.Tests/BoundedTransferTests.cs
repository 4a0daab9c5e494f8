using System.Net.Http;
using SyriVio.Common.Windows;
using Xunit;

namespace TelriLin.Tests;

public class BoundedTransferTests
{
    private static Task<byte[]> Read(HttpContent content, int limit) => BoundedTransfer.ReadBodyAsync(
        content, limit, () => new InvalidDataException("body"), () => new InvalidDataException("header"));

    private static HttpContent Streamed(int length)
    {
        var content = new ByteArrayContent(new byte[length]);
        content.Headers.ContentLength = null;
        return content;
    }

    [Fact]
    public async Task BodiesAreReadUpToTheLimit()
    {
        Assert.Equal(10, (await Read(new ByteArrayContent(new byte[10]), 10)).Length);
        Assert.Equal(20000, (await Read(Streamed(20000), 20000)).Length);
        Assert.Equal("header", (await Assert.ThrowsAsync<InvalidDataException>(() => Read(new ByteArrayContent(new byte[11]), 10))).Message);
        Assert.Equal("body", (await Assert.ThrowsAsync<InvalidDataException>(() => Read(Streamed(20001), 20000))).Message);
        Assert.Equal("body", (await Assert.ThrowsAsync<InvalidDataException>(() => Read(Streamed(0), 10))).Message);
        Assert.Equal("body", (await Assert.ThrowsAsync<InvalidDataException>(() => BoundedTransfer.ReadBodyAsync(
            new ByteArrayContent(new byte[11]), 10, () => new InvalidDataException("body")))).Message);
    }

    [Fact]
    public async Task CopyStopsPastTheMaximum()
    {
        var destination = new MemoryStream();
        await BoundedTransfer.CopyUpToAsync(new MemoryStream(new byte[4]), destination, 4, () => new InvalidDataException());
        await BoundedTransfer.CopyUpToAsync(new MemoryStream(), destination, 0, () => new InvalidDataException());
        Assert.Equal(4, destination.Length);

        await Assert.ThrowsAsync<InvalidDataException>(() =>
            BoundedTransfer.CopyUpToAsync(new MemoryStream(new byte[5]), new MemoryStream(), 4, () => new InvalidDataException()));
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            BoundedTransfer.CopyUpToAsync(new MemoryStream(new byte[1]), new MemoryStream(), 0, () => new InvalidDataException()));
    }

    [Fact]
    public async Task FileSha256IsLowercaseHex()
    {
        var path = Path.GetTempFileName();
        try
        {
            await File.WriteAllTextAsync(path, "abc");
            Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", await BoundedTransfer.FileSha256Async(path));
        }
        finally
        {
            File.Delete(path);
        }
    }
}
