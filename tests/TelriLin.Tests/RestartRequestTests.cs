/*
 * Covers GamesRestartRequest, which writes and reads the restart arguments (parent id, parent
 * start value, attempt number) and decides whether a first file-access failure may be retried.
 * Reading is strict: short or malformed forms give a null parent and an attempt count that leaves
 * no room for another retry.
 */
using TelriLin.Windows;
using Xunit;

namespace TelriLin.Tests;

public class RestartRequestTests
{
    [Fact]
    public void ArgumentsAreReadBackAsAttemptParentAndParentStart()
    {
        // Arguments yields one space-separated string; splitting it on spaces rebuilds the array
        // that the readers take.
        var arguments = GamesRestartRequest.Arguments(1234, 5000, 2).Split(' ');

        Assert.Equal(2, GamesRestartRequest.Attempt(arguments));
        Assert.Equal(1234, GamesRestartRequest.Parent(arguments, 99));
        Assert.Equal(5000, GamesRestartRequest.ParentStart(arguments));
        // Asking to write an attempt above MaximumAttempts throws instead of clamping.
        Assert.Throws<ArgumentOutOfRangeException>(() => GamesRestartRequest.Arguments(1234, 5000, GamesRestartRequest.MaximumAttempts + 1));
    }

    [Fact]
    public void ShortAndMalformedFormsGiveNoRetryRoom()
    {
        Assert.Equal(0, GamesRestartRequest.Attempt([]));
        Assert.Null(GamesRestartRequest.Parent([], 99));
        string[] twoArguments = ["--restart-after", "1234"];
        // A parent with no attempt flag counts as attempt 1. With no start value, the parent is
        // dropped when it equals the second argument (1234 here).
        Assert.Equal(1, GamesRestartRequest.Attempt(twoArguments));
        Assert.Equal(1234, GamesRestartRequest.Parent(twoArguments, 99));
        Assert.Null(GamesRestartRequest.ParentStart(twoArguments));
        Assert.Null(GamesRestartRequest.Parent(twoArguments, 1234));

        string[] outOfRange = ["--restart-after", "1234", "--restart-attempt", "9", "--restart-parent-start", "5000"];
        string[] threeArguments = ["--restart-after", "1234", "--restart-attempt"];
        string[] signed = ["--restart-after", "+1234", "--restart-attempt", "2", "--restart-parent-start", "0"];
        // An out-of-range attempt (9) or a dangling attempt flag clamps to MaximumAttempts, so no
        // further restart is allowed; a parent id written with a sign is rejected, and so is its
        // start value.
        Assert.Equal(GamesRestartRequest.MaximumAttempts, GamesRestartRequest.Attempt(outOfRange));
        Assert.Equal(GamesRestartRequest.MaximumAttempts, GamesRestartRequest.Attempt(threeArguments));
        Assert.Null(GamesRestartRequest.Parent(threeArguments, 99));
        Assert.Null(GamesRestartRequest.Parent(signed, 99));
        Assert.Null(GamesRestartRequest.ParentStart(signed));
    }

    [Fact]
    public void OnlyAFirstSharingViolationOnTheServiceFilesIsRetried()
    {
        // An IOException with this HResult counts as retryable only at attempt 0 and only for the
        // ServiceFiles stage; a different HResult is never retried.
        var sharingViolation = new IOException("in use", unchecked((int)0x80070020));

        Assert.True(GamesRestartRequest.CanRetryInitialFileAccess(0, "TA-GAMES-WINDOWS/ServiceFiles", sharingViolation));
        Assert.False(GamesRestartRequest.CanRetryInitialFileAccess(1, "TA-GAMES-WINDOWS/ServiceFiles", sharingViolation));
        Assert.False(GamesRestartRequest.CanRetryInitialFileAccess(0, "TA-GAMES-WINDOWS/ServiceProcess", sharingViolation));
        Assert.False(GamesRestartRequest.CanRetryInitialFileAccess(0, "TA-GAMES-WINDOWS/ServiceFiles", new IOException("locked", unchecked((int)0x80070021))));
    }
}
