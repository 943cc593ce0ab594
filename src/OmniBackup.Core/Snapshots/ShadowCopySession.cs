namespace OmniBackup.Core.Snapshots;

/// <summary>
/// One snapshot made by a provider; disposing it deletes the snapshot through that provider.
/// </summary>
public sealed class ShadowCopySession : IAsyncDisposable
{
    private readonly IShadowCopyProvider _provider;

    public ShadowCopySession(IShadowCopyProvider provider, Guid shadowId, string snapshotMountPoint)
    {
        _provider = provider;
        ShadowId = shadowId;
        SnapshotMountPoint = snapshotMountPoint;
    }

    public Guid ShadowId { get; }
    public string SnapshotMountPoint { get; }

    public async ValueTask DisposeAsync() => await _provider.DeleteAsync(ShadowId).ConfigureAwait(false);
}
