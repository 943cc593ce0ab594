/*
 * Wraps one SMART history entry as a row of display strings for the data grid. Each null field
 * becomes a dash, so bindings always get text. Byte counts go through HumanBytes. Both the status
 * text and the brush follow PredictedFailure, so they stay in step.
 */
using System.Windows;
using OmniBackup.Core.Partitioning;

namespace OmniBackup.App.Views;

/// <summary>Flat view-row wrapper so the DataGrid can bind to nullable info
/// fields without crashing WPF binding on null.</summary>
public sealed class SmartRow
{
    private readonly SmartHistoryEntry _e;
    public SmartRow(SmartHistoryEntry e) { _e = e; }

    public string DriveModel => _e.DriveModel;
    public string DevicePath => _e.DevicePath;
    public string LogicalDrivesText => _e.LogicalDrives.Count > 0
        ? string.Join(", ", _e.LogicalDrives) : "—";

    /// <summary>
    /// A known DRAM-less drive wins. Known DRAM shows its size when the size is nonzero. An unknown
    /// value falls back to a nonzero buffer size shown as Cache, or else a dash.
    /// </summary>
    public string DramText => _e.IsDramLess == true ? "DRAM-less"
        : _e.IsDramLess == false ? (_e.DriveBufferSizeBytes > 0 ? "DRAM " + HumanBytes(_e.DriveBufferSizeBytes) : "DRAM")
        : _e.DriveBufferSizeBytes > 0 ? "Cache " + HumanBytes(_e.DriveBufferSizeBytes)
        : "—";

    /// <summary>
    /// Only an explicit true warns; false and null both show OK.
    /// </summary>
    public string StatusText => _e.PredictedFailure == true ? "⚠ WARN" : "✅ OK";
    public System.Windows.Media.Brush StatusBrush =>
        _e.PredictedFailure == true
            ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xFF, 0x5C, 0x7A))
            : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x3D, 0xD6, 0x8C));

    public string TempText => _e.TemperatureC is null ? "—" : $"{_e.TemperatureC:F0} °C";
    public string HealthText => _e.HealthPercent is null ? "—" : $"{_e.HealthPercent} %";
    public string PowerOnText => _e.PowerOnHours is null ? "—" : $"{_e.PowerOnHours:N0} h";
    public string PowerCyclesText => _e.PowerCycles is null ? "—" : $"{_e.PowerCycles:N0}";
    public string WrittenText => _e.DataWrittenBytes is null ? "—" : HumanBytes(_e.DataWrittenBytes.Value);
    public string ReadText => _e.DataReadBytes is null ? "—" : HumanBytes(_e.DataReadBytes.Value);
    public string ReallocText => _e.ReallocatedSectors is null ? "—" : _e.ReallocatedSectors.Value.ToString("N0");
    public string PendingText => _e.PendingSectors is null ? "—" : _e.PendingSectors.Value.ToString("N0");

    /// <summary>
    /// Uses the largest binary unit the value reaches, with one decimal. For example, 1,572,864
    /// bytes is at least 1 MiB, so it shows 1.5 MB. Values under 1024 still use KB, so 512 shows as
    /// 0.5 KB.
    /// </summary>
    private static string HumanBytes(ulong bytes)
    {
        if (bytes >= 1024UL * 1024 * 1024 * 1024) return $"{bytes / 1024.0 / 1024 / 1024 / 1024:F1} TB";
        if (bytes >= 1024UL * 1024 * 1024) return $"{bytes / 1024.0 / 1024 / 1024:F1} GB";
        if (bytes >= 1024UL * 1024) return $"{bytes / 1024.0 / 1024:F1} MB";
        return $"{bytes / 1024.0:F1} KB";
    }
}
