/*
 * Checks that the current process was started by the runtime\telrilin-service.exe that sits beside
 * it, and that both files carry matching signatures. AuthorizeCaller builds the expected parent
 * path from the host's own directory. It finds the real parent through a process snapshot and
 * compares the two files by volume and file index. It also rejects reparse points on the way to
 * each root, then checks embedded signatures and the signer subject names. Every failure is raised
 * as a GamesSignerDiagnosticException whose Code names the failing step.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
namespace TelriLin.Windows;
internal static class GamesSignerSecurity
{
    /// <summary>
    /// Lets a missing signature be told apart from other nonzero results of
    /// VerifyEmbeddedSignature.
    /// </summary>
    private const uint TrustENoSignature = unchecked((uint)0x800B0100);
    /// <summary>
    /// Non-strict check, so a host and parent that both lack a signature are let through.
    /// </summary>
    internal static void AuthorizeCommonCaller() => AuthorizeCaller(false);
    /// <summary>
    /// strict is true for requests that hand control to code from outside the product: an
    /// unsigned host and parent are then refused like any other trust failure.
    /// </summary>
    internal static void AuthorizeCaller(bool strict)
    {
        string host;
        try
        {
            // A null ProcessPath becomes InvalidOperationException, so it shares the GDS-HOST-PATH
            // code with bad paths.
            host = Path.GetFullPath(
                Environment.ProcessPath ?? throw new InvalidOperationException());
        }
        catch (Exception exception) when (
            exception is ArgumentException or InvalidOperationException)
        {
            throw new GamesSignerDiagnosticException("GDS-HOST-PATH", exception);
        }
        var root = Path.GetDirectoryName(host)
                   ?? throw new GamesSignerDiagnosticException("GDS-APP-ROOT");
        // The one parent image accepted; for a host in root this is
        // root\runtime\telrilin-service.exe.
        var canonical = Path.GetFullPath(Path.Combine(
            root, "runtime", "telrilin-service.exe"));
        int parentProcessId;
        try { parentProcessId = ParentProcessId(); }
        catch (Exception exception) when (
            exception is System.ComponentModel.Win32Exception or
                InvalidOperationException or OverflowException)
        {
            throw new GamesSignerDiagnosticException(
                "GDS-PARENT-PROCESS", exception);
        }
        string parent;
        try { parent = ProcessImagePath(parentProcessId); }
        catch (Exception exception) when (
            exception is ArgumentException or InvalidOperationException
                or System.ComponentModel.Win32Exception)
        {
            throw new GamesSignerDiagnosticException(
                "GDS-PARENT-IMAGE", exception);
        }
        var parentDirectory = Path.GetDirectoryName(parent);
        // parentRoot is the directory above runtime, and the reparse walk for the parent stops
        // there.
        var parentRoot = parentDirectory is null
            ? null
            : Path.GetDirectoryName(parentDirectory);
        // This only checks the directory name; the identity test below ties the parent to the
        // canonical file itself.
        if (parentDirectory is null || parentRoot is null ||
            !string.Equals(
                Path.GetFileName(parentDirectory), "runtime",
                StringComparison.OrdinalIgnoreCase))
        {
            throw new GamesSignerDiagnosticException("GDS-PARENT-LAYOUT");
        }

        GamesNativeMethods.FileIdentity hostIdentity, parentIdentity;
        try
        {
            hostIdentity = GamesNativeMethods.Identity(canonical);
            parentIdentity = GamesNativeMethods.Identity(parent);
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException
                or System.ComponentModel.Win32Exception)
        {
            throw new GamesSignerDiagnosticException(
                "GDS-PARENT-IDENTITY", exception);
        }
        // The same volume serial and file index mean both paths name one file. Requiring exactly
        // one link refuses a file that is also reachable under another hard-linked name.
        if (hostIdentity.VolumeSerialNumber !=
                parentIdentity.VolumeSerialNumber
            || hostIdentity.FileIndex != parentIdentity.FileIndex
            || hostIdentity.NumberOfLinks != 1
            || parentIdentity.NumberOfLinks != 1)
        {
            throw new GamesSignerDiagnosticException("GDS-PARENT-IDENTITY");
        }
        // A junction or symlink anywhere between either file and its root fails the check.
        if (HasReparsePoint(canonical, root) ||
            HasReparsePoint(parent, parentRoot))
        {
            throw new GamesSignerDiagnosticException("GDS-PARENT-REPARSE");
        }

        // Zero means the signature verified; any other value is a failure status.
        var hostTrust = GamesNativeMethods.VerifyEmbeddedSignature(host);
        if (hostTrust != 0)
        {
            var installedParentTrust =
                GamesNativeMethods.VerifyEmbeddedSignature(parent);
            // The exception is made only when both files report no signature; any other failure on
            // the host throws.
            var installedPairTrustBroken =
                hostTrust == TrustENoSignature &&
                installedParentTrust == TrustENoSignature;
            if (strict || !installedPairTrustBroken)
            {
                throw new GamesSignerDiagnosticException(
                    $"GDS-HOST-TRUST-{hostTrust:X8}");
            }
            // The non-strict unsigned pair returns here without the parent trust and publisher
            // checks.
            return;
        }

        var parentTrust = GamesNativeMethods.VerifyEmbeddedSignature(parent);
        if (parentTrust != 0)
        {
            throw new GamesSignerDiagnosticException(
                $"GDS-PARENT-TRUST-{parentTrust:X8}");
        }
        X509Certificate2 hostCertificate;
        try
        {
            // CreateFromSignedFile reads the signer certificate from the file's embedded
            // signature.
            hostCertificate = new X509Certificate2(
                X509Certificate.CreateFromSignedFile(host));
        }
        catch (System.Security.Cryptography.CryptographicException exception)
        {
            throw new GamesSignerDiagnosticException(
                "GDS-HOST-CERTIFICATE", exception);
        }
        X509Certificate2 parentCertificate;
        try
        {
            parentCertificate = new X509Certificate2(
                X509Certificate.CreateFromSignedFile(parent));
        }
        catch (System.Security.Cryptography.CryptographicException exception)
        {
            // The host certificate is not yet under a using block, so it is disposed by hand here.
            hostCertificate.Dispose();
            throw new GamesSignerDiagnosticException(
                "GDS-PARENT-CERTIFICATE", exception);
        }
        using (hostCertificate)
        using (parentCertificate)
        {
            // Raw encoded subject names are compared byte for byte, so an equal name with
            // different encoding still counts as a different publisher.
            if (!hostCertificate.SubjectName.RawData.AsSpan()
                    .SequenceEqual(parentCertificate.SubjectName.RawData))
            {
                throw new GamesSignerDiagnosticException("GDS-PUBLISHER");
            }
        }
    }
    private static int ParentProcessId()
    {
        // Snapshot entries hold process ids as uint, so the current id is converted for
        // comparison.
        var processId = unchecked((uint)Environment.ProcessId);
        var item = new GamesNativeMethods.ProcessEntry32
        {
            Size = (uint)Marshal.SizeOf<GamesNativeMethods.ProcessEntry32>(),
        };
        var snapshot = GamesNativeMethods.CreateToolhelp32Snapshot(2u, 0u);
        if (snapshot == GamesNativeMethods.InvalidHandleValue)
        {
            throw new System.ComponentModel.Win32Exception(
                Marshal.GetLastWin32Error());
        }
        try
        {
            if (!GamesNativeMethods.Process32First(snapshot, ref item))
            {
                throw new System.ComponentModel.Win32Exception(
                    Marshal.GetLastWin32Error());
            }
            do
            {
                if (item.ProcessId == processId)
                {
                    // A parent id above int.MaxValue throws OverflowException, which the caller
                    // maps to GDS-PARENT-PROCESS.
                    return checked((int)item.ParentProcessId);
                }
                // Size is set again before each Process32Next call.
                item.Size = (uint)Marshal.SizeOf<
                    GamesNativeMethods.ProcessEntry32>();
            } while (GamesNativeMethods.Process32Next(snapshot, ref item));
        }
        finally { GamesNativeMethods.CloseHandle(snapshot); }
        // Reached when the snapshot holds no entry for the current process id.
        throw new InvalidOperationException(
            "The Games signer parent is unavailable.");
    }
    private static string ProcessImagePath(int processId)
    {
        using var parent = Process.GetProcessById(processId);
        // A missing main module becomes InvalidOperationException and is reported as
        // GDS-PARENT-IMAGE.
        var path = parent.MainModule?.FileName
                   ?? throw new InvalidOperationException(
                       "The Games signer parent image is unavailable.");
        return Path.GetFullPath(path);
    }
    /// <summary>
    /// Returns true if the file or any directory up to and including root is a reparse point. It
    /// also returns true when root is never reached, so a file outside root fails.
    /// </summary>
    private static bool HasReparsePoint(string path, string root)
    {
        var file = new FileInfo(path);
        if ((file.Attributes & FileAttributes.ReparsePoint) != 0) { return true; }
        // Trailing separators are trimmed on both sides so that a root written with or without a
        // final separator still matches.
        var canonicalRoot = Path.GetFullPath(root)
            .TrimEnd(Path.DirectorySeparatorChar);
        for (var directory = file.Directory;
             directory is not null;
             directory = directory.Parent)
        {
            if ((directory.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                return true;
            }
            if (string.Equals(
                    directory.FullName.TrimEnd(Path.DirectorySeparatorChar),
                    canonicalRoot,
                    StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }
        return true;
    }
}
/// <summary>
/// Its message is always the same, and only Code shows which check failed.
/// </summary>
internal sealed class GamesSignerDiagnosticException : Exception
{
    internal GamesSignerDiagnosticException(string code, Exception? inner = null)
        : base("The Games signer failed closed.", inner)
    {
        Code = code;
    }
    internal string Code { get; }
}
