/*
 * Names the two selectable compression codecs by their stored integer values.
 */
namespace OmniBackup.Core.Compression;

public enum CompressionAlgorithm
{
    Deflate = 0,
    Brotli = 1,
}
