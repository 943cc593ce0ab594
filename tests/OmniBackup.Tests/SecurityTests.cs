/*
 * Tests RansomwareRecoveryService, RansomwareShield and BackupFolderWatcher against files in a
 * temp folder. XOR recovery finds its key by comparing the locked file's first bytes with the
 * known signature for the given extension. The scan matches ransomware extensions, the shadow-copy
 * restore copies a folder beneath a device path, the shield checks an archive against its sidecar
 * hash, and the watcher raises events that the test polls for.
 */
using OmniBackup.Core.Security;
using OmniBackup.Security;

namespace OmniBackup.Tests;

public class SecurityTests
{
    [Fact]
    public void Xor_decryption_finds_the_key_from_the_file_signature()
    {
        using var tmp = new TempDir();
        // The file's signature bytes are followed by three payload bytes, all of which must come
        // back intact.
        var png = new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3 };
        // Every byte is XORed with 0x5A, so that single byte is the key to recover.
        File.WriteAllBytes(tmp.Path("photo.png.locked"), png.Select(b => (byte)(b ^ 0x5A)).ToArray());
        var service = new RansomwareRecoveryService();

        // The extension is passed in upper case and still matches. The "out" folder does not exist
        // yet, so the service must create it.
        var result = service.TryXorDecrypt(tmp.Path("photo.png.locked"), ".PNG", tmp.Path("out", "photo.png"));

        Assert.True(result.Success);
        Assert.Equal(0x5A, result.Key);
        Assert.Equal(png, File.ReadAllBytes(tmp.Path("out", "photo.png")));
        // With no known signature for the extension, there is nothing to compare against and
        // recovery fails.
        Assert.False(service.TryXorDecrypt(tmp.Path("photo.png.locked"), ".unknown", tmp.Path("x")).Success);
        var mp4 = new byte[] { 0, 0, 0, 0x18, 0x66, 0x74, 0x79, 0x70, 0x69, 0x73, 0x6F, 0x6D };
        // This second format uses a different key, 0x33, so the key really is derived from each
        // file's own bytes.
        File.WriteAllBytes(tmp.Path("clip.mp4.locked"), mp4.Select(b => (byte)(b ^ 0x33)).ToArray());
        Assert.Equal(0x33, service.TryXorDecrypt(tmp.Path("clip.mp4.locked"), ".mp4", tmp.Path("out", "clip.mp4")).Key);
        Assert.Equal(mp4, File.ReadAllBytes(tmp.Path("out", "clip.mp4")));
        // A one-byte file is too short to match a signature, so recovery fails instead of
        // guessing.
        File.WriteAllBytes(tmp.Path("tiny.locked"), [0x01]);
        Assert.False(service.TryXorDecrypt(tmp.Path("tiny.locked"), ".png", tmp.Path("x")).Success);
    }

    [Fact]
    public void Scan_lists_files_with_ransomware_extensions()
    {
        using var tmp = new TempDir();
        // The upper-case extension must still be found, and so must the file in a nested folder.
        // The plain .docx must not be reported.
        tmp.Write("docs/report.docx.LOCKED", "x");
        tmp.Write("docs/deep/a.wncry", "x");
        tmp.Write("docs/fine.docx", "x");

        var found = new RansomwareRecoveryService().ScanForEncryptedFiles(tmp.Path("docs"));

        // OriginalExt is expected to keep the extension's case exactly as it appears on disk.
        Assert.Equal(new[] { ".LOCKED", ".wncry" }, found.Select(f => f.OriginalExt).Order());
        // A missing folder yields an empty result rather than an exception.
        Assert.Empty(new RansomwareRecoveryService().ScanForEncryptedFiles(tmp.Path("missing")));
    }

    [Fact]
    public async Task Restore_from_a_shadow_copy_copies_the_folder_below_the_device_object()
    {
        using var tmp = new TempDir();
        // The service joins device object and relative path with a backslash, as Windows names them.
        var device = tmp.Path("HarddiskVolumeShadowCopy1");
        // The folder to copy sits directly under the fake device path, as the relative path
        // "Users".
        var folder = device + "\\Users";
        Directory.CreateDirectory(Path.Combine(folder, "sub"));
        File.WriteAllText(Path.Combine(folder, "a.txt"), "a");
        File.WriteAllText(Path.Combine(folder, "sub", "b.txt"), "b");
        var seen = new List<string>();

        // SyncProgress fills the list on the calling thread, so every report is in place by the
        // time the asserts run.
        var (restored, failed) = await new RansomwareRecoveryService().RestoreFromShadowAsync(
            device, "Users", tmp.Path("target"), new SyncProgress<string>(seen));

        Assert.Equal((2, 0), (restored, failed));
        // Progress reports paths relative to the copied folder, with subfolders joined by the
        // platform separator.
        Assert.Equal(new[] { "a.txt", Path.Combine("sub", "b.txt") }, seen.Order());
        Assert.Equal("b", File.ReadAllText(tmp.Path("target", "sub", "b.txt")));
        // A relative folder that does not exist gives (0, 0), and a null progress is accepted.
        Assert.Equal((0, 0), await new RansomwareRecoveryService().RestoreFromShadowAsync(device, "Nowhere", tmp.Path("t2"), null));
        // Without Windows' WMI the shadow-copy query fails, which must not read as "no shadow copies".
        if (!OperatingSystem.IsWindows())
            await Assert.ThrowsAsync<InvalidOperationException>(() => new RansomwareRecoveryService().ListShadowCopiesAsync());
    }

    [Fact]
    public void Shield_verify_detects_a_changed_archive_or_a_missing_sidecar()
    {
        using var tmp = new TempDir();
        var archive = tmp.Write("set.obk", "archive bytes");
        var shield = new RansomwareShield(new ListLogger());
        // Before Protect, there is no sidecar to compare against.
        Assert.Equal("Integrity sidecar missing", shield.Verify(archive).Message);

        shield.Protect(archive);
        Assert.True(shield.Verify(archive).IsValid);

        // The attributes are reset to Normal first, so the append is not blocked by anything
        // Protect set on the file.
        File.SetAttributes(archive, FileAttributes.Normal);
        File.AppendAllText(archive, "tampered");
        var tampered = shield.Verify(archive);
        Assert.False(tampered.IsValid);
        Assert.StartsWith("Hash mismatch", tampered.Message);
        File.Delete(archive);
        // The sidecar still exists here, so this message shows the missing archive is checked
        // separately.
        Assert.Equal("Archive missing", shield.Verify(archive).Message);
    }

    [Fact]
    public async Task Folder_watcher_alerts_on_ransomware_extensions_and_on_bursts()
    {
        using var tmp = new TempDir();
        var alerts = new List<SuspiciousActivityKind>();
        // The watched folder is never created by the test, so the watcher must create it before
        // the first write.
        using var watcher = new BackupFolderWatcher(tmp.Path("watched"), new ListLogger());
        // Events arrive on watcher threads, so every access to the list goes through the same
        // lock.
        watcher.SuspiciousActivityDetected += (_, e) => { lock (alerts) alerts.Add(e.Kind); };

        // A single .locky file should raise an extension alert but not count as a burst.
        File.WriteAllText(tmp.Path("watched", "doc.locky"), "x");
        await WaitFor(() => alerts.Contains(SuspiciousActivityKind.RansomwareExtension));
        lock (alerts) Assert.DoesNotContain(SuspiciousActivityKind.HighVolumeActivity, alerts);

        // 110 quick writes are expected to trip the high-volume alert.
        for (int i = 0; i < 110; i++) File.WriteAllText(tmp.Path("watched", $"f{i}.txt"), "x");
        await WaitFor(() => alerts.Contains(SuspiciousActivityKind.HighVolumeActivity));

        // This polls up to 100 times at 50 ms, about 5 seconds. A final assert makes a timeout
        // fail with the condition still false.
        async Task WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 100; i++)
            {
                lock (alerts) if (condition()) return;
                await Task.Delay(50);
            }
            lock (alerts) Assert.True(condition());
        }
    }
}
