/*
 * Builds a machine fingerprint from motherboard, BIOS, CPU, system disk and Windows installation
 * identifiers. Each getter tries WMI, then registry or environment sources, skips blank values and
 * known placeholder strings, and returns a fixed fallback text when every source fails.
 * ComputeHardwareComponents hashes each value separately to lowercase SHA-256 hex, while
 * ComputeDisplayHwid hashes three of them together into a short grouped code. Both results are
 * computed once per process through Lazy fields, and IsGenericOrEmptyHash lets callers spot
 * components that came from a fallback.
 */
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace BelviTec.Licensing;

public static class HardwareIdTool
{
    /// <summary>
    /// Matched after trimming and ignoring case, so ' none ' or 'Default String' are rejected like
    /// 'NONE', sending the getter on to its next source.
    /// </summary>
    private static readonly HashSet<string> InvalidOemPlaceholders = new(StringComparer.OrdinalIgnoreCase)
    {
        "",
        "NONE",
        "N/A",
        "NA",
        "DEFAULT STRING",
        "SYSTEM SERIAL NUMBER",
        "NOT SPECIFIED",
        "TO BE FILLED BY O.E.M.",
        "BASE BOARD SERIAL NUMBER",
        "FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF",
        "00000000-0000-0000-0000-000000000000",
        "03000200-0400-0500-0006-000700080009"
    };

    /// <summary>
    /// Hashes of the getters' fallback texts made with the same HashString, so a component hash
    /// equal to one of them means that part could not be read; 'EMPTY' is what HashString returns
    /// for empty input.
    /// </summary>
    private static readonly HashSet<string> GenericFallbackHashes = new(StringComparer.OrdinalIgnoreCase)
    {
        "EMPTY",
        HashString("MOTHERBOARD_GENERIC_UUID"),
        HashString("BIOS_GENERIC_SERIAL"),
        HashString("CPU_GENERIC_ID"),
        HashString("DISK_GENERIC_SERIAL"),
        HashString("WINDOWS_GENERIC_MACHINE_GUID")
    };

    /// <summary>
    /// Hardware is queried once on first access; later calls reuse these values for the life of the
    /// process even if hardware changes.
    /// </summary>
    private static readonly Lazy<Dictionary<string, string>> CachedComponents = new(ComputeHardwareComponents);
    private static readonly Lazy<string> CachedDisplayHwid = new(ComputeDisplayHwid);

    /// <summary>
    /// Used only as the last disk source, to read the volume serial number of the C: drive.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern bool GetVolumeInformation(
        string lpRootPathName,
        StringBuilder lpVolumeNameBuffer,
        int nVolumeNameSize,
        out uint lpVolumeSerialNumber,
        out uint lpMaximumComponentLength,
        out uint lpFileSystemFlags,
        StringBuilder lpFileSystemNameBuffer,
        int nFileSystemNameSize);

    /// <summary>
    /// Null, blank or fallback-derived hashes count as generic; for example the hash of
    /// 'CPU_GENERIC_ID' returns true.
    /// </summary>
    public static bool IsGenericOrEmptyHash(string hash) =>
        string.IsNullOrWhiteSpace(hash) || GenericFallbackHashes.Contains(hash);

    public static Dictionary<string, string> GetHardwareComponents()
    {
        // Returns a copy so callers can change entries without altering the cached dictionary.
        return new Dictionary<string, string>(CachedComponents.Value);
    }

    public static string GenerateDisplayHwid()
    {
        return CachedDisplayHwid.Value;
    }

    private static Dictionary<string, string> ComputeHardwareComponents()
    {
        // Keys are fixed as motherboard, bios, cpu, disk and guid; since every getter returns
        // non-empty text, each value is a 64-character hex hash.
        return new Dictionary<string, string>
        {
            { "motherboard", HashString(GetMotherboardUuid().Trim()) },
            { "bios", HashString(GetBiosSerialNumber().Trim()) },
            { "cpu", HashString(GetCpuId().Trim()) },
            { "disk", HashString(GetSystemDiskSerial().Trim()) },
            { "guid", HashString(GetWindowsMachineGuid().Trim()) }
        };
    }

    private static string ComputeDisplayHwid()
    {
        // Only motherboard, BIOS and machine GUID feed the display code, so CPU or disk changes
        // leave it unchanged. The joined text always contains '|', so the hash is 64 characters
        // and the padding below does not apply.
        string composite = HashString(GetMotherboardUuid().Trim() + "|" + GetBiosSerialNumber().Trim() + "|" + GetWindowsMachineGuid().Trim());
        if (composite.Length < 16) composite = composite.PadRight(16, 'F');
        // The first 16 hex digits are uppercased and grouped by four; a hash starting
        // '0123456789abcdef' gives '0123-4567-89AB-CDEF'.
        string formatted = composite[..16].ToUpperInvariant();
        return $"{formatted[..4]}-{formatted.Substring(4, 4)}-{formatted.Substring(8, 4)}-{formatted.Substring(12, 4)}";
    }

    private static bool IsValidHardwareValue(string? value)
    {
        // Whitespace-only input is rejected before the placeholder lookup, which compares the
        // trimmed value.
        if (string.IsNullOrWhiteSpace(value))
            return false;

        string normalized = value.Trim();
        return !InvalidOemPlaceholders.Contains(normalized);
    }

    private static string HashString(string input)
    {
        // Empty input maps to 'EMPTY' instead of being hashed, matching the entry in
        // GenericFallbackHashes.
        if (string.IsNullOrEmpty(input)) return "EMPTY";
        byte[] hashBytes = SHA256.HashData(Encoding.UTF8.GetBytes(input));
        var sb = new StringBuilder();
        foreach (var b in hashBytes)
            sb.Append(b.ToString("x2"));
        return sb.ToString();
    }

    private static string GetMotherboardUuid()
    {
        try
        {
            // Sources are tried in order: system product UUID, baseboard serial, then the BIOS
            // registry key; the first valid value wins and a failing query just moves to the next
            // source.
            using var searcher = new ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct");
            foreach (var queryObj in searcher.Get().Cast<ManagementBaseObject>())
            {
                string? uuid = queryObj["UUID"]?.ToString();
                if (IsValidHardwareValue(uuid)) return uuid!.Trim();
            }
        }
        catch { }

        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BaseBoard");
            foreach (var queryObj in searcher.Get().Cast<ManagementBaseObject>())
            {
                string? serial = queryObj["SerialNumber"]?.ToString();
                if (IsValidHardwareValue(serial)) return serial!.Trim();
            }
        }
        catch { }

        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS");
            string? serial = key?.GetValue("BaseBoardSerialNumber")?.ToString();
            if (IsValidHardwareValue(serial)) return serial!.Trim();
        }
        catch { }

        return "MOTHERBOARD_GENERIC_UUID";
    }

    private static string GetBiosSerialNumber()
    {
        try
        {
            // The WMI BIOS serial is tried first, then SystemSerialNumber under the BIOS registry
            // key.
            using var searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BIOS");
            foreach (var queryObj in searcher.Get().Cast<ManagementBaseObject>())
            {
                string? biosSerial = queryObj["SerialNumber"]?.ToString();
                if (IsValidHardwareValue(biosSerial)) return biosSerial!.Trim();
            }
        }
        catch { }

        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS");
            string? biosSerial = key?.GetValue("SystemSerialNumber")?.ToString();
            if (IsValidHardwareValue(biosSerial)) return biosSerial!.Trim();
        }
        catch { }

        return "BIOS_GENERIC_SERIAL";
    }

    private static string GetCpuId()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT ProcessorId FROM Win32_Processor");
            foreach (var queryObj in searcher.Get().Cast<ManagementBaseObject>())
            {
                string? cpuId = queryObj["ProcessorId"]?.ToString();
                if (IsValidHardwareValue(cpuId)) return cpuId!.Trim();
            }
        }
        catch { }

        // This environment variable names the processor model, so machines with the same CPU type
        // can share this fallback value.
        string? processorIdentifier = Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER");
        if (IsValidHardwareValue(processorIdentifier)) return processorIdentifier!.Trim();

        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
            string? processorName = key?.GetValue("ProcessorNameString")?.ToString();
            if (IsValidHardwareValue(processorName)) return processorName!.Trim();
        }
        catch { }

        return "CPU_GENERIC_ID";
    }

    private static string GetSystemDiskSerial()
    {
        try
        {
            // Only fixed-media drives are queried, and USB-attached ones are skipped in the loop.
            using var searcher = new ManagementObjectSearcher("SELECT Index, SerialNumber, InterfaceType FROM Win32_DiskDrive WHERE MediaType LIKE '%Fixed%'");
            string? bestSerial = null;
            uint bestIndex = uint.MaxValue;

            foreach (var queryObj in searcher.Get().Cast<ManagementBaseObject>())
            {
                string? interfaceType = queryObj["InterfaceType"]?.ToString();
                if (string.Equals(interfaceType, "USB", StringComparison.OrdinalIgnoreCase)) continue;

                string? serial = queryObj["SerialNumber"]?.ToString();
                if (!IsValidHardwareValue(serial)) continue;

                // A missing Index ranks last and the lowest index wins; with valid serials on
                // disks 1 and 0, disk 0's serial is kept.
                uint idx = queryObj["Index"] != null ? Convert.ToUInt32(queryObj["Index"]) : uint.MaxValue;
                if (idx < bestIndex)
                {
                    bestIndex = idx;
                    bestSerial = serial?.Trim();
                }
            }

            if (!string.IsNullOrEmpty(bestSerial)) return bestSerial;
        }
        catch { }

        try
        {
            string driveRoot = "C:\\";
            var volLabel = new StringBuilder(256);
            var fsName = new StringBuilder(256);
            if (GetVolumeInformation(driveRoot, volLabel, volLabel.Capacity, out uint volSerial, out uint maxCompLen, out uint fsFlags, fsName, fsName.Capacity))
            {
                // The serial is formatted as unpadded uppercase hex, e.g. 305419896 becomes
                // '12345678'.
                return volSerial.ToString("X");
            }
        }
        catch { }

        return "DISK_GENERIC_SERIAL";
    }

    private static string GetWindowsMachineGuid()
    {
        try
        {
            // The 64-bit registry view is read first so a 32-bit process still finds the native
            // MachineGuid; the 32-bit view follows as a fallback.
            using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                                       .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            string? guid = key?.GetValue("MachineGuid")?.ToString();
            if (IsValidHardwareValue(guid)) return guid!.Trim();
        }
        catch { }

        try
        {
            using var keyFallback = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32)
                                               .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            string? guid = keyFallback?.GetValue("MachineGuid")?.ToString();
            if (IsValidHardwareValue(guid)) return guid!.Trim();
        }
        catch { }

        return "WINDOWS_GENERIC_MACHINE_GUID";
    }
}
