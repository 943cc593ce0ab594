/*
 * Wraps a whole file as a four-byte OBK2 header followed by a Brotli stream at the smallest-size
 * level. Unwrap reverses this by checking the header and decompressing the rest. IsHighCompression
 * detects the format from a path or an open stream.
 */
using System.IO.Compression;
using System.Text;

namespace OmniBackup.Core.Compression;

/// <summary>
/// OBK2 고압축(Brotli) 컨테이너 — OmniBackup 자체 최대 압축 포맷.
///
/// 포맷: [매직 "OBK2" 4바이트] + [Brotli 압축 원본 스트림]
/// </summary>
public static class HighCompressionContainer
{
    public const string Magic = "OBK2";
    private static readonly byte[] MagicBytes = Encoding.ASCII.GetBytes(Magic);

    public static void Wrap(string sourceFile, string targetFile)
    {
        using var source = new FileStream(sourceFile, FileMode.Open, FileAccess.Read, FileShare.Read, 1048576);
        using var output = new FileStream(targetFile, FileMode.Create, FileAccess.Write, FileShare.None, 1048576);

        output.Write(MagicBytes); // 매직 헤더

        // leaveOpen keeps output open for its own using. Because brotli is declared later it is
        // disposed first, writing its final block before the file closes.
        using var brotli = new BrotliStream(output, CompressionLevel.SmallestSize, leaveOpen: true);
        source.CopyTo(brotli);
        brotli.Flush();
    }

    public static void Unwrap(string sourceFile, string targetFile)
    {
        using var input = new FileStream(sourceFile, FileMode.Open, FileAccess.Read, FileShare.Read, 1048576);

        var header = new byte[4];
        // A file shorter than four bytes, or with a different header, is rejected before the
        // target file is created.
        if (input.Read(header, 0, 4) != 4 || !header.AsSpan().SequenceEqual(MagicBytes))
        {
            throw new InvalidDataException("OBK2 컨테이너가 아닙니다 (매직 헤더 불일치).");
        }

        using var output = new FileStream(targetFile, FileMode.Create, FileAccess.Write, FileShare.None, 1048576);
        // Decompression starts right after the header, because input is already positioned at byte
        // four.
        using var brotli = new BrotliStream(input, CompressionMode.Decompress, leaveOpen: true);
        brotli.CopyTo(output);
    }

    public static bool IsHighCompression(string filePath)
    {
        try
        {
            using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            return IsHighCompression(stream);
        }
        catch
        {
            return false;
        }
    }

    public static bool IsHighCompression(Stream stream)
    {
        if (!stream.CanRead)
        {
            return false;
        }

        // Seekable streams get their position restored so callers can read from the start. A
        // non-seekable stream loses the four bytes read.
        var startPosition = stream.CanSeek ? stream.Position : -1;
        var header = new byte[4];
        var read = stream.Read(header, 0, 4);

        if (stream.CanSeek)
        {
            stream.Position = startPosition;
        }

        return read == 4 && header.AsSpan().SequenceEqual(MagicBytes);
    }
}
