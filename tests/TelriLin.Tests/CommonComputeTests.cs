using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using SyriVio.Common.Windows;
using Xunit;

namespace TelriLin.Tests;

public class CommonComputeTests
{
    private sealed class TestKey(string assurance)
    {
        internal string Assurance { get; } = assurance;
        internal bool Disposed { get; set; }
    }

    private static TestKey Select(
        Func<string, string, TestKey?> open,
        Func<string, TestKey> create,
        bool createNew,
        Func<TestKey, string>? fingerprint = null) =>
        CommonComputeKeyService.SelectOrCreateSigningIdentity(
            open, create, fingerprint ?? (_ => "fingerprint"), key => key.Disposed = true, createNew, "key-name");

    [Fact]
    public void ExistingKeysAreTakenTpmFirstAndNothingIsCreatedUnlessAsked()
    {
        var opened = new List<string>();
        var created = new List<string>();
        TestKey Create(string assurance)
        {
            created.Add(assurance);
            return new TestKey(assurance);
        }

        Assert.Equal("tpm", Select((name, assurance) =>
        {
            opened.Add(name + ":" + assurance);
            return new TestKey(assurance);
        }, Create, createNew: false).Assurance);
        Assert.Equal(["key-name:tpm"], opened);
        Assert.Equal("cng", Select((_, assurance) => assurance == "tpm" ? throw new CryptographicException() : new TestKey(assurance), Create, createNew: false).Assurance);

        Assert.Throws<CryptographicException>(() => Select((_, _) => null, Create, createNew: false));
        Assert.Empty(created);
    }

    [Fact]
    public void CreationFallsBackToCngAndAKeyWhoseFingerprintFailsIsDisposed()
    {
        var created = Select(
            (_, _) => null,
            assurance => assurance == "tpm" ? throw new CryptographicException() : new TestKey(assurance),
            createNew: true);
        Assert.Equal("cng", created.Assurance);

        var existing = new TestKey("cng");
        Assert.Throws<CryptographicException>(() => Select(
            (_, assurance) => assurance == "cng" ? existing : null,
            _ => throw new InvalidOperationException(),
            createNew: true,
            _ => throw new CryptographicException()));
        Assert.True(existing.Disposed);
        Assert.False(created.Disposed);
    }

    [Fact]
    public void TransportPeerKeyMustBeCanonicalAndMatchItsFingerprint()
    {
        var point = new byte[65];
        point[0] = 0x04;
        point[64] = 7;
        var publicKey = Base64Url.EncodeToString(point);
        var fingerprint = Convert.ToHexStringLower(SHA256.HashData(point));
        var shortPoint = point[..64];

        Assert.Throws<ArgumentException>(() => CommonComputeKeyService.AgreeTransport(publicKey + "=", fingerprint));
        const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789-_";
        var trailingBits = publicKey[..^1] + alphabet[alphabet.IndexOf(publicKey[^1]) ^ 1];
        Assert.Throws<ArgumentException>(() => CommonComputeKeyService.AgreeTransport(trailingBits, fingerprint));
        Assert.Throws<ArgumentException>(() => CommonComputeKeyService.AgreeTransport("+" + publicKey[1..], fingerprint));
        Assert.Throws<ArgumentException>(() => CommonComputeKeyService.AgreeTransport(publicKey, new string('0', 64)));
        Assert.Throws<ArgumentException>(() => CommonComputeKeyService.AgreeTransport(
            Base64Url.EncodeToString(shortPoint), Convert.ToHexStringLower(SHA256.HashData(shortPoint))));
    }

    [Fact]
    public void AdmissionMessageIsThePrefixAndFourLines()
    {
        Assert.Equal(
            "syrivio-common-compute-admission-proof-v2\ngames\ninstallation\nbody\n1700000000\nnonce\n",
            Encoding.ASCII.GetString(CommonComputeEncoding.InstallationAdmissionMessage("installation", "body", "1700000000", "nonce")));
        Assert.Throws<ArgumentException>(() => CommonComputeEncoding.InstallationAdmissionMessage("installation", "body\nforged", "1700000000", "nonce"));
        Assert.Throws<ArgumentException>(() => CommonComputeEncoding.InstallationAdmissionMessage("installation", "body", "1700000000", "nonc\u00e9"));
    }
}
