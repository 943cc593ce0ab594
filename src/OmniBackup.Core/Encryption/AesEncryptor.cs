/*
 * Encrypts and decrypts streams with AES-256-CBC under a password, and makes and checks password
 * hashes. Each encryption draws a fresh random salt and derives key and IV from it with PBKDF2. It
 * then writes the OBKE header, the salt and the ciphertext. DecryptStream reads the header back,
 * derives the same key and IV, and decrypts the rest. HashPassword and VerifyPassword reuse these
 * PBKDF2 settings in a separate v1$salt$hash text form.
 */
using System.Security.Cryptography;
using System.Text;

namespace OmniBackup.Core.Encryption;

/// <summary>
/// AES-256-CBC with PBKDF2 (200,000 iterations, SHA256). File format:
///   0..3   : magic "OBKE" (OmniBackup Encrypted)
///   4..19  : 16-byte salt
///   20..   : ciphertext (CBC, PKCS7 padding)
/// IV is derived deterministically from salt + password to keep the header compact.
/// </summary>
public static class AesEncryptor
{
    private const int SaltSize = 16;
    private const int Iterations = 200_000;
    private const int KeySize = 32;
    private const int IvSize = 16;

    public static void EncryptFile(string sourcePath, string targetPath, string password)
    {
        using var inFile = new FileStream(sourcePath, FileMode.Open, FileAccess.Read);
        using var outFile = new FileStream(targetPath, FileMode.Create, FileAccess.Write);
        EncryptStream(inFile, outFile, password);
    }

    public static void EncryptStream(Stream input, Stream output, string password)
    {
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        var key = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, KeySize);
        // Appending :iv to the password gives a second derivation from the same salt. The IV
        // therefore differs from the key yet can be rebuilt from the header alone. Every call runs
        // PBKDF2 twice at 200,000 iterations.
        var iv = Rfc2898DeriveBytes.Pbkdf2(password + ":iv", salt, Iterations, HashAlgorithmName.SHA256, IvSize);

        output.Write(Encoding.ASCII.GetBytes("OBKE"));
        output.Write(salt);

        using var aes = Aes.Create();
        aes.Key = key;
        aes.IV = iv;
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;
        using var enc = aes.CreateEncryptor();
        // leaveOpen keeps output usable after the CryptoStream is disposed, so the caller still
        // owns and closes it.
        using var crypto = new CryptoStream(output, enc, CryptoStreamMode.Write, leaveOpen: true);
        input.CopyTo(crypto);
        // This writes the last block with PKCS7 padding, which always adds 1 to 16 bytes. So 100
        // input bytes become 112 ciphertext bytes, or 132 bytes in all with the 20-byte header.
        crypto.FlushFinalBlock();
    }

    public static void DecryptStream(Stream input, Stream output, string password)
    {
        Span<byte> magic = stackalloc byte[4];
        // The header is consumed before the CryptoStream is created, so decryption starts right
        // after the salt.
        if (input.Read(magic) != 4 || Encoding.ASCII.GetString(magic) != "OBKE")
            throw new InvalidDataException("Not an OmniBackup encrypted stream.");
        var salt = new byte[SaltSize];
        if (input.Read(salt, 0, SaltSize) != SaltSize)
            throw new InvalidDataException("Truncated salt block.");

        var key = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, KeySize);
        var iv = Rfc2898DeriveBytes.Pbkdf2(password + ":iv", salt, Iterations, HashAlgorithmName.SHA256, IvSize);

        using var aes = Aes.Create();
        aes.Key = key;
        aes.IV = iv;
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;
        using var dec = aes.CreateDecryptor();
        using var crypto = new CryptoStream(input, dec, CryptoStreamMode.Read, leaveOpen: true);
        crypto.CopyTo(output);
    }

    /// <summary>
    /// Streaming encryption: returns an output stream that encrypts bytes on write.
    /// Caller must dispose the returned CryptoStream (which flushes the final block)
    /// before disposing the underlying output. Writes the OBKE header + salt immediately.
    /// </summary>
    public static CryptoStream BeginEncryptedWrite(Stream output, string password)
    {
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        var key = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, KeySize);
        var iv = Rfc2898DeriveBytes.Pbkdf2(password + ":iv", salt, Iterations, HashAlgorithmName.SHA256, IvSize);
        output.Write(Encoding.ASCII.GetBytes("OBKE"));
        output.Write(salt);
        var aes = Aes.Create();
        aes.Key = key;
        aes.IV = iv;
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;
        var enc = aes.CreateEncryptor();
        return new CryptoStream(output, enc, CryptoStreamMode.Write, leaveOpen: true);
    }

    public static string HashPassword(string password)
    {
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        var derived = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, KeySize);
        // A 16-byte salt and a 32-byte hash encode to 24 and 44 Base64 characters, joined by $
        // after the v1 tag.
        return $"v1${Convert.ToBase64String(salt)}${Convert.ToBase64String(derived)}";
    }

    public static bool VerifyPassword(string password, string stored)
    {
        var parts = stored.Split('$');
        if (parts.Length != 3 || parts[0] != "v1") return false;
        var salt = Convert.FromBase64String(parts[1]);
        var expected = Convert.FromBase64String(parts[2]);
        // Deriving expected.Length bytes makes the check follow the stored hash length.
        // FixedTimeEquals compares every byte without stopping at the first difference. Bad Base64
        // in a v1 value makes FromBase64String throw rather than return false.
        var actual = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, expected.Length);
        return CryptographicOperations.FixedTimeEquals(actual, expected);
    }
}
