/*
 * Totals of one copy run: files copied, skipped and failed, bytes, duration, whether it was
 * cancelled, and each failure's reason.
 */
namespace OmniBackup.Core.Migration;

public sealed class CopyResult
{
    public int FilesCopied { get; set; }
    public long BytesCopied { get; set; }
    public long FilesSkipped { get; set; }
    public int FilesFailed { get; set; }
    public bool WasCancelled { get; set; }
    public TimeSpan Duration { get; set; }
    /// <summary>Each failed file with the reason it failed.</summary>
    public List<(string File, string Reason)> Failures { get; set; } = new();
}
