/*
 * Checks that malformed argument lists make GamesDeviceKeyService.Run return exit code 1 and write
 * one fixed rejection line to standard error.
 */
using TelriLin.Windows;
using Xunit;

namespace TelriLin.Tests;

public class DeviceSignerTests
{
    [Fact]
    public void MalformedRequestsAreRefusedBeforeTheCallerCheck()
    {
        // Cases: no arguments, a flag with no value, a repeated flag, a flag without its leading
        // dashes, and an empty value.
        string[][] requests =
        [
            [],
            ["public-key", "--installation-id"],
            ["public-key", "--installation-id", "a", "--installation-id", "b"],
            ["public-key", "installation-id", "a"],
            ["public-key", "--installation-id", ""],
        ];
        var previous = Console.Error;
        try
        {
            foreach (var request in requests)
            {
                // Standard error is swapped for a fresh writer per request, so each assertion sees
                // only that request's output.
                var error = new StringWriter();
                Console.SetError(error);
                Assert.Equal(1, GamesDeviceKeyService.Run(request));
                Assert.Equal("Games device signer rejected request [GDS-REQUEST]", error.ToString().Trim());
            }
        }
        finally
        {
            Console.SetError(previous);
        }
    }
}
