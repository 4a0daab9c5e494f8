/*
 * Keeps one persisted P-256 ECDSA key per installation in Windows CNG and exposes it through a
 * command-line entry point, Run. Run parses the arguments and then takes one of three commands.
 * "public-key" and "warmup" load or create the key, preferring the platform provider and falling
 * back to the software provider, and test-sign a fixed message. "sign" reopens only the exact key
 * named by its assurance label and fingerprint, then signs a canonical request string. Results go
 * to stdout as one JSON line. Failures go to stderr as a short code, and the exit status is 1.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TelriLin.Windows;

internal static partial class GamesDeviceKeyService
{
    /// <summary>
    /// The installation identifier is appended to this prefix to form the persisted CNG key name,
    /// so each identifier maps to exactly one key per provider.
    /// </summary>
    private const string KeyPrefix = "games.syrivio.installation-key.v1.";
    /// <summary>
    /// Domain and timestamp for the warm-up message, which is signed and then discarded.
    /// </summary>
    private const string WarmupDomain = "telrilin-device-key-warmup-v1";
    private const string WarmupTimestamp = "0000000000";

    private static readonly CngProvider PlatformProvider =
        CngProvider.MicrosoftPlatformCryptoProvider;
    private static readonly CngProvider SoftwareProvider =
        CngProvider.MicrosoftSoftwareKeyStorageProvider;
    /// <summary>
    /// Exact, case-sensitive allow-list; a "sign" request for any other path is rejected before any
    /// key is opened.
    /// </summary>
    private static readonly HashSet<string> AllowedPaths = new(StringComparer.Ordinal)
    {
        "/v1/feedback",
        "/v1/referrals/status",
        "/v1/referrals/claim",
        "/v1/referrals/redeem",
        "/v1/protected-storage/status",
        "/v1/protected-storage/checkout",
        "/v1/protected-storage/change-plan",
        "/v1/protected-storage/cancel",
        "/v1/protected-storage/custody/prepare",
        "/v1/protected-storage/custody/commit",
        "/v1/protected-storage/custody/restore",
        "/v1/protected-storage/custody/release",
        "/v1/trials/claim",
        "/v1/checkout",
        "/v1/licenses/claim",
        "/v1/planner/capabilities",
        "/v1/recipe/challenges",
        "/v1/recipe/commits"
    };

    /// <summary>
    /// Lowercase UUID form only: version digit 1–5, variant nibble 8–b, no braces or uppercase.
    /// </summary>
    [GeneratedRegex("^[0-9a-f]{8}-[0-9a-f]{4}-[1-5][0-9a-f]{3}-[89ab][0-9a-f]{3}-[0-9a-f]{12}$",
        RegexOptions.CultureInvariant)]
    private static partial Regex InstallationIdentifierPattern();
    [GeneratedRegex("^[0-9]{10}$", RegexOptions.CultureInvariant)]
    private static partial Regex TimestampPattern();
    /// <summary>
    /// Lowercase hex of a SHA-256 digest, used both for the body hash and for the expected key
    /// fingerprint.
    /// </summary>
    [GeneratedRegex("^[0-9a-f]{64}$", RegexOptions.CultureInvariant)]
    private static partial Regex Sha256Pattern();
    /// <summary>
    /// 43 unpadded base64url characters encode exactly 32 bytes; Run also decodes the nonce to
    /// confirm that length.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9_-]{43}$", RegexOptions.CultureInvariant)]
    private static partial Regex NoncePattern();

    /// <summary>
    /// Returns 0 on success and 1 on any failure. Every exception is converted into a stderr code,
    /// so no exception escapes to the caller.
    /// </summary>
    internal static int Run(IReadOnlyList<string> arguments)
    {
        try
        {
            GamesSignerSecurity.AuthorizeCaller();
            // The smallest valid call is a command plus one "--installation-id value" pair, which
            // is three fields.
            if (arguments.Count < 3)
            {
                throw new ArgumentException("Invalid Games device signer request.");
            }
            var command = arguments[0];
            var values = ParseArguments(arguments.Skip(1).ToArray());
            var installationId = Required(values, "--installation-id",
                InstallationIdentifierPattern());
            if (command == "public-key")
            {
                // A count of exactly 1 means any extra option, even a well-formed one, rejects the
                // request.
                if (values.Count != 1) throw new ArgumentException("Invalid Games device signer request.");
                using var installationKey = LoadOrCreate(installationId);
                Warmup(installationKey);
                Emit(PublicRegistration(installationKey));
                return 0;
            }
            if (command == "warmup")
            {
                if (values.Count != 1) throw new ArgumentException("Invalid Games device signer request.");
                using var installationKey = LoadOrCreate(installationId);
                Warmup(installationKey);
                Emit(new
                {
                    event_name = "telrilin-device-key-warmup",
                    version = 1,
                    status = "passed"
                });
                return 0;
            }
            // Installation id plus the seven sign options makes 8 entries, so unknown or missing
            // keys fail here or in Required.
            if (command != "sign" || values.Count != 8)
            {
                throw new ArgumentException("Invalid Games device signer request.");
            }
            var method = Required(values, "--method");
            var path = Required(values, "--path");
            var bodyHash = Required(values, "--body-sha256");
            var timestamp = Required(values, "--timestamp");
            var nonce = Required(values, "--nonce");
            var expectedAssurance = Required(values, "--expected-assurance");
            var expectedFingerprint = Required(values, "--expected-fingerprint",
                Sha256Pattern());
            // A nonce can match the 43-character pattern and still fail to decode; a null decode
            // result also fails the length pattern.
            if (method != "POST" || !AllowedPaths.Contains(path)
                || !Sha256Pattern().IsMatch(bodyHash)
                || !TimestampPattern().IsMatch(timestamp)
                || !NoncePattern().IsMatch(nonce)
                || DecodeBase64Url(nonce) is not { Length: 32 })
            {
                throw new ArgumentException("Invalid Games device signer request.");
            }

            // The trailing empty element makes the string end in a newline. Example:
            // "syrivio-installation-proof-v1\nPOST\n/v1/checkout\n<hash>\n<timestamp>\n<nonce>\n<id>\n".
            var canonical = string.Join("\n",
                "syrivio-installation-proof-v1", method, path, bodyHash,
                timestamp, nonce, installationId, string.Empty);
            // Unlike the other commands, signing never creates a key or falls back to another
            // provider.
            var signingKey = LoadExistingExact(installationId, expectedAssurance,
                expectedFingerprint);
            byte[] signature;
            try
            {
                using var ecdsa = new ECDsaCng(signingKey.Key);
                signature = ecdsa.SignData(Encoding.ASCII.GetBytes(canonical),
                    HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
            }
            catch (CryptographicException error)
            {
                throw new GamesSignerDiagnosticException("GDS-SIGN", error);
            }
            finally
            {
                // The key's ownership passed from LoadExistingExact, so it is released here
                // whether signing succeeds or fails.
                signingKey?.Dispose();
            }
            // P1363 output for P-256 is r and s, each 32 bytes, concatenated into 64 bytes.
            if (signature.Length != 64) throw new CryptographicException("Invalid Games installation signature.");
            Emit(new
            {
                event_name = "syrivio-installation-signature",
                version = 1,
                signature = Base64Url(signature)
            });
            return 0;
        }
        catch (GamesSignerDiagnosticException error)
        {
            Reject(error.Code);
            return 1;
        }
        catch (ArgumentException)
        {
            Reject("GDS-REQUEST");
            return 1;
        }
        catch (CryptographicException)
        {
            Reject("GDS-CRYPTO");
            return 1;
        }
        catch
        {
            Reject("GDS-INTERNAL");
            return 1;
        }
    }

    /// <summary>
    /// Reads flat "--key value" pairs. Example: ["--installation-id", "&lt;uuid&gt;"] yields one
    /// entry. An odd count, a key without "--", an empty value or a repeated key throws.
    /// </summary>
    private static Dictionary<string, string> ParseArguments(IReadOnlyList<string> fields)
    {
        if (fields.Count == 0 || fields.Count % 2 != 0) throw new ArgumentException("Invalid Games device signer request.");
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        for (var index = 0; index < fields.Count; index += 2)
        {
            var key = fields[index];
            var value = fields[index + 1];
            if (!key.StartsWith("--", StringComparison.Ordinal) || string.IsNullOrEmpty(value)
                || !values.TryAdd(key, value))
            {
                throw new ArgumentException("Invalid Games device signer request.");
            }
        }
        return values;
    }

    /// <summary>
    /// A missing key, an empty value or a pattern mismatch all throw ArgumentException, which Run
    /// reports as GDS-REQUEST.
    /// </summary>
    private static string Required(IReadOnlyDictionary<string, string> values, string key,
        Regex? pattern = null)
    {
        if (!values.TryGetValue(key, out var value) || string.IsNullOrEmpty(value)
            || pattern is not null && !pattern.IsMatch(value))
        {
            throw new ArgumentException("Invalid Games device signer request.");
        }
        return value;
    }

    /// <summary>
    /// Builds the registration record. The fingerprint here is computed the same way as in
    /// Fingerprint, so a later "sign" can compare the two directly.
    /// </summary>
    private static object PublicRegistration(InstallationKey installationKey)
    {
        ECParameters parameters;
        try
        {
            using var ecdsa = new ECDsaCng(installationKey.Key);
            parameters = ecdsa.ExportParameters(false);
        }
        catch (CryptographicException error)
        {
            throw new GamesSignerDiagnosticException("GDS-PUBLIC-EXPORT", error);
        }
        // Both P-256 coordinates must be 32 bytes; any other length means the key cannot be
        // encoded as a 65-byte point.
        if (parameters.Q.X is not { Length: 32 } x || parameters.Q.Y is not { Length: 32 } y)
        {
            throw new CryptographicException("Games installation public key is unavailable.");
        }
        // Uncompressed SEC1 point: 0x04 followed by X and Y.
        var encoded = new byte[65];
        encoded[0] = 0x04;
        Buffer.BlockCopy(x, 0, encoded, 1, 32);
        Buffer.BlockCopy(y, 0, encoded, 33, 32);
        return new
        {
            event_name = "syrivio-installation-key",
            version = 1,
            public_key = Base64Url(encoded),
            fingerprint = Convert.ToHexString(SHA256.HashData(encoded)).ToLowerInvariant(),
            assurance = installationKey.Assurance
        };
    }

    /// <summary>
    /// Signs a constant message to prove the key is usable now. Any crypto failure, including a
    /// wrong signature length, is reported as GDS-STARTUP-SIGN.
    /// </summary>
    private static void Warmup(InstallationKey installationKey)
    {
        var canonical = string.Join("\n", WarmupDomain, WarmupTimestamp, string.Empty);
        byte[]? signature = null;
        try
        {
            using var ecdsa = new ECDsaCng(installationKey.Key);
            signature = ecdsa.SignData(Encoding.ASCII.GetBytes(canonical), HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
            if (signature.Length != 64) throw new CryptographicException("Invalid Games installation warm-up signature.");
        }
        catch (CryptographicException error)
        {
            throw new GamesSignerDiagnosticException("GDS-STARTUP-SIGN", error);
        }
        finally
        {
            // The throwaway signature is cleared even when the length check fails.
            if (signature is not null) CryptographicOperations.ZeroMemory(signature);
        }
    }

    /// <summary>
    /// Example: if no key exists under either provider, a platform-provider key labelled "tpm" is
    /// created; if that creation throws, a software key labelled "cng" is created instead.
    /// </summary>
    private static InstallationKey LoadOrCreate(string installationId)
    {
        if (!InstallationIdentifierPattern().IsMatch(installationId))
        {
            throw new ArgumentException("Invalid Games installation identifier.");
        }
        var name = KeyPrefix + installationId;
        foreach (var (provider, assurance) in new[]
        {
            (PlatformProvider, "tpm"),
            (SoftwareProvider, "cng")
        })
        {
            try
            {
                // A CryptographicException while probing one provider is swallowed so the next
                // provider is still tried.
                if (CngKey.Exists(name, provider))
                {
                    return new InstallationKey(CngKey.Open(name, provider), assurance);
                }
            }
            catch (CryptographicException) { }
        }

        try
        {
            return Create(name, PlatformProvider, "tpm");
        }
        catch (CryptographicException platformError)
        {
            try
            {
                return Create(name, SoftwareProvider, "cng");
            }
            catch (CryptographicException softwareError)
            {
                // Both creation failures are kept together under one diagnostic code.
                throw new GamesSignerDiagnosticException("GDS-KEY-CREATE",
                    new AggregateException(platformError, softwareError));
            }
        }
    }

    /// <summary>
    /// Opens only under the provider that the assurance label names and checks that the key matches
    /// the expected fingerprint. On success the caller owns the returned key.
    /// </summary>
    private static InstallationKey LoadExistingExact(string installationId,
        string assurance, string expectedFingerprint)
    {
        if (!InstallationIdentifierPattern().IsMatch(installationId))
        {
            throw new ArgumentException("Invalid Games installation identifier.");
        }
        var provider = assurance switch
        {
            "tpm" => PlatformProvider,
            "cng" => SoftwareProvider,
            _ => throw new ArgumentException("Invalid Games key assurance.")
        };
        var name = KeyPrefix + installationId;
        CngKey key;
        try
        {
            if (!CngKey.Exists(name, provider))
            {
                throw new GamesSignerDiagnosticException("GDS-KEY-UNAVAILABLE", null);
            }
            key = CngKey.Open(name, provider);
        }
        catch (GamesSignerDiagnosticException) { throw; }
        catch (CryptographicException error)
        {
            throw new GamesSignerDiagnosticException("GDS-KEY-OPEN", error);
        }
        var installationKey = new InstallationKey(key, assurance);
        try
        {
            if (!string.Equals(Fingerprint(installationKey), expectedFingerprint,
                StringComparison.Ordinal))
            {
                throw new GamesSignerDiagnosticException("GDS-KEY-MISMATCH", null);
            }
            return installationKey;
        }
        catch
        {
            installationKey.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Lowercase hex SHA-256 of the 65-byte uncompressed point, matching the fingerprint that
    /// PublicRegistration emits.
    /// </summary>
    private static string Fingerprint(InstallationKey installationKey)
    {
        ECParameters parameters;
        try
        {
            using var ecdsa = new ECDsaCng(installationKey.Key);
            parameters = ecdsa.ExportParameters(false);
        }
        catch (CryptographicException error)
        {
            throw new GamesSignerDiagnosticException("GDS-PUBLIC-EXPORT", error);
        }
        if (parameters.Q.X is not { Length: 32 } x || parameters.Q.Y is not { Length: 32 } y)
        {
            throw new GamesSignerDiagnosticException("GDS-PUBLIC-EXPORT", null);
        }
        var encoded = new byte[65];
        encoded[0] = 0x04;
        Buffer.BlockCopy(x, 0, encoded, 1, 32);
        Buffer.BlockCopy(y, 0, encoded, 33, 32);
        return Convert.ToHexString(SHA256.HashData(encoded)).ToLowerInvariant();
    }

    private static InstallationKey Create(string name, CngProvider provider, string assurance)
    {
        // The key is persisted, cannot be exported, may only sign, and shows no UI prompts.
        var parameters = new CngKeyCreationParameters
        {
            Provider = provider,
            ExportPolicy = CngExportPolicies.None,
            KeyUsage = CngKeyUsages.Signing,
            KeyCreationOptions = CngKeyCreationOptions.None,
            UIPolicy = new CngUIPolicy(CngUIProtectionLevels.None)
        };
        return new InstallationKey(CngKey.Create(CngAlgorithm.ECDsaP256, name, parameters),
            assurance);
    }

    /// <summary>
    /// Converts base64url to standard base64 and restores padding. Example: 43 characters gets (4 −
    /// 3) % 4 = 1 '=' and decodes to 32 bytes. Malformed input returns null instead of throwing.
    /// </summary>
    private static byte[]? DecodeBase64Url(string value)
    {
        var standard = value.Replace('-', '+').Replace('_', '/');
        standard += new string('=', (4 - standard.Length % 4) % 4);
        try { return Convert.FromBase64String(standard); }
        catch (FormatException) { return null; }
    }

    /// <summary>
    /// Inverse of DecodeBase64Url: padding is stripped and '+' and '/' become '-' and '_'.
    /// </summary>
    private static string Base64Url(ReadOnlySpan<byte> value)
    {
        return Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    private static void Emit(object value)
    {
        // Each successful command writes exactly one serialized JSON line to stdout.
        Console.Out.WriteLine(JsonSerializer.Serialize(value, GamesHostContract.Json));
    }

    private static void Reject(string code) =>
        Console.Error.WriteLine("Games device signer rejected request [" + code + "]");

    /// <summary>
    /// Pairs the CNG key handle with the label of the provider it came from; disposing it releases
    /// the handle.
    /// </summary>
    private sealed class InstallationKey : IDisposable
    {
        public InstallationKey(CngKey key, string assurance)
        {
            Key = key;
            Assurance = assurance;
        }

        internal CngKey Key { get; }
        internal string Assurance { get; }
        public void Dispose() => Key.Dispose();
    }
}
