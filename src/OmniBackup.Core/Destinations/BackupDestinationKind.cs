/*
 * Classifies where a backup destination lives, with fixed integer values.
 */
namespace OmniBackup.Core.Destinations;

public enum BackupDestinationKind
{
    LocalDisk = 0,
    NetworkShare = 1,
    ExternalUsb = 2,
    Cloud = 3,
}
