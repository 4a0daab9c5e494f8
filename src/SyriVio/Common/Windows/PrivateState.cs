using System.IO;

namespace SyriVio.Common.Windows;

/// <summary>
/// Files under the program's state folder. The last flag of each member is kept in the signature;
/// every caller passes false and nothing is done differently for true.
/// </summary>
internal static class PrivateState
{
    internal static void PrepareDirectory(string directory, bool restricted)
    {
        Directory.CreateDirectory(directory);
    }

    /// <summary>
    /// Writes the bytes to a temporary file beside path and moves it over path, so a reader sees
    /// the old file or the new one and never a part. createDirectory creates the folder first.
    /// </summary>
    internal static async Task WriteAtomicAsync(string path, byte[] bytes, bool createDirectory, bool restricted = false)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(path))!;
        if (createDirectory)
        {
            PrepareDirectory(directory, restricted);
        }

        var temporary = Path.Combine(directory, "." + Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            await using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.Asynchronous))
            {
                await stream.WriteAsync(bytes).ConfigureAwait(false);
            }
            File.Move(temporary, path, overwrite: true);
        }
        catch
        {
            File.Delete(temporary);
            throw;
        }
    }

    internal static void Remove(string path, bool restricted)
    {
        File.Delete(path);
    }
}
