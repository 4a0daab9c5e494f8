using System.Diagnostics;

namespace TelriLin.Windows;

internal static class GamesExternalLinks
{
    /// <summary>
    /// Opens an absolute https link in the default browser and says whether it did. Anything else
    /// opens nothing.
    /// </summary>
    internal static bool TryOpen(string value)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
        {
            return false;
        }

        try
        {
            using var process = Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
            return true;
        }
        catch (Exception exception) when (
            exception is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return false;
        }
    }
}
