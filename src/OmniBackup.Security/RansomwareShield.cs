/*
 * Protects a finished archive file on Windows in three steps. It records the archive's SHA-256 in
 * a read-only, hidden sidecar at the archive path plus ".integrity", marks the archive read-only,
 * and adds deny entries to its ACL. Protect runs these steps in that order and logs failures
 * instead of throwing, so a failing step skips the steps after it. Unprotect removes the deny
 * entries, attributes and sidecar. Verify rehashes the archive and compares the result with the
 * sidecar.
 */
using System.IO;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using OmniBackup.Core.Hashing;
using OmniBackup.Core.Logging;

namespace OmniBackup.Security;

/// <summary>
/// Multi-layered defense against ransomware tampering with backup archives:
/// 1) Read-only attribute + ACL deny on write/delete for Everyone, Users and Authenticated Users.
/// 2) SHA-256 integrity sidecar for tamper detection.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class RansomwareShield
{
    private readonly IAppLogger _logger;

    public RansomwareShield(IAppLogger logger) => _logger = logger;

    public void Protect(string archivePath)
    {
        // A missing archive is only logged, and no sidecar is written for it.
        if (!File.Exists(archivePath))
        {
            _logger.Warn($"Shield: archive not found '{archivePath}'.");
            return;
        }

        try
        {
            WriteIntegritySidecar(archivePath);
            HardenAttributes(archivePath);
            HardenAcl(archivePath);
            _logger.Info($"Shield: protected '{Path.GetFileName(archivePath)}'.");
        }
        catch (Exception ex)
        {
            _logger.Warn($"Shield protect failed for '{archivePath}': {ex.Message}");
        }
    }

    public void Unprotect(string archivePath)
    {
        try
        {
            if (File.Exists(archivePath))
            {
                // The ACL is reset before the read-only attribute is cleared, since the deny also
                // covers WriteAttributes.
                ResetAcl(archivePath);
                File.SetAttributes(archivePath, FileAttributes.Normal);
            }
            // Runs even when the archive is gone, so a leftover sidecar is still removed; its
            // read-only flag is cleared first because File.Delete fails on a read-only file.
            var sidecar = archivePath + ".integrity";
            if (File.Exists(sidecar))
            {
                File.SetAttributes(sidecar, FileAttributes.Normal);
                File.Delete(sidecar);
            }
        }
        catch (Exception ex)
        {
            _logger.Warn($"Shield unprotect failed: {ex.Message}");
        }
    }

    public ShieldVerification Verify(string archivePath)
    {
        var sidecar = archivePath + ".integrity";
        // The sidecar is checked first, so when both files are missing the message names the
        // sidecar.
        if (!File.Exists(sidecar)) return new ShieldVerification(false, "Integrity sidecar missing");
        if (!File.Exists(archivePath)) return new ShieldVerification(false, "Archive missing");

        // Surrounding whitespace is trimmed and case is ignored, so a sidecar ending in a newline
        // or written in uppercase still matches the same hash.
        var expected = File.ReadAllText(sidecar).Trim();
        var actual = Sha256Hasher.HashFile(archivePath);
        if (!string.Equals(expected, actual, StringComparison.OrdinalIgnoreCase))
            return new ShieldVerification(false, "Hash mismatch — possible tampering");
        return new ShieldVerification(true, "OK");
    }

    // ---- Internal ----
    private static void WriteIntegritySidecar(string archivePath)
    {
        var hash = Sha256Hasher.HashFile(archivePath);
        // A sidecar from an earlier Protect is read-only and hidden, which a rewrite would fail on.
        if (File.Exists(archivePath + ".integrity")) File.SetAttributes(archivePath + ".integrity", FileAttributes.Normal);
        File.WriteAllText(archivePath + ".integrity", hash);
        File.SetAttributes(archivePath + ".integrity", FileAttributes.ReadOnly | FileAttributes.Hidden);
    }

    private static void HardenAttributes(string archivePath)
    {
        // Replaces every existing attribute, such as Hidden, with just ReadOnly and Archive.
        File.SetAttributes(archivePath, FileAttributes.ReadOnly | FileAttributes.Archive);
    }

    private static void HardenAcl(string archivePath)
    {
        var info = new FileInfo(archivePath);
        var acl = info.GetAccessControl();
        // Explicit deny entries are evaluated before allow entries, so these rights are refused to
        // anyone in the three groups below even if another entry grants them.
        var denyRights = FileSystemRights.Write | FileSystemRights.DeleteSubdirectoriesAndFiles | FileSystemRights.Delete | FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership;
        var everyone = new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.WorldSid, null);
        var users = new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinUsersSid, null);
        var authUsers = new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.AuthenticatedUserSid, null);

        foreach (var sid in new[] { everyone, users, authUsers })
        {
            var rule = new FileSystemAccessRule(sid, denyRights, AccessControlType.Deny);
            acl.AddAccessRule(rule);
        }

        // Nothing changes on disk until the modified descriptor is written back here.
        info.SetAccessControl(acl);
    }

    private static void ResetAcl(string archivePath)
    {
        var info = new FileInfo(archivePath);
        var acl = info.GetAccessControl();
        // Only explicit entries are read, not inherited ones. Every explicit deny entry is removed
        // whatever its account, including any not added by HardenAcl.
        foreach (var rule in acl.GetAccessRules(true, false, typeof(System.Security.Principal.SecurityIdentifier)))
        {
            if (rule is FileSystemAccessRule ar && ar.AccessControlType == AccessControlType.Deny)
                acl.RemoveAccessRule(ar);
        }
        info.SetAccessControl(acl);
    }
}

/// <summary>
/// IsValid is true only when both files exist and the hashes agree; Message gives the failing
/// reason otherwise.
/// </summary>
public sealed record ShieldVerification(bool IsValid, string Message);
