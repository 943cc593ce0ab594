/*
 * Computes SHA-256 digests as 64 lowercase hex characters, either of a file opened for shared
 * reading or of a stream from its current position to its end.
 */
using System.Security.Cryptography;

namespace OmniBackup.Core.Hashing;

public static class Sha256Hasher
{
    public static string HashFile(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return HashStream(stream);
    }

    public static string HashStream(Stream stream)
    {
        using var sha = SHA256.Create();
        var bytes = sha.ComputeHash(stream);
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }
}
