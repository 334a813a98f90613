// Stand-in for the SDK's helper that reads Modern Standby support from the ACPI tables. It reads
// the FADT from the file that the environment variable ACPI_FACP names, by default the kernel's
// copy in /sys/firmware/acpi/tables/FACP.
using System;
using System.Buffers.Binary;
using System.IO;
using Torritix.TechHub.Common.PluginInterfaces.Instrumentation;

namespace Torritix.TechHub.Common.Utilities.Helpers;

public static class ModernStandbyStateHelper
{
    /// <summary>
    /// The byte offset of the FADT's Flags field.
    /// </summary>
    private const int FlagsOffset = 112;

    /// <summary>
    /// The Flags bit LOW_POWER_S0_IDLE_CAPABLE.
    /// </summary>
    private const uint LowPowerS0IdleCapable = 1u << 21;

    /// <summary>
    /// Whether the firmware declares Modern Standby (S0 low power idle); false, with the error
    /// logged, where the table can't be read.
    /// </summary>
    public static bool GetCurrentModernStandbySupportStatus(Logger log)
    {
        var path = Environment.GetEnvironmentVariable("ACPI_FACP") ?? "/sys/firmware/acpi/tables/FACP";
        try
        {
            var table = File.ReadAllBytes(path);
            return (BinaryPrimitives.ReadUInt32LittleEndian(table.AsSpan(FlagsOffset, 4)) & LowPowerS0IdleCapable) != 0;
        }
        catch (Exception e)
        {
            log.Error($"failed to read the ACPI FADT from {path}").Debug(e);
            return false;
        }
    }
}
