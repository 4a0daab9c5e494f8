// Stand-in for the SyriVioCore.Common library, which is not available to this project: only the
// members that TelriLin calls.
namespace SyriVioCore.Common;

internal static class GameProfileHost
{
    internal const string AdapterSessionHeaderName = "X-SyriVio-Adapter-Session";
    internal const string AdapterWindowsUserHeaderName = "X-SyriVio-Adapter-Windows-User";
}
