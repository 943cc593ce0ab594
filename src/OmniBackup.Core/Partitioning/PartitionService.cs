/*
 * Lists physical disks by querying the MSFT_Disk WMI class on a worker thread and mapping its
 * numeric partition style, health and bus codes to this app's enums and bus names. Results come
 * back sorted by disk number.
 */
using System.Management;

namespace OmniBackup.Core.Partitioning;

public sealed class PartitionService
{
    /// <summary>
    /// The machine's disks from the Windows storage WMI provider (MSFT_Disk), by disk number.
    /// Empty elsewhere; a failed query returns what was read so far.
    /// </summary>
    public Task<List<PhysicalDiskSummary>> ListDisksAsync()
    {
        // Task.Run keeps the blocking WMI query off the caller's thread.
        return Task.Run(() =>
        {
            var result = new List<PhysicalDiskSummary>();
            if (!OperatingSystem.IsWindows()) return result;
            try
            {
                using var searcher = new ManagementObjectSearcher(@"root\Microsoft\Windows\Storage",
                    "SELECT Number, FriendlyName, Size, PartitionStyle, HealthStatus, BusType FROM MSFT_Disk");
                foreach (ManagementObject disk in searcher.Get())
                {
                    result.Add(new PhysicalDiskSummary
                    {
                        Number = Convert.ToInt32(disk["Number"] ?? 0),
                        Model = disk["FriendlyName"]?.ToString() ?? string.Empty,
                        SizeBytes = Convert.ToInt64(disk["Size"] ?? 0L),
                        // MSFT_Disk: PartitionStyle 0 unknown, 1 MBR, 2 GPT; HealthStatus 0 healthy, 1 warning, 2 unhealthy.
                        Style = Convert.ToInt32(disk["PartitionStyle"] ?? 0) switch { 1 => PartitionStyle.Mbr, 2 => PartitionStyle.Gpt, _ => PartitionStyle.Unknown },
                        Health = Convert.ToInt32(disk["HealthStatus"] ?? 5) switch { 0 => DiskHealthStatus.Good, 1 => DiskHealthStatus.Caution, 2 => DiskHealthStatus.Bad, _ => DiskHealthStatus.Unknown },
                        BusType = BusTypeName(Convert.ToInt32(disk["BusType"] ?? 0)),
                    });
                    // Each ManagementObject is disposed as soon as its values are copied.
                    disk.Dispose();
                }
            }
            catch { }
            return result.OrderBy(d => d.Number).ToList();
        });
    }

    /// <summary>
    /// Codes not listed map to "Unknown"; for example 17 gives "NVMe" but 2 gives "Unknown".
    /// </summary>
    private static string BusTypeName(int busType) => busType switch
    {
        1 => "SCSI",
        3 => "ATA",
        7 => "USB",
        8 => "RAID",
        10 => "SAS",
        11 => "SATA",
        12 => "SD",
        15 => "File Backed Virtual",
        17 => "NVMe",
        _ => "Unknown",
    };
}
