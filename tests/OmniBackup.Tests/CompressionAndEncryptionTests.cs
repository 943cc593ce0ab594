/*
 * Exercises the archive helpers on real files in a temporary folder: the part splitter, the
 * high-compression container, and the AES file format with its password hashes. Each test writes
 * input through TempDir, runs one helper round trip and compares the bytes with the original. It
 * then checks that malformed or foreign input is refused by an exception rather than by partial
 * output.
 */
using System.Security.Cryptography;
using OmniBackup.Core.Compression;
using OmniBackup.Core.Encryption;

namespace OmniBackup.Tests;

public class CompressionAndEncryptionTests
{
    [Fact]
    public void Splitter_splits_discovers_and_joins_parts()
    {
        using var tmp = new TempDir();
        // 2500 random bytes at a 1000-byte part size give three parts of 1000, 1000 and 500 bytes,
        // named with a three-digit suffix after the full source name.
        var data = RandomNumberGenerator.GetBytes(2500);
        var source = tmp.Path("a.zip");
        File.WriteAllBytes(source, data);

        var parts = FileSplitter.Split(source, 1000, tmp.Path("parts"));
        Assert.Equal(new[] { "a.zip.part001", "a.zip.part002", "a.zip.part003" }, parts.Select(Path.GetFileName));
        Assert.Equal(500, new FileInfo(parts[2]).Length);
        // DiscoverParts, given only the first part, finds the same ordered list that Split
        // returned, and that list is what Join is fed next.
        Assert.Equal(parts, FileSplitter.DiscoverParts(parts[0]));

        FileSplitter.Join(FileSplitter.DiscoverParts(parts[0]), tmp.Path("joined", "a.zip"));
        Assert.Equal(data, File.ReadAllBytes(tmp.Path("joined", "a.zip")));
        // A part size of zero is rejected with ArgumentOutOfRangeException, here with the output
        // folder argument left out.
        Assert.Throws<ArgumentOutOfRangeException>(() => FileSplitter.Split(source, 0));
    }

    [Fact]
    public void High_compression_wraps_unwraps_and_rejects_other_files()
    {
        using var tmp = new TempDir();
        // The text is "compress me " repeated 1000 times, 12000 characters, so the size check
        // below needs the container under 1200 bytes.
        var plain = tmp.Write("plain.bin", string.Concat(Enumerable.Repeat("compress me ", 1000)));
        HighCompressionContainer.Wrap(plain, tmp.Path("w.obk2"));

        Assert.True(HighCompressionContainer.IsHighCompression(tmp.Path("w.obk2")));
        Assert.False(HighCompressionContainer.IsHighCompression(plain));
        // A missing file answers false rather than throwing.
        Assert.False(HighCompressionContainer.IsHighCompression(tmp.Path("missing")));
        Assert.True(new FileInfo(tmp.Path("w.obk2")).Length < new FileInfo(plain).Length / 10);

        HighCompressionContainer.Unwrap(tmp.Path("w.obk2"), tmp.Path("back.bin"));
        Assert.Equal(File.ReadAllBytes(plain), File.ReadAllBytes(tmp.Path("back.bin")));
        // Unwrapping a file without the container header throws and leaves no output file behind.
        Assert.Throws<InvalidDataException>(() => HighCompressionContainer.Unwrap(plain, tmp.Path("never.bin")));
        Assert.False(File.Exists(tmp.Path("never.bin")));
    }

    [Fact]
    public void Aes_round_trips_files_and_streams_and_refuses_wrong_passwords_or_foreign_data()
    {
        using var tmp = new TempDir();
        var plain = tmp.Write("p.txt", "hello encrypted world");
        AesEncryptor.EncryptFile(plain, tmp.Path("p.obke"), "pw");
        var cipher = File.ReadAllBytes(tmp.Path("p.obke"));
        // Encrypted output begins with the four ASCII bytes OBKE, and DecryptStream refuses input
        // without them, as the PLAIN case below shows.
        Assert.Equal("OBKE"u8.ToArray(), cipher[..4]);

        var output = new MemoryStream();
        AesEncryptor.DecryptStream(new MemoryStream(cipher), output, "pw");
        Assert.Equal("hello encrypted world", System.Text.Encoding.UTF8.GetString(output.ToArray()));
        // ThrowsAny accepts any CryptographicException subtype raised for the wrong password.
        Assert.ThrowsAny<CryptographicException>(() => AesEncryptor.DecryptStream(new MemoryStream(cipher), new MemoryStream(), "nope"));
        Assert.Throws<InvalidDataException>(() => AesEncryptor.DecryptStream(new MemoryStream("PLAIN"u8.ToArray()), new MemoryStream(), "pw"));

        var streamed = new MemoryStream();
        // The encrypted bytes are read back only after the using block has disposed the writer.
        using (var writer = AesEncryptor.BeginEncryptedWrite(streamed, "pw2"))
            writer.Write("streamed"u8);
        var back = new MemoryStream();
        AesEncryptor.DecryptStream(new MemoryStream(streamed.ToArray()), back, "pw2");
        Assert.Equal("streamed"u8.ToArray(), back.ToArray());
    }

    [Fact]
    public void Password_hashes_verify_only_the_same_password_in_the_v1_format()
    {
        var stored = AesEncryptor.HashPassword("secret");
        Assert.StartsWith("v1$", stored);
        // Two hashes of the same password differ, so verification has to work from the stored
        // string rather than by comparing fresh hashes.
        Assert.NotEqual(stored, AesEncryptor.HashPassword("secret"));
        Assert.True(AesEncryptor.VerifyPassword("secret", stored));
        Assert.False(AesEncryptor.VerifyPassword("Secret", stored));
        // Verification fails when only the version prefix is changed, even with the correct
        // password.
        Assert.False(AesEncryptor.VerifyPassword("secret", "v2$" + stored[3..]));
    }
}
