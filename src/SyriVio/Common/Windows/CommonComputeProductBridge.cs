/*
 * Passes caller authorization, installation registration and admission signing straight through to
 * the signer security and device key services, adding no logic of its own.
 */
using TelriLin.Windows;

namespace SyriVio.Common.Windows;

internal static class CommonComputeProductBridge
{
    internal static void AuthorizeCaller() => GamesSignerSecurity.AuthorizeCommonCaller();

    internal static Identity Registration(string installationId)
        => GamesDeviceKeyService.CommonInstallationRegistration(installationId);

    internal static string SignAdmission(
        string installationId,
        string bodySha256,
        string timestamp,
        string nonce)
        => GamesDeviceKeyService.SignCommonAdmission(installationId, bodySha256, timestamp, nonce);

    /// <summary>
    /// Holds the assurance, fingerprint and public key returned by Registration for an
    /// installation.
    /// </summary>
    internal sealed record Identity(string Assurance, string Fingerprint, string PublicKey);
}
