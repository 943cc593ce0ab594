/*
 * Restores a sector image to a physical drive: an encrypted archive is first decrypted to a temp
 * file, the image header is checked and skipped, and the remaining bytes are streamed in
 * ChunkBytes pieces to the device, with progress after each write. Any exception is logged and
 * returned as a Failed result, and the temp file is removed in every case.
 */
using System.Text;
using OmniBackup.Core.Encryption;
using OmniBackup.Core.Storage;

namespace OmniBackup.Core.Backup;

public sealed partial class SectorImageEngine
{
    /// <summary>
    /// Writes an image's sectors back to a \\.\PhysicalDriveN device; an encrypted image is first
    /// decrypted to a temp file. Every error becomes a Failed result.
    /// </summary>
    public async Task<BackupResult> RestoreAsync(string archivePath, string restoreTargetRoot, string? encryptionPassword = null, IProgress<BackupProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        var started = DateTimeOffset.UtcNow;
        // Declared outside the try so the finally block can delete the decrypted copy.
        string? tempDecrypted = null;
        try
        {
            var imagePath = archivePath;
            if (IsEncrypted(archivePath))
            {
                if (string.IsNullOrEmpty(encryptionPassword))
                    return BackupResult.Failure("This image is encrypted; a password is required.");
                progress?.Report(new BackupProgress { Stage = "Decrypting", CurrentFile = Path.GetFileName(archivePath) });
                // A new GUID in the name keeps parallel restores from sharing a temp file.
                tempDecrypted = Path.Combine(Path.GetTempPath(), $"obki-restore-{Guid.NewGuid():N}.raw");
                using (var src = new FileStream(archivePath, FileMode.Open, FileAccess.Read))
                using (var dst = new FileStream(tempDecrypted, FileMode.Create, FileAccess.Write))
                    AesEncryptor.DecryptStream(src, dst, encryptionPassword);
                imagePath = tempDecrypted;
            }

            await using var image = new FileStream(imagePath, FileMode.Open, FileAccess.Read, FileShare.Read, ChunkBytes);
            var magic = new byte[4];
            // A file shorter than four bytes, or one whose leading bytes differ from Magic, is
            // rejected before any device is opened.
            if (image.Read(magic, 0, 4) != 4 || Encoding.ASCII.GetString(magic) != Magic)
                throw new InvalidDataException("Not an OmniBackup sector image (OBKI header missing).");
            // Rewound so SkipHeader parses the header from its start; everything after it is
            // written to the device as is.
            image.Position = 0;
            SkipHeader(image);
            if (!restoreTargetRoot.StartsWith("\\\\.\\PhysicalDrive", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Target must be a \\\\.\\PhysicalDriveN device path.", nameof(restoreTargetRoot));

            // The total excludes the header, e.g. a 1,048,640-byte file with a 64-byte header
            // reports 1,048,576.
            var totalBytes = image.Length - image.Position;
            _logger.Info($"SectorImage: restoring {archivePath} → {restoreTargetRoot} ({totalBytes:N0} bytes).");
            long processed = 0;
            using var device = DiskAccess.OpenWrite(restoreTargetRoot);
            await using (var deviceStream = new FileStream(device, FileAccess.Write, bufferSize: ChunkBytes))
            {
                var buffer = new byte[ChunkBytes];
                int read;
                while ((read = await image.ReadAsync(buffer.AsMemory(0, ChunkBytes), cancellationToken).ConfigureAwait(false)) > 0)
                {
                    await deviceStream.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                    processed += read;
                    // CurrentFile shows the megabytes written so far, rounded, e.g. 3,145,728
                    // bytes gives "sector @ 3 MB".
                    progress?.Report(new BackupProgress
                    {
                        BytesProcessed = processed,
                        TotalBytes = totalBytes,
                        Stage = "Restoring",
                        CurrentFile = $"sector @ {processed / 1024.0 / 1024.0:F0} MB",
                    });
                }
            }

            _logger.Info("SectorImage: restore complete.");
            // FilesProcessed is 1 because the whole image counts as one item.
            return new BackupResult { Status = BackupStatus.Succeeded, ArchivePath = archivePath, BytesProcessed = processed, FilesProcessed = 1, Duration = DateTimeOffset.UtcNow - started };
        }
        catch (Exception ex)
        {
            _logger.Error("Sector image restore failed.", ex);
            return new BackupResult { Status = BackupStatus.Failed, ErrorMessage = ex.Message, Error = ex, Duration = DateTimeOffset.UtcNow - started };
        }
        finally
        {
            // Deletion errors are swallowed so cleanup never replaces the result already returned.
            if (tempDecrypted != null && File.Exists(tempDecrypted)) { try { File.Delete(tempDecrypted); } catch { } }
        }
    }
}
