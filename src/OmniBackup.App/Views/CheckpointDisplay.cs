/*
 * Wraps a CopyCheckpoint as a one-line label showing save time, source, destination and progress.
 */
using OmniBackup.Core.Migration;

namespace OmniBackup.App.Views;

/// <summary>One row describing a saved copy checkpoint.</summary>
internal sealed class CheckpointDisplay
{
    public CopyCheckpoint Checkpoint { get; }
    public CheckpointDisplay(CopyCheckpoint cp) => Checkpoint = cp;
    /// <summary>
    /// Uses local time; for example, 5 of 12 files copied shows "(5/12)".
    /// </summary>
    public string DisplayText =>
        $"[{Checkpoint.SavedAt.LocalDateTime:MM-dd HH:mm}]  {Checkpoint.SourcePath}  →  {Checkpoint.DestinationPath}  ({Checkpoint.CompletedFiles.Count}/{Checkpoint.FilesTotal})";
}
