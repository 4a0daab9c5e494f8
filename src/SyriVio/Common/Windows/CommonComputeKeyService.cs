using System.Buffers.Text;
using System.Security.Cryptography;

namespace SyriVio.Common.Windows;

/// <summary>
/// The device's common compute keys, persisted and non-exportable in Windows CNG. Public keys are
/// the unpadded base64url of the 65-byte uncompressed P-256 point, and fingerprints the lowercase
/// hex SHA-256 of those bytes.
/// </summary>
internal static class CommonComputeKeyService
{
    private const string SigningKeyName = "syrivio.common-compute.device-key.v1";
    private const string TransportKeyName = "syrivio.common-compute.transport-key.v1";

    private static readonly CngProvider PlatformProvider = CngProvider.MicrosoftPlatformCryptoProvider;
    private static readonly CngProvider SoftwareProvider = CngProvider.MicrosoftSoftwareKeyStorageProvider;

    internal sealed record P256KeyRegistration(string Assurance, string Fingerprint, string PublicKey);

    internal sealed record TransportKeyRegistration(string Fingerprint, string PublicKey);

    private sealed class StoredKey(CngKey key, string assurance) : IDisposable
    {
        internal CngKey Key { get; } = key;
        internal string Assurance { get; } = assurance;

        public void Dispose() => Key.Dispose();
    }

    /// <summary>
    /// Takes the first existing key under "tpm", then "cng"; a key that fails to open counts as
    /// none. With none, createNew false throws, and createNew true creates under "tpm", or under
    /// "cng" when that fails. The key's fingerprint is read once before it is returned.
    /// </summary>
    internal static TKey SelectOrCreateSigningIdentity<TKey>(
        Func<string, string, TKey?> open,
        Func<string, TKey> create,
        Func<TKey, string> fingerprint,
        Action<TKey> dispose,
        bool createNew,
        string name)
        where TKey : class
    {
        TKey? key = null;
        foreach (var assurance in new[] { "tpm", "cng" })
        {
            try
            {
                key = open(name, assurance);
            }
            catch (CryptographicException)
            {
            }
            if (key is not null)
            {
                break;
            }
        }

        if (key is null)
        {
            if (!createNew)
            {
                throw new CryptographicException("The common compute key is unavailable.");
            }
            try
            {
                key = create("tpm");
            }
            catch (CryptographicException)
            {
                key = create("cng");
            }
        }

        try
        {
            _ = fingerprint(key);
            return key;
        }
        catch
        {
            dispose(key);
            throw;
        }
    }

    internal static P256KeyRegistration SigningIdentity()
    {
        using var key = SelectOrCreateSigningIdentity(
            (name, assurance) => CngKey.Exists(name, Provider(assurance))
                ? new StoredKey(CngKey.Open(name, Provider(assurance)), assurance)
                : null,
            assurance => new StoredKey(
                Create(CngAlgorithm.ECDsaP256, SigningKeyName, Provider(assurance), CngKeyUsages.Signing),
                assurance),
            stored => Fingerprint(PublicPoint(stored.Key)),
            stored => stored.Dispose(),
            createNew: true,
            SigningKeyName);
        var point = PublicPoint(key.Key);
        return new P256KeyRegistration(key.Assurance, Fingerprint(point), Base64Url.EncodeToString(point));
    }

    /// <summary>
    /// The 64-byte IEEE P1363 ECDSA SHA-256 signature of message by the existing signing key under
    /// assurance. No key is created.
    /// </summary>
    internal static byte[] SignExistingMessage(
        byte[] message,
        string assurance,
        string expectedFingerprint,
        Func<byte[], bool> accept)
    {
        if (assurance is not ("tpm" or "cng") || !accept(message))
        {
            throw new ArgumentException("Invalid common compute signing request.");
        }
        var provider = Provider(assurance);
        if (!CngKey.Exists(SigningKeyName, provider))
        {
            throw new CryptographicException("The common compute key is unavailable.");
        }
        using var key = CngKey.Open(SigningKeyName, provider);
        if (Fingerprint(PublicPoint(key)) != expectedFingerprint)
        {
            throw new CryptographicException("The common compute key does not match.");
        }
        using var signer = new ECDsaCng(key);
        var signature = signer.SignData(message, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        if (signature.Length != 64)
        {
            CryptographicOperations.ZeroMemory(signature);
            throw new CryptographicException("Invalid common compute signature.");
        }
        return signature;
    }

    internal static TransportKeyRegistration TransportIdentity()
    {
        using var key = CngKey.Exists(TransportKeyName, SoftwareProvider)
            ? CngKey.Open(TransportKeyName, SoftwareProvider)
            : Create(CngAlgorithm.ECDiffieHellmanP256, TransportKeyName, SoftwareProvider, CngKeyUsages.KeyAgreement);
        var point = PublicPoint(key);
        return new TransportKeyRegistration(Fingerprint(point), Base64Url.EncodeToString(point));
    }

    /// <summary>
    /// The raw ECDH shared secret of the transport key and the peer key. The peer key is checked
    /// against its canonical form and its fingerprint before any key is opened.
    /// </summary>
    internal static byte[] AgreeTransport(string peerPublicKey, string expectedPeerFingerprint)
    {
        byte[] point;
        try
        {
            point = Base64Url.DecodeFromChars(peerPublicKey);
        }
        catch (FormatException error)
        {
            throw new ArgumentException("Invalid common compute peer key.", error);
        }
        if (point.Length != 65 || point[0] != 0x04
            || Base64Url.EncodeToString(point) != peerPublicKey
            || Fingerprint(point) != expectedPeerFingerprint)
        {
            throw new ArgumentException("Invalid common compute peer key.");
        }

        using var key = CngKey.Open(TransportKeyName, SoftwareProvider);
        using var agreement = new ECDiffieHellmanCng(key);
        using var peer = ECDiffieHellman.Create(new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint { X = point[1..33], Y = point[33..] }
        });
        return agreement.DeriveRawSecretAgreement(peer.PublicKey);
    }

    private static CngProvider Provider(string assurance) => assurance == "tpm" ? PlatformProvider : SoftwareProvider;

    private static CngKey Create(CngAlgorithm algorithm, string name, CngProvider provider, CngKeyUsages usage) =>
        CngKey.Create(algorithm, name, new CngKeyCreationParameters
        {
            Provider = provider,
            ExportPolicy = CngExportPolicies.None,
            KeyUsage = usage,
            KeyCreationOptions = CngKeyCreationOptions.None,
            UIPolicy = new CngUIPolicy(CngUIProtectionLevels.None)
        });

    /// <summary>
    /// The uncompressed point from the key's BCRYPT_ECCKEY_BLOB: magic and length, 4 bytes each,
    /// then X and Y at 32 bytes each.
    /// </summary>
    private static byte[] PublicPoint(CngKey key)
    {
        var blob = key.Export(CngKeyBlobFormat.EccPublicBlob);
        if (blob.Length != 72)
        {
            throw new CryptographicException("The common compute public key is unavailable.");
        }
        return [0x04, .. blob.AsSpan(8)];
    }

    private static string Fingerprint(byte[] point) => Convert.ToHexStringLower(SHA256.HashData(point));
}
