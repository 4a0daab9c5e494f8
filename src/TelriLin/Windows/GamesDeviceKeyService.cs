/*
 * Runs a command-line signer for per-installation and shared compute identities. Run takes an
 * operation name followed by flag/value pairs, passes an authorization flag to
 * GamesSignerSecurity, and dispatches to one of several branches: transport key publication,
 * shared-secret agreement, common payload signing, installation public-key export, warm-up, or
 * signing of an installation request proof. Installation keys are P-256 CNG keys named by
 * KeyPrefix plus a UUID-shaped id. Each key sits under the platform provider for the "tpm"
 * assurance or the software key storage provider otherwise, and is found or created through
 * CommonComputeKeyService.SelectOrCreateSigningIdentity. Each successful branch writes one JSON
 * line to standard output and returns 0, while failures write a short code to standard error and
 * return 1. CommonInstallationRegistration and SignCommonAdmission give other code access to an
 * installation key that must already exist.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using SyriVio.Common.Windows;

namespace TelriLin.Windows;

internal static partial class GamesDeviceKeyService {
    /// <summary>
    /// Every method that opens or creates an installation key builds the CNG key name as this
    /// prefix followed by the validated installation id, so the same id always maps to the same key
    /// name.
    /// </summary>
    private const string KeyPrefix = "games.syrivio.installation-key.v1.";
    /// <summary>
    /// Warmup signs a fixed message made of this domain and WarmupTimestamp, each followed by a
    /// newline; it checks the signature's length and then discards it.
    /// </summary>
    private const string WarmupDomain =
        "telrilin-device-key-warmup-v1";
    private const string WarmupTimestamp = "0000000000";

    /// <summary>
    /// The lookup and create callbacks map the assurance "tpm" to the platform provider and any
    /// other assurance to the software provider; LoadExistingExactName accepts only "tpm" or "cng".
    /// </summary>
    private static readonly CngProvider PlatformProvider =
        CngProvider.MicrosoftPlatformCryptoProvider;
    private static readonly CngProvider SoftwareProvider =
        CngProvider.MicrosoftSoftwareKeyStorageProvider;
    /// <summary>
    /// These are the only request paths the "sign" operation accepts. Matching is ordinal, so a
    /// path that differs in case or has a trailing slash is rejected.
    /// </summary>
    private static readonly HashSet<string> AllowedPaths = new(StringComparer.Ordinal) {
        "/v1/feedback",
        "/v1/referrals/status",
        "/v1/referrals/claim",
        "/v1/referrals/redeem",
        "/v1/protected-storage/status",
        "/v1/protected-storage/quote",
        "/v1/protected-storage/migration/offer",
        "/v1/protected-storage/migration/accept",
        "/v1/protected-storage/checkout",
        "/v1/protected-storage/change-plan",
        "/v1/protected-storage/cancel",
        "/v1/protected-storage/custody/prepare",
        "/v1/protected-storage/custody/commit",
        "/v1/protected-storage/custody/restore",
        "/v1/protected-storage/custody/restore-complete",
        "/v1/protected-storage/custody/release",
        "/v1/compute/admission",
        "/v1/compute/quotes",
        "/v1/compute/checkouts",
        "/v1/compute/payments/status",
        "/v1/compute/jobs",
        "/v1/compute/jobs/status",
        "/v1/compute/jobs/execution-specs",
        "/v1/compute/jobs/work-plans",
        "/v1/compute/jobs/work-executions",
        "/v1/compute/account/status",
        "/v1/compute/self-reuse",
        "/v1/localize/runtime/routes",
        "/v1/localize/runtime/grants",
        "/v1/localize/quest/apk-signing-blocks",
        "/v1/mods/runtime-session",
        "/v1/trials/claim",
        "/v1/checkout",
        "/v1/licenses/claim",
        "/v1/licenses/deactivate",
        "/v1/licenses/status",
        "/v1/planner/capabilities",
        "/v1/recipe/challenges",
        "/v1/recipe/commits",
        "/v1/installed-qa/attest"};
    /// <summary>
    /// Pairs an opened CngKey with the assurance label it was found or created under. Disposing
    /// this object disposes the key, so every caller holds it in a using declaration.
    /// </summary>
    private sealed class InstallationKey : IDisposable {
        public InstallationKey(CngKey key, string assurance) {
            Key = key;
            Assurance = assurance;
        }

        internal CngKey Key { get; }
        internal string Assurance { get; }

        public void Dispose() {
            Key.Dispose();
        }
    }

    /// <summary>
    /// The creation callback here only throws, and createNew is false, so this path never makes a
    /// new key. The lookup callback returns null when no key of that name exists in the provider
    /// chosen for the assurance being tried.
    /// </summary>
    private static InstallationKey ExistingCommonInstallation(string installationId) {
        if (!InstallationIdentifierPattern().IsMatch(installationId)) {
            throw new ArgumentException("Invalid Games installation identifier.");
        }
        return CommonComputeKeyService.SelectOrCreateSigningIdentity(
            (name, assurance) => {
                CngProvider provider = assurance == "tpm"
                    ? PlatformProvider
                    : SoftwareProvider;
                return !CngKey.Exists(name, provider)
                    ? null
                    : new InstallationKey(
                        CngKey.Open(name, provider, CngKeyOpenOptions.None),
                        assurance);
            },
            _ => throw new CryptographicException(
                "Games installation key is unavailable."),
            Fingerprint,
            key => key.Dispose(),
            createNew: false,
            KeyPrefix + installationId);
    }

    /// <summary>
    /// Warmup runs before the identity is built, so a key that cannot sign fails here rather than
    /// being registered. The anonymous registration object is serialized to a JsonElement so its
    /// fingerprint and public_key strings can be read back by name.
    /// </summary>
    internal static CommonComputeProductBridge.Identity CommonInstallationRegistration(
        string installationId) {
        using InstallationKey installationKey = ExistingCommonInstallation(
            installationId);
        Warmup(installationKey);
        JsonElement registration = JsonSerializer.SerializeToElement(
            PublicRegistration(
                installationKey,
                "syrivio-installation-key"));
        return new CommonComputeProductBridge.Identity(
            installationKey.Assurance,
            registration.GetProperty("fingerprint").GetString()!,
            registration.GetProperty("public_key").GetString()!);
    }

    /// <summary>
    /// The admission message bytes come from CommonComputeEncoding and are signed with the existing
    /// installation key. Both the payload and the signature are zeroed in finally blocks, even when
    /// signing throws.
    /// </summary>
    internal static string SignCommonAdmission(
        string installationId,
        string bodySha256,
        string timestamp,
        string nonce) {
        byte[] payload = CommonComputeEncoding.InstallationAdmissionMessage(
            installationId,
            bodySha256,
            timestamp,
            nonce);
        try {
            using InstallationKey installationKey = ExistingCommonInstallation(
                installationId);
            byte[] signature = Sign(installationKey, payload);
            try {
                return Base64Url(signature);
            } finally {
                CryptographicOperations.ZeroMemory(signature);
            }
        } finally {
            CryptographicOperations.ZeroMemory(payload);
        }
    }

    /// <summary>
    /// Matches a lowercase hex UUID whose version digit is 1 to 5 and whose variant digit is 8, 9,
    /// a or b. For example, "123e4567-e89b-42d3-a456-426614174000" matches, but the same value in
    /// uppercase does not.
    /// </summary>
    [GeneratedRegex(
        "^[0-9a-f]{8}-[0-9a-f]{4}-[1-5][0-9a-f]{3}-[89ab][0-9a-f]{3}-[0-9a-f]{12}$",
        RegexOptions.CultureInvariant)]
    private static partial Regex InstallationIdentifierPattern();

    /// <summary>
    /// Matches exactly ten ASCII digits, with no sign, separators or decimal point.
    /// </summary>
    [GeneratedRegex("^[0-9]{10}$", RegexOptions.CultureInvariant)]
    private static partial Regex TimestampPattern();

    /// <summary>
    /// Matches 64 lowercase hex characters, which is the form Fingerprint and PublicRegistration
    /// produce for a SHA-256 digest.
    /// </summary>
    [GeneratedRegex("^[0-9a-f]{64}$", RegexOptions.CultureInvariant)]
    private static partial Regex Sha256Pattern();

    /// <summary>
    /// 43 unpadded base64url characters carry 258 bits, enough for exactly 32 bytes. The sign
    /// branch still decodes the nonce and checks its length, because this pattern alone also admits
    /// non-canonical final characters.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9_-]{43}$", RegexOptions.CultureInvariant)]
    private static partial Regex NoncePattern();

    internal static int Run(IReadOnlyList<string> arguments) {
        try {
            // An empty argument list is a request error; the operation name is always the first
            // argument.
            if (arguments.Count < 1) {
                throw new ArgumentException("Invalid Games device signer request.");
            }
            string operation = arguments[0];
            Dictionary<string, string> options = ParseArguments(arguments.Skip(1).ToArray());
            // The flag is true only for a sign request whose --path is /v1/mods/runtime-session.
            // The call comes before every branch, so all operations go through it.
            GamesSignerSecurity.AuthorizeCaller(
                operation == "sign"
                && options.TryGetValue("--path", out string? requestPath)
                && requestPath == "/v1/mods/runtime-session");
            // Each branch checks the exact option count, so any extra or misspelled flag rejects
            // the request rather than being ignored.
            if (operation == "common-transport-public-key") {
                if (options.Count != 0) {
                    throw new ArgumentException("Invalid Games device signer request.");
                }
                CommonComputeKeyService.TransportKeyRegistration transport =
                    CommonComputeKeyService.TransportIdentity();
                Emit(new {
                    fingerprint = transport.Fingerprint,
                    format = "syrivio-common-compute-transport-key",
                    public_key = transport.PublicKey,
                    version = 1
                });
                return 0;
            }
            if (operation == "common-transport-shared-secret") {
                // A count of exactly two, plus the two Required lookups, means the only flags
                // allowed are --expected-fingerprint and --peer-public-key.
                if (options.Count != 2) {
                    throw new ArgumentException("Invalid Games device signer request.");
                }
                string peerFingerprint = Required(
                    options,
                    "--expected-fingerprint",
                    Sha256Pattern());
                byte[] shared = CommonComputeKeyService.AgreeTransport(
                    Required(options, "--peer-public-key"),
                    peerFingerprint);
                try {
                    Emit(new {
                        format = "syrivio-common-compute-shared-secret",
                        version = 1,
                        shared_secret = Base64Url(shared)
                    });
                } finally {
                    // The shared secret is zeroed after it has been encoded, even if serialization
                    // or writing throws.
                    CryptographicOperations.ZeroMemory(shared);
                }
                return 0;
            }
            if (operation == "common-public-key") {
                if (options.Count != 0) {
                    throw new ArgumentException("Invalid Games device signer request.");
                }
                CommonComputeKeyService.P256KeyRegistration registration =
                    CommonComputeKeyService.SigningIdentity();
                Emit(new {
                    format = "syrivio-common-compute-device-key",
                    version = 1,
                    assurance = registration.Assurance,
                    fingerprint = registration.Fingerprint,
                    public_key = registration.PublicKey
                });
                return 0;
            }
            if (operation == "common-sign") {
                // Exactly four flags are allowed: --purpose, --payload-base64url,
                // --expected-assurance and --expected-fingerprint.
                if (options.Count != 4) {
                    throw new ArgumentException("Invalid Games device signer request.");
                }
                string purpose = Required(options, "--purpose");
                string payload = Required(options, "--payload-base64url");
                string commonAssurance = Required(options, "--expected-assurance");
                string commonFingerprint = Required(
                    options,
                    "--expected-fingerprint",
                    Sha256Pattern());
                // A null result means the payload is not canonical unpadded base64url. Payloads
                // over 16,384 bytes, or ones that fail the purpose rules, are rejected before any
                // key is used.
                byte[]? decoded = DecodeBase64Url(payload);
                if (decoded is null || decoded.Length > 16_384
                    || !ValidCommonPayload(decoded, purpose)) {
                    throw new ArgumentException("Invalid Games device signer request.");
                }
                // The same purpose check is passed in again as a callback, so SignExistingMessage
                // can apply it to the message it is given.
                byte[] commonSignature = CommonComputeKeyService.SignExistingMessage(
                    decoded,
                    commonAssurance,
                    commonFingerprint,
                    message => ValidCommonPayload(message, purpose));
                try {
                    Emit(new {
                        format = "syrivio-common-compute-device-signature",
                        version = 1,
                        signature = Base64Url(commonSignature)
                    });
                } finally {
                    CryptographicOperations.ZeroMemory(commonSignature);
                }
                return 0;
            }
            // All remaining operations need --installation-id. Because this lookup runs before the
            // operation name is checked, an unknown operation without that flag is rejected here
            // as GDS-REQUEST.
            string installationId =
                Required(options, "--installation-id", InstallationIdentifierPattern());
            if (operation == "public-key") {
                // The count of one allows only --installation-id. LoadOrCreate may create the key,
                // and the warm-up signature proves the key can sign before its public key is
                // emitted.
                if (options.Count != 1) {
                    throw new ArgumentException("Invalid Games device signer request.");
                }
                using InstallationKey installationKey = LoadOrCreate(installationId);
                Warmup(installationKey);
                Emit(PublicRegistration(
                    installationKey,
                    "syrivio-installation-key"));
                return 0;
            }
            if (operation == "warmup") {
                if (options.Count != 1) {
                    throw new ArgumentException("Invalid Games device signer request.");
                }
                using InstallationKey installationKey = LoadOrCreate(installationId);
                Warmup(installationKey);
                Emit(new {
                    format = "telrilin-device-key-warmup",
                    version = 1,
                    result = "passed"
                });
                return 0;
            }
            // Sign takes exactly eight flags: the seven read below plus --installation-id.
            if (operation != "sign" || options.Count != 8) {
                throw new ArgumentException("Invalid Games device signer request.");
            }
            string method = Required(options, "--method");
            string path = Required(options, "--path");
            string bodySha256 = Required(options, "--body-sha256");
            string timestamp = Required(options, "--timestamp");
            string nonce = Required(options, "--nonce");
            string expectedAssurance = Required(options, "--expected-assurance");
            string expectedFingerprint = Required(options, "--expected-fingerprint", Sha256Pattern());
            // The method must be exactly "POST". The path must be in AllowedPaths, and the body
            // hash, timestamp and nonce must match their patterns.
            if (method != "POST"
                || !AllowedPaths.Contains(path)
                || !Sha256Pattern().IsMatch(bodySha256)
                || !TimestampPattern().IsMatch(timestamp)
                || !NoncePattern().IsMatch(nonce)) {
                throw new ArgumentException("Invalid Games device signer request.");
            }
            // Decoding the nonce again rejects a 43-character value that fits NoncePattern but
            // does not round-trip canonically. The length check rejects anything that does not
            // decode to 32 bytes.
            byte[]? nonceBytes = DecodeBase64Url(nonce);
            if (nonceBytes?.Length != 32) {
                throw new ArgumentException("Invalid Games device signer request.");
            }
            // The trailing empty string makes the proof end with a newline. For example:
            // "syrivio-installation-proof-v1\nPOST\n/v1/feedback\n<body
            // sha>\n<timestamp>\n<nonce>\n<installation id>\n".
            string proof = string.Join(
                "\n",
                "syrivio-installation-proof-v1",
                method,
                path,
                bodySha256,
                timestamp,
                nonce,
                installationId,
                string.Empty);
            using InstallationKey key = LoadExistingExact(
                installationId,
                expectedAssurance,
                expectedFingerprint);
            // The key is signed with only if it exists under exactly the expected assurance and
            // its fingerprint matches. The signature is over the ASCII bytes of the proof.
            byte[] signature = Sign(key, Encoding.ASCII.GetBytes(proof));
            Emit(new {
                format = "syrivio-installation-signature",
                version = 1,
                signature = Base64Url(signature)
            });
            return 0;
        } catch (GamesSignerDiagnosticException error) {
            Reject(error.Code);
            return 1;
        } catch (ArgumentException) {
            Reject("GDS-REQUEST");
            return 1;
        } catch (CryptographicException) {
            Reject("GDS-CRYPTO");
            return 1;
        } catch {
            Reject("GDS-INTERNAL");
            return 1;
        }
    }

    /// <summary>
    /// Fields are read as key/value pairs. An odd count, a key not starting with "--", an empty
    /// value, or a repeated key rejects the request; for example, ["--a", "1", "--a", "2"] fails at
    /// TryAdd.
    /// </summary>
    private static Dictionary<string, string> ParseArguments(IReadOnlyList<string> fields) {
        if (fields.Count % 2 != 0) {
            throw new ArgumentException("Invalid Games device signer request.");
        }
        Dictionary<string, string> values = new(StringComparer.Ordinal);
        for (int index = 0; index < fields.Count; index += 2) {
            string key = fields[index];
            string value = fields[index + 1];
            if (!key.StartsWith("--", StringComparison.Ordinal)
                || string.IsNullOrEmpty(value)
                || !values.TryAdd(key, value)) {
                throw new ArgumentException("Invalid Games device signer request.");
            }
        }
        return values;
    }

    /// <summary>
    /// A missing key, an empty value and a pattern mismatch all raise the same ArgumentException,
    /// which Run reports as GDS-REQUEST.
    /// </summary>
    private static string Required(
        IReadOnlyDictionary<string, string> values,
        string key,
        Regex? pattern = null) {
        if (!values.TryGetValue(key, out string? value)
            || value.Length == 0
            || pattern is not null && !pattern.IsMatch(value)) {
            throw new ArgumentException("Invalid Games device signer request.");
        }
        return value;
    }

    /// <summary>
    /// Exports only the public point and builds the 65-byte uncompressed encoding 0x04 || X || Y.
    /// The fingerprint is the lowercase hex SHA-256 of those bytes, computed the same way as in
    /// Fingerprint.
    /// </summary>
    private static object PublicRegistration(
        InstallationKey installationKey, string format) {
        ECParameters parameters;
        try {
            using var ecdsa = new ECDsaCng(installationKey.Key);
            parameters = ecdsa.ExportParameters(false);
        } catch (CryptographicException error) {
            throw new GamesSignerDiagnosticException("GDS-PUBLIC-EXPORT", error);
        }
        byte[]? x = parameters.Q.X;
        byte[]? y = parameters.Q.Y;
        // Unlike Fingerprint, a missing or short coordinate here raises a CryptographicException,
        // which Run reports as GDS-CRYPTO rather than GDS-PUBLIC-EXPORT.
        if (x is null || x.Length != 32 || y is null || y.Length != 32) {
            throw new CryptographicException(
                "Games installation public key is unavailable.");
        }
        byte[] uncompressed = new byte[65];
        uncompressed[0] = 0x04;
        Buffer.BlockCopy(x, 0, uncompressed, 1, x.Length);
        Buffer.BlockCopy(y, 0, uncompressed, 33, y.Length);
        return new {
            format,
            version = 1,
            public_key = Base64Url(uncompressed),
            fingerprint = Convert.ToHexString(SHA256.HashData(uncompressed)).ToLowerInvariant(),
            assurance = installationKey.Assurance
        };
    }

    /// <summary>
    /// A test signature with the key; any CryptographicException, including a wrong length, is
    /// reported as GDS-STARTUP-SIGN.
    /// </summary>
    private static void Warmup(InstallationKey installationKey) {
        string message = string.Join(
            "\n",
            WarmupDomain,
            WarmupTimestamp,
            string.Empty);
        byte[]? signature = null;
        try {
            using var ecdsa = new ECDsaCng(installationKey.Key);
            signature = ecdsa.SignData(
                Encoding.ASCII.GetBytes(message),
                HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
            // A P-256 signature in IEEE P1363 format is r and s at 32 bytes each, which makes 64
            // bytes.
            if (signature.Length != 64) {
                throw new CryptographicException(
                    "Invalid Games installation warm-up signature.");
            }
        } catch (CryptographicException error) {
            throw new GamesSignerDiagnosticException("GDS-STARTUP-SIGN", error);
        } finally {
            if (signature is not null) {
                CryptographicOperations.ZeroMemory(signature);
            }
        }
    }

    /// <summary>
    /// Any signing failure is wrapped as GDS-SIGN. A result whose length is not 64 raises a
    /// CryptographicException, which Run maps to GDS-CRYPTO.
    /// </summary>
    private static byte[] Sign(InstallationKey key, byte[] payload) {
        byte[] signature;
        try {
            using var ecdsa = new ECDsaCng(key.Key);
            signature = ecdsa.SignData(
                payload,
                HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        } catch (CryptographicException error) {
            throw new GamesSignerDiagnosticException("GDS-SIGN", error);
        }
        if (signature.Length != 64) {
            throw new CryptographicException("Invalid Games device signature.");
        }
        return signature;
    }

    private static bool ValidCommonPayload(byte[] payload, string purpose) {
        // Every purpose requires a non-empty payload that ends with a newline byte (10).
        if (payload.Length == 0 || payload[^1] != 10) return false;
        // For admission, the payload must be at most 2,048 bytes, start with the fixed header and
        // "games" lines, and contain only printable ASCII and newlines.
        if (purpose == "admission") {
            byte[] prefix = Encoding.ASCII.GetBytes(
                "syrivio-common-compute-admission-proof-v2" + "\n"
                + "games" + "\n");
            return payload.Length <= 2_048
                && payload.AsSpan().StartsWith(prefix)
                && payload.All(value => value == '\n' || value is >= 32 and <= 126);
        }
        if (purpose == "operation") {
            if (payload.Length > 2_048
                || !payload.All(value => value == '\n' || value is >= 32 and <= 126)) {
                return false;
            }
            // Because the payload ends with a newline, splitting gives nine lines plus an empty
            // last field, which is why there are ten fields and fields[9] must be empty.
            string[] fields = Encoding.ASCII.GetString(payload).Split('\n');
            return fields.Length == 10
                && fields[0] == "syrivio-common-compute-operation-proof-v2"
                && fields[1] == "POST"
                && fields[2] is "/v1/compute/quotes"
                    or "/v1/compute/checkouts"
                    or "/v1/compute/payments/status"
                    or "/v1/compute/jobs"
                    or "/v1/compute/jobs/status"
                    or "/v1/compute/jobs/execution-specs"
                    or "/v1/compute/jobs/work-plans"
                    or "/v1/compute/jobs/work-executions"
                    or "/v1/compute/account/status"
                    or "/v1/compute/self-reuse"
                    or "/v1/localize/runtime/routes"
                    or "/v1/localize/runtime/grants"
                    or "/v1/localize/quest/apk-signing-blocks"
                && fields[3] == "games"
                && Sha256Pattern().IsMatch(fields[4])
                && Sha256Pattern().IsMatch(fields[5])
                && Sha256Pattern().IsMatch(fields[6])
                && TimestampPattern().IsMatch(fields[7])
                && NoncePattern().IsMatch(fields[8])
                && fields[9].Length == 0;
        }
        // The network purposes each use a different header that ends with a NUL byte. After the
        // header comes a body of at least 3 bytes that starts with '{' and ends with a newline.
        string? prefixText = purpose switch {
            "network-heartbeat" => "SYRIVIO-COMMON-COMPUTE-PROVIDER-HEARTBEAT-V2\0",
            "network-poll" => "SYRIVIO-COMMON-COMPUTE-WORK-POLL-V1\0",
            "network-result" => "SYRIVIO-COMMON-COMPUTE-RESULT-ATTESTATION-V1\0",
            _ => null
        };
        if (prefixText is not null) {
            byte[] prefix = Encoding.ASCII.GetBytes(prefixText);
            if (payload.Length > 16_384 || !payload.AsSpan().StartsWith(prefix)) return false;
            Span<byte> body = payload.AsSpan(prefix.Length);
            if (body.Length < 3 || body[0] != '{' || body[^1] != 10) return false;
            foreach (byte value in body) {
                // && binds tighter than ||, so this rejects NUL and CR outright, and rejects any
                // other byte outside printable ASCII unless it is a newline.
                if (value is 0 or 13 || value != 10 && value is < 32 or > 126)
                    return false;
            }
            return true;
        }
        // Artifact-operation follows the same body rules as the network purposes but with its own
        // header. Any purpose not handled above returns false.
        if (purpose != "artifact-operation") return false;
        byte[] prefixBytes = Encoding.ASCII.GetBytes(
            "TELRILIN-LOCALIZE-CLIENT-OPERATION-V1\0");
        if (payload.Length > 16_384
            || !payload.AsSpan().StartsWith(prefixBytes)) {
            return false;
        }
        Span<byte> artifactBody = payload.AsSpan(prefixBytes.Length);
        if (artifactBody.Length < 3 || artifactBody[0] != '{'
            || artifactBody[^1] != 10) {
            return false;
        }
        foreach (byte value in artifactBody) {
            if (value is 0 or 13 || value != '\n' && value is < 32 or > 126) {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Validates the id before building the key name, so a malformed id never reaches CNG.
    /// </summary>
    private static InstallationKey LoadOrCreate(string installationId) {
        if (!InstallationIdentifierPattern().IsMatch(installationId)) {
            throw new ArgumentException("Invalid Games installation identifier.");
        }
        return LoadOrCreateName(KeyPrefix + installationId);
    }

    private static InstallationKey LoadOrCreateName(string name) {
        // Collects each failed creation attempt. When the "cng" attempt fails, every error
        // collected so far is wrapped into GDS-KEY-CREATE; failures under other assurances are
        // rethrown unchanged.
        var creationErrors = new List<Exception>();
        return CommonComputeKeyService.SelectOrCreateSigningIdentity(
            (instanceName, assurance) => {
                CngProvider provider = assurance == "tpm"
                    ? PlatformProvider
                    : SoftwareProvider;
                return !CngKey.Exists(instanceName, provider)
                    ? null
                    : new InstallationKey(
                        CngKey.Open(instanceName, provider, CngKeyOpenOptions.None),
                        assurance);
            },
            assurance => {
                try {
                    return Create(
                        name,
                        assurance == "tpm" ? PlatformProvider : SoftwareProvider,
                        assurance);
                } catch (CryptographicException error) {
                    creationErrors.Add(error);
                    if (assurance == "cng") {
                        throw new GamesSignerDiagnosticException(
                            "GDS-KEY-CREATE",
                            new AggregateException(creationErrors));
                    }
                    throw;
                }
            },
            Fingerprint,
            key => key.Dispose(),
            createNew: true,
            name);
    }

    private static InstallationKey LoadExistingExact(
        string installationId, string assurance, string expectedFingerprint) {
        if (!InstallationIdentifierPattern().IsMatch(installationId)) {
            throw new ArgumentException("Invalid Games installation identifier.");
        }
        return LoadExistingExactName(
            KeyPrefix + installationId,
            assurance,
            expectedFingerprint);
    }

    /// <summary>
    /// An assurance other than "tpm" or "cng" is a request error. A key that does not exist gives
    /// GDS-KEY-UNAVAILABLE, and an open failure gives GDS-KEY-OPEN.
    /// </summary>
    private static InstallationKey LoadExistingExactName(
        string name, string assurance, string expectedFingerprint) {
        CngProvider provider = assurance switch {
            "tpm" => PlatformProvider,
            "cng" => SoftwareProvider,
            _ => throw new ArgumentException("Invalid Games key assurance.")
        };
        CngKey key;
        try {
            if (!CngKey.Exists(name, provider)) {
                throw new GamesSignerDiagnosticException("GDS-KEY-UNAVAILABLE");
            }
            key = CngKey.Open(name, provider, CngKeyOpenOptions.None);
        } catch (GamesSignerDiagnosticException) {
            throw;
        } catch (CryptographicException error) {
            throw new GamesSignerDiagnosticException("GDS-KEY-OPEN", error);
        }
        var installationKey = new InstallationKey(key, assurance);
        try {
            if (!string.Equals(
                Fingerprint(installationKey),
                expectedFingerprint,
                StringComparison.Ordinal)) {
                throw new GamesSignerDiagnosticException("GDS-KEY-MISMATCH");
            }
            return installationKey;
        } catch {
            installationKey.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Returns the same lowercase hex SHA-256 of the 65-byte uncompressed point that
    /// PublicRegistration emits, so it can be compared ordinally with an expected fingerprint.
    /// </summary>
    private static string Fingerprint(InstallationKey installationKey) {
        ECParameters parameters;
        try {
            using var ecdsa = new ECDsaCng(installationKey.Key);
            parameters = ecdsa.ExportParameters(false);
        } catch (CryptographicException error) {
            throw new GamesSignerDiagnosticException("GDS-PUBLIC-EXPORT", error);
        }
        byte[]? x = parameters.Q.X;
        byte[]? y = parameters.Q.Y;
        if (x is null || x.Length != 32 || y is null || y.Length != 32) {
            throw new GamesSignerDiagnosticException("GDS-PUBLIC-EXPORT");
        }
        byte[] uncompressed = new byte[65];
        uncompressed[0] = 0x04;
        Buffer.BlockCopy(x, 0, uncompressed, 1, x.Length);
        Buffer.BlockCopy(y, 0, uncompressed, 33, y.Length);
        return Convert.ToHexString(SHA256.HashData(uncompressed)).ToLowerInvariant();
    }

    private static InstallationKey Create(
        string name, CngProvider provider, string assurance) {
        // The new key is not exportable, can only sign, and never shows a UI prompt. The algorithm
        // below makes it a P-256 ECDSA key.
        var parameters = new CngKeyCreationParameters {
            Provider = provider,
            ExportPolicy = CngExportPolicies.None,
            KeyUsage = CngKeyUsages.Signing,
            KeyCreationOptions = CngKeyCreationOptions.None,
            UIPolicy = new CngUIPolicy(CngUIProtectionLevels.None)
        };
        return new InstallationKey(
            CngKey.Create(CngAlgorithm.ECDsaP256, name, parameters),
            assurance);
    }

    private static byte[]? DecodeBase64Url(string value) {
        // Maps base64url back to the standard alphabet and pads to a multiple of four. For
        // example, 43 characters get one '=', while a length of 1 modulo 4 gets three and fails to
        // decode.
        string encoded = value.Replace('-', '+').Replace('_', '/');
        encoded += new string('=', (4 - encoded.Length % 4) % 4);
        try {
            byte[] decoded = Convert.FromBase64String(encoded);
            // Re-encoding and comparing accepts only canonical unpadded base64url. Input
            // containing '+', '/' or '=' fails to round-trip and returns null.
            return Base64Url(decoded) == value ? decoded : null;
        } catch (FormatException) {
            return null;
        }
    }

    /// <summary>
    /// Standard base64 with the padding removed, '+' changed to '-' and '/' changed to '_'.
    /// </summary>
    private static string Base64Url(ReadOnlySpan<byte> value) =>
        Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static void Emit(object value) {
        // Writes each result as one JSON line using the serializer options from
        // GamesHostContract.Json.
        Console.Out.WriteLine(JsonSerializer.Serialize(value, GamesHostContract.Json));
    }

    private static void Reject(string code) {
        // Only the diagnostic code is written, never the exception message or its details.
        Console.Error.WriteLine("Games device signer rejected request [" + code + "]");
    }
}
