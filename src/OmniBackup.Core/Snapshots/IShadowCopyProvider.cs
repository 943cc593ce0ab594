/*
 * Volume snapshot contract: check IsAvailable, create a session for a volume, then delete it by
 * its Guid.
 */
namespace OmniBackup.Core.Snapshots;

public interface IShadowCopyProvider
{
    bool IsAvailable { get; }
    Task<ShadowCopySession> CreateAsync(string volume, CancellationToken cancellationToken = default);
    Task DeleteAsync(Guid shadowId, CancellationToken cancellationToken = default);
}
