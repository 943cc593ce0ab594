using System.Buffers.Binary;
using OmniBackup.Core.Partitioning;

namespace OmniBackup.Core.Storage;

/// <summary>
/// Reads the NVMe SMART / health log page (0x02) through IOCTL_STORAGE_QUERY_PROPERTY (Windows only).
/// </summary>
public static class NvmeSmartReader
{
    private const uint IOCTL_STORAGE_QUERY_PROPERTY = 0x002D1400;
    private const int StorageDeviceProtocolSpecificProperty = 50;
    private const int ProtocolTypeNvme = 3;
    private const int NVMeDataTypeLogPage = 2;
    private const int HealthLogPage = 0x02;
    private const int HealthLogLength = 512;
    // STORAGE_PROPERTY_QUERY: PropertyId + QueryType, then STORAGE_PROTOCOL_SPECIFIC_DATA (10 ints).
    private const int QueryHeaderLength = 8;
    private const int ProtocolDataLength = 40;

    /// <summary>
    /// Null when not on Windows, when the drive is not NVMe, or when the log cannot be read.
    /// </summary>
    public static SmartHistoryEntry? TryReadDrive(string devicePath)
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            using var handle = DiskAccess.OpenWrite(devicePath);
            var buffer = new byte[QueryHeaderLength + ProtocolDataLength + HealthLogLength];
            BinaryPrimitives.WriteInt32LittleEndian(buffer.AsSpan(0), StorageDeviceProtocolSpecificProperty);
            var spec = buffer.AsSpan(QueryHeaderLength);
            BinaryPrimitives.WriteInt32LittleEndian(spec[0..], ProtocolTypeNvme);
            BinaryPrimitives.WriteInt32LittleEndian(spec[4..], NVMeDataTypeLogPage);
            BinaryPrimitives.WriteInt32LittleEndian(spec[8..], HealthLogPage);
            BinaryPrimitives.WriteInt32LittleEndian(spec[16..], ProtocolDataLength);
            BinaryPrimitives.WriteInt32LittleEndian(spec[20..], HealthLogLength);

            if (!DiskAccess.DeviceIoControl(handle, IOCTL_STORAGE_QUERY_PROPERTY, buffer, buffer.Length, buffer, buffer.Length, out var returned, nint.Zero))
                return null;
            // STORAGE_PROTOCOL_DATA_DESCRIPTOR: Version + Size, then the protocol data whose offset is relative to it.
            var offset = QueryHeaderLength + BinaryPrimitives.ReadInt32LittleEndian(buffer.AsSpan(QueryHeaderLength + 16));
            if (returned < offset + HealthLogLength) return null;
            return Parse(devicePath, buffer.AsSpan(offset, HealthLogLength));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Fields of the NVMe health log; 128-bit counters are read by their low 64 bits.</summary>
    private static SmartHistoryEntry Parse(string devicePath, ReadOnlySpan<byte> log)
    {
        var kelvin = BinaryPrimitives.ReadUInt16LittleEndian(log[1..]);
        // Data units are thousands of 512-byte blocks.
        const ulong DataUnitBytes = 512_000;
        return new SmartHistoryEntry
        {
            DevicePath = devicePath,
            PredictedFailure = log[0] != 0,
            TemperatureC = kelvin > 0 ? kelvin - 273.15 : null,
            HealthPercent = Math.Max(0, 100 - log[5]),
            DataReadBytes = BinaryPrimitives.ReadUInt64LittleEndian(log[32..]) * DataUnitBytes,
            DataWrittenBytes = BinaryPrimitives.ReadUInt64LittleEndian(log[48..]) * DataUnitBytes,
            PowerCycles = BinaryPrimitives.ReadUInt64LittleEndian(log[112..]),
            PowerOnHours = BinaryPrimitives.ReadUInt64LittleEndian(log[128..]),
        };
    }
}
