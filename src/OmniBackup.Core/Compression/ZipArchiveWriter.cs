/*
 * Writes a new ZIP file entry by entry at one compression level. Contents are copied from disk or
 * from a supplied stream, and text is written through a StreamWriter. Dispose completes the
 * archive.
 */
using System.IO.Compression;

namespace OmniBackup.Core.Compression;

/// <summary>
/// 표준 ZIP 아카이브 라이터. 엔트리마다 지정된 압축 수준으로 기록한다.
/// </summary>
public sealed class ZipArchiveWriter : IDisposable
{
    private readonly FileStream _fileStream;
    private readonly ZipArchive _archive;
    private readonly CompressionLevel _level;

    public ZipArchiveWriter(string archivePath, CompressionLevel level)
    {
        string? directory = Path.GetDirectoryName(archivePath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // FileMode.Create overwrites an existing archive, and FileShare.Read lets others read it
        // while it is written.
        _fileStream = new FileStream(
            archivePath,
            FileMode.Create,
            FileAccess.Write,
            FileShare.Read);
        _archive = new ZipArchive(_fileStream, ZipArchiveMode.Create, leaveOpen: false);
        _level = level;
    }

    public long AddFile(string sourcePath, string entryPath, Stream? overrideSource = null)
    {
        ZipArchiveEntry entry = _archive.CreateEntry(entryPath, _level);
        var file = new FileInfo(sourcePath);
        if (file.Exists)
        {
            // The timestamp comes from sourcePath even when overrideSource supplies the bytes. If
            // the source file is missing, the entry keeps its default time.
            entry.LastWriteTime = file.LastWriteTime;
        }

        using Stream entryStream = entry.Open();
        if (overrideSource is not null)
        {
            overrideSource.CopyTo(entryStream);
            // Returns the stream's total Length, which requires a seekable stream and also counts
            // bytes before its current position.
            return overrideSource.Length;
        }

        using var source = new FileStream(
            sourcePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read);
        source.CopyTo(entryStream);
        return source.Length;
    }

    public void AddText(string entryPath, string text)
    {
        ZipArchiveEntry entry = _archive.CreateEntry(entryPath, _level);
        using Stream stream = entry.Open();
        using var writer = new StreamWriter(stream);
        writer.Write(text);
    }

    public void Dispose()
    {
        // Disposing the archive writes the ZIP central directory, which the file needs in order to
        // open as a ZIP.
        _archive.Dispose();
        _fileStream.Dispose();
    }
}
