/*
 * Runs a command-line mode that authorizes the caller, shows a single-file picker for executables
 * and prints the chosen full path as one JSON line. Exit code 0 means a path was printed and 3
 * means the picker was cancelled. Exit code 2 covers wrong arguments, rejected paths and any
 * exception.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Windows.Forms;

namespace TelriLin.Windows;

internal static class GamesMetaToolSelection
{
    internal static int Run(string[] arguments)
    {
        if (arguments is not { Length: 1 } ||
            arguments[0] != "meta-tool-select")
        {
            return 2;
        }

        try
        {
            GamesSignerSecurity.AuthorizeCaller(true);
            // Shortcut files are not resolved, so the printed path is the file actually picked.
            using var dialog = new OpenFileDialog
            {
                Filter = "Platform Utils (*.exe)|*.exe",
                CheckFileExists = true,
                CheckPathExists = true,
                Multiselect = false,
                DereferenceLinks = false,
                RestoreDirectory = true
            };
            if (dialog.ShowDialog() != DialogResult.OK)
            {
                return 3;
            }

            var selected = Path.GetFullPath(dialog.FileName);
            if (!Path.IsPathFullyQualified(selected) || selected.Length > 4096)
            {
                return 2;
            }

            Console.WriteLine(JsonSerializer.Serialize(new
            {
                schema = "telrilin-meta-tool-selection-v1",
                path = selected
            }));
            return 0;
        }
        catch
        {
            return 2;
        }
    }
}
