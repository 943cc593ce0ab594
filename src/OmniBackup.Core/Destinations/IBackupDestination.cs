/*
 * Backup target contract: identity and kind, free bytes, and a writability check callers await
 * before writing.
 */
namespace OmniBackup.Core.Destinations;

public interface IBackupDestination
{
    string DisplayName { get; }
    string Identifier { get; }
    BackupDestinationKind Kind { get; }
    Task<long> GetAvailableBytesAsync(CancellationToken cancellationToken = default);
    Task EnsureWritableAsync(CancellationToken cancellationToken = default);
}
