// Stand-in for the SyriVioCore.Common library, which is not available to this project: only the
// members that TelriLin calls.
using System.Security.Principal;

namespace SyriVioCore.Common;

internal static class WindowsUserIdentity
{
    /// <summary>
    /// The current Windows user's SID in its usual S-1-5-... form.
    /// </summary>
    internal static string CurrentSidDecimal()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return identity.User?.Value ?? throw new InvalidOperationException("The Windows user has no SID.");
    }
}
