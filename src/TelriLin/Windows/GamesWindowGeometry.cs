/*
 * Saves a form's normal-state position and size, plus whether it is shown maximized, as a small
 * versioned JSON record under the given root directory. Save waits for the asynchronous write to
 * finish and quietly ignores I/O, access, argument and Win32 errors.
 */
using System;
using System.Windows.Forms;
using System.Text.Json;
using SyriVio.Common.Windows;

namespace TelriLin.Windows;

internal static class GamesWindowGeometry
{
    private sealed record Placement(
        int Version,
        int X,
        int Y,
        int Width,
        int Height,
        bool Maximized);

    private static string PathFor(string root) => System.IO.Path.Combine(root, "window-geometry-v1.json");

    internal static void Save(Form window, string root, FormWindowState visibleState)
    {
        try
        {
            // When the form is maximized or minimized, Bounds describes that state, so
            // RestoreBounds supplies the rectangle the window returns to.
            var saved = window.WindowState == FormWindowState.Normal ? window.Bounds : window.RestoreBounds;
            // A window smaller than 320 by 240 is not saved, and any earlier file is left
            // untouched.
            if (saved.Width < 320 || saved.Height < 240)
                return;

            // The maximized flag comes from the caller's visibleState rather than
            // window.WindowState.
            var placement = new Placement(
                Version: 1,
                X: saved.X,
                Y: saved.Y,
                Width: saved.Width,
                Height: saved.Height,
                Maximized: visibleState == FormWindowState.Maximized);
            PrivateState.WriteAtomicAsync(
                    PathFor(root),
                    JsonSerializer.SerializeToUtf8Bytes(placement),
                    createDirectory: true).GetAwaiter().GetResult();
        }
        catch (Exception exception) when (
            exception is System.IO.IOException or
            UnauthorizedAccessException or
            ArgumentException or System.ComponentModel.Win32Exception)
        {
        }
    }
}
