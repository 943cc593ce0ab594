/*
 * Wraps a ShadowCopyEntry for a list, whose text is the local creation time, volume name and id.
 */
using OmniBackup.Core.Security;

namespace OmniBackup.App.Views;

/// <summary>One row of the shadow-copy list.</summary>
public sealed class ShadowCopyItem
{
    public ShadowCopyItem(ShadowCopyEntry entry) => Entry = entry;

    public ShadowCopyEntry Entry { get; }

    public override string ToString() => $"{Entry.CreatedAt.LocalDateTime:yyyy-MM-dd HH:mm}  {Entry.VolumeName}  {Entry.Id}";
}
