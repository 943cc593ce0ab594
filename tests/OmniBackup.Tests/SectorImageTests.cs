/*
 * Tests SectorImageEngine's image verification and its refusals on restore and capture, without
 * touching a real disk. WriteImage builds an image by hand: a magic tag, a version, a
 * length-prefixed JSON header, then the raw sector bytes. Its integrity sidecar holds the SHA-256
 * of the sector bytes alone. Restore and capture are given inputs that must fail before any device
 * is opened.
 */
using System.Text;
using System.Text.Json;
using OmniBackup.Core.Backup;
using OmniBackup.Core.Encryption;
using OmniBackup.Core.Hashing;

namespace OmniBackup.Tests;

public class SectorImageTests
{
    /// <summary>An image laid out as SectorImageEngine writes it, with its integrity sidecar.</summary>
    private static string WriteImage(TempDir tmp, byte[] sectors)
    {
        var path = tmp.Path("disk.obki");
        // TotalBytes matches the sector payload, so the header describes exactly the bytes that
        // follow it.
        var header = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new SectorImageHeader { SectorSize = 512, TotalBytes = sectors.Length }));
        using (var fs = File.Create(path))
        {
            fs.Write(Encoding.ASCII.GetBytes("OBKI"));
            // The version and the header length are written as 4-byte ints in machine byte order,
            // just ahead of the JSON header.
            fs.Write(BitConverter.GetBytes(1));
            fs.Write(BitConverter.GetBytes(header.Length));
            fs.Write(header);
            fs.Write(sectors);
        }
        // Only the sectors are hashed, not the header, so VerifyImage has to skip past the header
        // before hashing.
        File.WriteAllText(path + ".integrity", Sha256Hasher.HashStream(new MemoryStream(sectors)));
        return path;
    }

    [Fact]
    public void Verify_hashes_the_sectors_after_the_header_against_the_sidecar()
    {
        using var tmp = new TempDir();
        // This is 4096 bytes cycling through 0–255, which fills eight 512-byte sectors.
        var sectors = Enumerable.Range(0, 4096).Select(i => (byte)i).ToArray();
        var image = WriteImage(tmp, sectors);
        Assert.True(SectorImageEngine.VerifyImage(image));

        // Overwriting the final byte changes the sector data, so the hash no longer matches the
        // sidecar. Deleting the sidecar must then also make verification fail.
        using (var fs = new FileStream(image, FileMode.Open)) { fs.Seek(-1, SeekOrigin.End); fs.WriteByte(0xEE); }
        Assert.False(SectorImageEngine.VerifyImage(image));
        File.Delete(image + ".integrity");
        Assert.False(SectorImageEngine.VerifyImage(image));
    }

    [Fact]
    public async Task Restore_refuses_a_foreign_image_an_encrypted_one_without_password_and_a_non_device_target()
    {
        using var tmp = new TempDir();
        var engine = new SectorImageEngine(new ListLogger());

        // This file does not start with the magic tag, so the failure message is expected to name
        // "OBKI".
        var foreign = tmp.Write("foreign.obki", "NOPE and some bytes");
        var r1 = await engine.RestoreAsync(foreign, @"\\.\PhysicalDrive9");
        Assert.Equal(BackupStatus.Failed, r1.Status);
        Assert.Contains("OBKI", r1.ErrorMessage);

        var image = WriteImage(tmp, new byte[1024]);
        var encrypted = tmp.Path("enc.obki");
        // The whole image, header included, is encrypted. Restoring it without a password must
        // fail with a message about the password.
        AesEncryptor.EncryptFile(image, encrypted, "pw");
        var r2 = await engine.RestoreAsync(encrypted, @"\\.\PhysicalDrive9");
        Assert.Equal(BackupStatus.Failed, r2.Status);
        Assert.Contains("password", r2.ErrorMessage);

        // With the right password, a target that is not a PhysicalDrive path is refused.
        var r3 = await engine.RestoreAsync(encrypted, tmp.Path("not-a-device"), "pw");
        Assert.Equal(BackupStatus.Failed, r3.Status);
        Assert.Contains("PhysicalDrive", r3.ErrorMessage);
    }

    [Fact]
    public async Task Capture_rejects_a_source_that_is_not_a_physical_drive_and_an_encrypted_job_without_password()
    {
        using var tmp = new TempDir();
        // A plain folder as source is not a physical drive, so the capture must fail.
        var job = new BackupJob { Type = BackupType.DiskImage, Sources = { tmp.Root }, DestinationPath = tmp.Path("out") };
        var r = await new SectorImageEngine(new ListLogger()).RunAsync(job);
        Assert.Equal(BackupStatus.Failed, r.Status);

        // The source is now a drive path, but encryption is on and no password is given. Only the
        // error message is checked.
        job.Sources = [@"\\.\PhysicalDrive9"];
        job.EncryptionEnabled = true;
        var noPassword = await new SectorImageEngine(new ListLogger()).RunAsync(job);
        Assert.Contains("password", noPassword.ErrorMessage);
    }
}
