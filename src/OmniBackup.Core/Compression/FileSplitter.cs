/*
 * Cuts one file into numbered volumes and joins them back. Split streams the source through a
 * buffer of at most 8 MiB and opens a new part whenever the current one reaches maxBytesPerVolume.
 * DiscoverParts finds a part set by the name prefix of its first part, and Join copies parts in
 * the given order into one output file.
 */
namespace OmniBackup.Core.Compression;

public static class FileSplitter
{
    /// <summary>
    /// Splits <paramref name="sourceFile"/> into <c>&lt;sourceFile&gt;.partNNN</c> files each at most
    /// <paramref name="maxBytesPerVolume"/>. Returns the ordered list of part paths.
    /// </summary>
    public static List<string> Split(string sourceFile, long maxBytesPerVolume, string? targetFolder = null)
    {
        if (maxBytesPerVolume <= 0) throw new ArgumentOutOfRangeException(nameof(maxBytesPerVolume));
        var dir = targetFolder ?? Path.GetDirectoryName(sourceFile);
        if (string.IsNullOrEmpty(dir)) dir = ".";
        var baseName = Path.GetFileName(sourceFile);
        Directory.CreateDirectory(dir);

        var parts = new List<string>();
        using var source = new FileStream(sourceFile, FileMode.Open, FileAccess.Read);
        const int bufSize = 1 << 23; // 8 MiB
        // The buffer is never larger than one volume, so a 3-byte limit uses a 3-byte buffer.
        var buf = new byte[Math.Min(maxBytesPerVolume, bufSize)];
        int idx = 0;
        long written = 0;

        // An empty source gives no parts and an empty list. For example, 20 MiB with an 8 MiB
        // limit gives part001 and part002 of 8 MiB and part003 of 4 MiB.
        while (written < source.Length)
        {
            idx++;
            var partPath = Path.Combine(dir, $"{baseName}.part{idx:000}");
            parts.Add(partPath);
            long remaining = maxBytesPerVolume;
            using var dst = new FileStream(partPath, FileMode.Create, FileAccess.Write);
            while (written < source.Length && remaining > 0)
            {
                // Each read is capped by the buffer, the room left in this volume and the bytes
                // left in the source, so no part exceeds the limit.
                var toRead = (int)Math.Min(buf.Length, Math.Min(remaining, source.Length - written));
                var read = source.Read(buf, 0, toRead);
                if (read <= 0) break;
                dst.Write(buf, 0, read);
                written += read;
                remaining -= read;
            }
        }
        return parts;
    }

    /// <summary>Concatenates part files back into one file. <paramref name="orderedParts"/> must be in correct order.</summary>
    public static void Join(IEnumerable<string> orderedParts, string outputFile)
    {
        var outDir = Path.GetDirectoryName(outputFile);
        if (!string.IsNullOrEmpty(outDir)) Directory.CreateDirectory(outDir);
        // FileMode.Create replaces an existing output, and an empty part list leaves an empty
        // file.
        using var dst = new FileStream(outputFile, FileMode.Create, FileAccess.Write);
        var buf = new byte[1 << 23];
        foreach (var part in orderedParts)
        {
            using var src = new FileStream(part, FileMode.Open, FileAccess.Read);
            int n;
            while ((n = src.Read(buf, 0, buf.Length)) > 0)
                dst.Write(buf, 0, n);
        }
    }

    /// <summary>Discover all expected part files given the first part path; ignores gaps by sorting.</summary>
    public static IEnumerable<string> DiscoverParts(string firstPartPath)
    {
        var dir = Path.GetDirectoryName(firstPartPath);
        if (string.IsNullOrEmpty(dir)) dir = ".";
        // For backup.zip.part001 the removed extension is .part001, so the pattern becomes
        // backup.zip.part*.
        var pattern = Path.GetFileNameWithoutExtension(firstPartPath) + ".part*";
        return Directory.GetFiles(dir, pattern).OrderBy(p => p, StringComparer.OrdinalIgnoreCase);
    }
}
