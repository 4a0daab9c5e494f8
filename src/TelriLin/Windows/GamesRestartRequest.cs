/*
 * Builds and reads back the command-line arguments for a restart handshake. Arguments writes
 * "--restart-after", a parent pid, an attempt number and the parent's start time, which Attempt,
 * Parent and ParentStart parse. WaitForInstaller blocks until a named process exits, but only when
 * its start time and session match the arguments. CanRetryInitialFileAccess allows a single retry
 * of one file-access failure.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;

namespace TelriLin.Windows;

internal static class GamesRestartRequest
{
    internal const int MaximumAttempts = 5;

    internal static void WaitForInstaller(IReadOnlyList<string> arguments)
    {
        // The list pattern only accepts exactly three arguments. NumberStyles.None also rejects
        // signs and whitespace, so "-5" or " 5" returns without waiting.
        if (arguments is not ["--after-windows-setup", { } rawPid, { } rawStart]
            || !int.TryParse(rawPid, NumberStyles.None, CultureInfo.InvariantCulture, out var pid)
            || !long.TryParse(rawStart, NumberStyles.None, CultureInfo.InvariantCulture, out var start)
            || pid <= 0
            || pid == Environment.ProcessId
            || start <= 0)
            return;
        try
        {
            using var process = Process.GetProcessById(pid);
            // Reading SafeHandle opens the process handle before the start-time check.
            // Win32Exception codes other than the two filtered below propagate to the caller.
            _ = process.SafeHandle;
            using var current = Process.GetCurrentProcess();
            // The start value must be in the FILETIME UTC form that ToFileTimeUtc gives. A reused
            // pid with a different start time or session is therefore not waited on.
            if (process.StartTime.ToFileTimeUtc() == start
                && process.SessionId == current.SessionId)
            {
                process.WaitForExit();
            }
        }
        catch (ArgumentException) { }
        catch (InvalidOperationException) { }
        catch (Win32Exception exception)
            when (exception.NativeErrorCode is 87 or 1168) { }
    }

    internal static bool CanRetryInitialFileAccess(
        int attempt,
        string? diagnosticCode,
        Exception? error) =>
        attempt == 0
        && diagnosticCode == "TA-GAMES-WINDOWS/ServiceFiles"
        && error is IOException { HResult: unchecked((int)0x80070020) };

    /// <summary>
    /// Returns 0 when no restart was requested and 1 for the short two-argument form. A malformed
    /// or out-of-range long form counts as the last attempt; for example "--restart-attempt 9"
    /// gives 5.
    /// </summary>
    internal static int Attempt(IReadOnlyList<string> arguments)
    {
        if (arguments.Count == 0 || arguments[0] != "--restart-after")
            return 0;
        if (arguments.Count == 2 && arguments[0] == "--restart-after")
            return 1;
        return arguments is [_, _, "--restart-attempt", { } raw, "--restart-parent-start", _]
            && int.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out var value)
            && value is >= 1 and <= MaximumAttempts
            ? value
            : MaximumAttempts;
    }

    /// <summary>
    /// Only the argument count, the first token and the pid are checked, so other tokens in a
    /// six-argument list are not validated here.
    /// </summary>
    internal static int? Parent(IReadOnlyList<string> arguments, int ownPid) =>
        arguments.Count is 2 or 6
        && arguments[0] == "--restart-after"
        && int.TryParse(arguments[1], NumberStyles.None, CultureInfo.InvariantCulture, out var pid)
        && pid > 0
        && pid != ownPid
        ? pid
        : null;

    internal static long? ParentStart(IReadOnlyList<string> arguments) =>
        arguments is [_, _, _, _, "--restart-parent-start", { } raw]
        && long.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out var start)
        && start > 0
        ? start
        : null;

    internal static string Arguments(int pid, long parentStart, int attempt)
    {
        // Any invalid input reports nameof(attempt) as the parameter name, even when pid or
        // parentStart is the bad value.
        if (pid <= 0 || parentStart <= 0 || attempt is < 1 or > MaximumAttempts)
            throw new ArgumentOutOfRangeException(nameof(attempt));
        return FormattableString.Invariant(
            $"""--restart-after {pid} --restart-attempt {attempt} --restart-parent-start {parentStart}""");
    }

}
