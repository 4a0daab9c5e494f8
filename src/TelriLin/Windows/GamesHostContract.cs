using System.Reflection;
using System.Text.Json;

namespace TelriLin.Windows;

internal static class GamesHostContract
{
    /// <summary>
    /// The build file's Version, major.minor.patch.build: the first three parts are the version
    /// and the fourth is the build.
    /// </summary>
    private static readonly Version AssemblyVersion =
        typeof(GamesHostContract).Assembly.GetName().Version!;

    /// <summary>
    /// Compact output, so each serialized object stays on one line.
    /// </summary>
    internal static JsonSerializerOptions Json { get; } = new() { WriteIndented = false };

    internal static string CurrentVersion { get; } = AssemblyVersion.ToString(3);

    internal static int CurrentBuild => AssemblyVersion.Revision;
}
