/*
 * Builds a machine fingerprint by collecting stable hardware and OS identifiers for the current
 * platform (Windows registry and volume serial, macOS ioreg/sysctl/diskutil output, or Linux
 * machine-id and DMI files), hashing only those with SHA-256, and returning them together with a
 * broader set of environment details. Every probe catches its own errors and yields an empty
 * string, so an unavailable source changes a field's value instead of failing the collection.
 * ComputeMachineHash is public and depends only on key/value pairs, not on insertion order, so the
 * same stable fields always hash the same.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Comfort.Core.Licensing;

public static class MachineFingerprintCollector
{
    /// <summary>
    /// Case-insensitive substrings that mark a network adapter as excluded from the MAC address
    /// list; matching on substrings means "Hyper-V Virtual Ethernet Adapter" is dropped by both
    /// "hyper-v" and "virtual".
    /// </summary>
    private static readonly string[] VirtualAdapterMarkers =
    [
        "virtual", "hyper-v", "vmware", "virtualbox", "vbox", "vethernet",
        "tap-", "tap adapter", "wan miniport", "wsl", "npcap", "tunnel",
        "tailscale", "wireguard", "openvpn", "docker", "bluetooth"
    ];

    /// <summary>
    /// Win32 volume query used only for the serial number; the name buffers are passed as null with
    /// size 0 because the label and file system name are not needed.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    private static extern bool GetVolumeInformation(
        string? rootPathName,
        StringBuilder? volumeNameBuffer,
        int volumeNameSize,
        out uint volumeSerialNumber,
        out uint maximumComponentLength,
        out uint fileSystemFlags,
        StringBuilder? fileSystemNameBuffer,
        int fileSystemNameSize);

    /// <summary>
    /// The optional timestamp lets callers fix the request time; only that value and the stable
    /// fields feed the result, and the hash is taken over the stable fields alone.
    /// </summary>
    public static MachineFingerprintInfo Collect(DateTime? utcNow = null)
    {
        // A supplied value whose Kind is Local or Unspecified is treated as local time and
        // converted to UTC.
        var requestedAtUtc = (utcNow ?? DateTime.UtcNow).ToUniversalTime();
        var stableFields = OperatingSystem.IsWindows() ? CollectWindowsStableFields() :
                           OperatingSystem.IsMacOS() ? CollectMacStableFields() :
                           CollectLinuxStableFields();

        // These values describe the user, culture, runtime and network state, which can change
        // without the machine changing, so they are reported but kept out of the hash.
        var allFields = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["requested_at_utc"] = requestedAtUtc.ToString("O", System.Globalization.CultureInfo.InvariantCulture),
            ["user_name"] = Environment.UserName,
            ["user_domain_name"] = Environment.UserDomainName,
            ["user_sid"] = OperatingSystem.IsWindows() ? WindowsIdentity.GetCurrent()?.User?.Value ?? string.Empty : string.Empty,
            ["os_version"] = Environment.OSVersion.VersionString,
            ["os_architecture"] = RuntimeInformation.OSArchitecture.ToString(),
            ["process_architecture"] = RuntimeInformation.ProcessArchitecture.ToString(),
            ["runtime"] = RuntimeInformation.FrameworkDescription,
            ["os_description"] = RuntimeInformation.OSDescription,
            ["is_64bit_os"] = Environment.Is64BitOperatingSystem.ToString(),
            ["is_64bit_process"] = Environment.Is64BitProcess.ToString(),
            ["processor_count"] = Environment.ProcessorCount.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["system_directory"] = Environment.SystemDirectory,
            ["windows_directory"] = Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            ["current_culture"] = System.Globalization.CultureInfo.CurrentCulture.Name,
            ["current_ui_culture"] = System.Globalization.CultureInfo.CurrentUICulture.Name,
            ["mac_addresses"] = GetMacAddresses()
        };

        // The machine hash covers only the platform-specific stable fields gathered above.
        var machineHash = ComputeMachineHash(stableFields);
        return new MachineFingerprintInfo(requestedAtUtc, machineHash, stableFields, allFields);
    }

    /// <summary>
    /// Sorts keys case-insensitively, joins "key=value" pairs with newlines, and returns the
    /// SHA-256 of the UTF-8 bytes as 64 uppercase hex characters. For example {machine_name=PC,
    /// bios_vendor=X} becomes "bios_vendor=X\nmachine_name=PC" before hashing, whatever order the
    /// dictionary holds them in.
    /// </summary>
    public static string ComputeMachineHash(IReadOnlyDictionary<string, string> stableFields)
    {
        var payload = string.Join("\n", stableFields
            .OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
            .Select(kv => $"{kv.Key}={kv.Value ?? string.Empty}"));

        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(payload)));
    }

    /// <summary>
    /// Gathers Windows identifiers from HKLM registry keys plus the system volume serial; a missing
    /// value becomes an empty string and still adds "key=" to the hash payload.
    /// </summary>
    private static SortedDictionary<string, string> CollectWindowsStableFields()
    {
        return new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["machine_guid"] = ReadRegistryValue(@"SOFTWARE\Microsoft\Cryptography", "MachineGuid"),
            ["machine_name"] = Environment.MachineName,
            ["bios_vendor"] = ReadRegistryValue(@"HARDWARE\DESCRIPTION\System\BIOS", "BIOSVendor"),
            ["bios_version"] = ReadRegistryValue(@"HARDWARE\DESCRIPTION\System\BIOS", "BIOSVersion"),
            ["bios_release_date"] = ReadRegistryValue(@"HARDWARE\DESCRIPTION\System\BIOS", "BIOSReleaseDate"),
            ["baseboard_manufacturer"] = ReadRegistryValue(@"HARDWARE\DESCRIPTION\System\BIOS", "BaseBoardManufacturer"),
            ["baseboard_product"] = ReadRegistryValue(@"HARDWARE\DESCRIPTION\System\BIOS", "BaseBoardProduct"),
            ["baseboard_version"] = ReadRegistryValue(@"HARDWARE\DESCRIPTION\System\BIOS", "BaseBoardVersion"),
            ["system_manufacturer"] = ReadRegistryValue(@"HARDWARE\DESCRIPTION\System\BIOS", "SystemManufacturer"),
            ["system_product_name"] = ReadRegistryValue(@"HARDWARE\DESCRIPTION\System\BIOS", "SystemProductName"),
            ["system_family"] = ReadRegistryValue(@"HARDWARE\DESCRIPTION\System\BIOS", "SystemFamily"),
            ["processor_identifier"] = ReadRegistryValue(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "Identifier"),
            ["processor_name"] = ReadRegistryValue(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString"),
            ["processor_vendor"] = ReadRegistryValue(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "VendorIdentifier"),
            ["system_volume_serial"] = GetWindowsSystemVolumeSerial()
        };
    }

    private static string ReadRegistryValue(string keyPath, string valueName)
    {
        try
        {
            // The 64-bit view on a 64-bit OS makes a 32-bit process read the same HKLM keys as a
            // 64-bit one rather than the redirected 32-bit branch.
            var view = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
            using var subKey = baseKey.OpenSubKey(keyPath);
            // A missing key or value, or any exception while opening them, yields an empty string.
            return subKey?.GetValue(valueName)?.ToString()?.Trim() ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Returns the serial of the volume that holds the system directory, formatted as eight
    /// uppercase hex digits, e.g. 255 becomes "000000FF"; an empty root or a failed call gives an
    /// empty string.
    /// </summary>
    private static string GetWindowsSystemVolumeSerial()
    {
        try
        {
            var root = Path.GetPathRoot(Environment.SystemDirectory);
            if (string.IsNullOrWhiteSpace(root))
                return string.Empty;

            if (!GetVolumeInformation(root, null, 0, out uint serialNumber, out _, out _, null, 0))
                return string.Empty;

            return serialNumber.ToString("X8", System.Globalization.CultureInfo.InvariantCulture);
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// macOS values come from external tools; the manufacturer and processor vendor are fixed
    /// strings, and processor identifier and name both come from the same sysctl query.
    /// </summary>
    private static SortedDictionary<string, string> CollectMacStableFields()
    {
        return new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["machine_guid"] = GetMacIoregValue("IOPlatformUUID"),
            ["system_manufacturer"] = "Apple",
            ["system_product_name"] = RunShellCommand("sysctl", "-n hw.model"),
            ["system_serial_number"] = GetMacIoregValue("IOPlatformSerialNumber"),
            ["processor_identifier"] = RunShellCommand("sysctl", "-n machdep.cpu.brand_string"),
            ["processor_name"] = RunShellCommand("sysctl", "-n machdep.cpu.brand_string"),
            ["processor_vendor"] = "Apple",
            ["system_volume_serial"] = GetMacBootVolumeUuid()
        };
    }

    /// <summary>
    /// Runs ioreg on every call and extracts the quoted value after the quoted key, so a line such
    /// as "IOPlatformUUID" = "XYZ" yields XYZ.
    /// </summary>
    private static string GetMacIoregValue(string key)
    {
        try
        {
            var result = RunShellCommand("ioreg", "-rd1 -c IOPlatformExpertDevice");
            if (string.IsNullOrWhiteSpace(result))
                return string.Empty;

            // The key is regex-escaped so any special characters in it match literally; the value
            // stops at the next double quote.
            var match = Regex.Match(result, $@"""{Regex.Escape(key)}""\s*=\s*""(?<value>[^""]+)""");
            return match.Success ? match.Groups["value"].Value.Trim() : string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Takes the UUID of the root volume from diskutil output, accepting hex digits and dashes in
    /// either case.
    /// </summary>
    private static string GetMacBootVolumeUuid()
    {
        try
        {
            var result = RunShellCommand("diskutil", "info /");
            if (string.IsNullOrWhiteSpace(result))
                return string.Empty;

            var match = Regex.Match(result, @"Volume UUID:\s*(?<value>[A-F0-9-]+)", RegexOptions.IgnoreCase);
            return match.Success ? match.Groups["value"].Value.Trim() : string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Linux values come from the machine-id file and DMI files under /sys; any unreadable file
    /// becomes an empty string.
    /// </summary>
    private static SortedDictionary<string, string> CollectLinuxStableFields()
    {
        var fields = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // /var/lib/dbus/machine-id is read only when /etc/machine-id is missing or blank.
        fields["machine_guid"] = ReadFirstNonEmptyLine("/etc/machine-id", "/var/lib/dbus/machine-id");
        fields["machine_name"] = Environment.MachineName;
        fields["system_manufacturer"] = ReadFirstNonEmptyLine("/sys/class/dmi/id/sys_vendor");
        fields["system_product_name"] = ReadFirstNonEmptyLine("/sys/class/dmi/id/product_name");
        fields["baseboard_manufacturer"] = ReadFirstNonEmptyLine("/sys/class/dmi/id/board_vendor");
        fields["baseboard_product"] = ReadFirstNonEmptyLine("/sys/class/dmi/id/board_name");
        fields["processor_identifier"] = ReadCpuModelName();
        fields["processor_name"] = ReadCpuModelName();
        // The volume serial field repeats /etc/machine-id without the dbus fallback.
        fields["system_volume_serial"] = ReadFirstNonEmptyLine("/etc/machine-id");
        return fields;
    }

    /// <summary>
    /// Uses only the first "model name" line and returns the text after its first colon, so "model
    /// name : Foo CPU" gives "Foo CPU"; no such line gives an empty string.
    /// </summary>
    private static string ReadCpuModelName()
    {
        try
        {
            if (!File.Exists("/proc/cpuinfo"))
                return string.Empty;
            var line = File.ReadLines("/proc/cpuinfo").FirstOrDefault(l => l.StartsWith("model name", StringComparison.OrdinalIgnoreCase));
            if (line is null)
                return string.Empty;
            var idx = line.IndexOf(':');
            return idx >= 0 ? line[(idx + 1)..].Trim() : string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Returns the whole trimmed content of the first listed file whose content is not blank; a
    /// missing, blank or unreadable file moves on to the next path, and empty is returned when none
    /// qualify.
    /// </summary>
    private static string ReadFirstNonEmptyLine(params string[] paths)
    {
        foreach (var path in paths)
        {
            try
            {
                if (!File.Exists(path))
                    continue;
                var content = File.ReadAllText(path).Trim();
                if (!string.IsNullOrWhiteSpace(content))
                    return content;
            }
            catch { }
        }

        return string.Empty;
    }

    /// <summary>
    /// Lists MAC addresses of active, non-loopback, non-tunnel adapters whose name and description
    /// match no marker, as a comma-separated string.
    /// </summary>
    private static string GetMacAddresses()
    {
        try
        {
            // Interfaces without an address are dropped, and removing duplicates and sorting make
            // the result independent of the order the OS enumerates adapters.
            var addresses = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up)
                .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                            n.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                .Where(n => !IsVirtualAdapter(n.Description) && !IsVirtualAdapter(n.Name))
                .Select(n => n.GetPhysicalAddress()?.ToString()?.Trim())
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(s => s, StringComparer.OrdinalIgnoreCase);

            // PhysicalAddress renders hex without separators, e.g. "001A2B3C4D5E", so commas
            // cleanly separate entries.
            return string.Join(",", addresses);
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Blank or null text never counts as virtual, so an adapter without a description is judged by
    /// its name alone.
    /// </summary>
    private static bool IsVirtualAdapter(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return false;

        return VirtualAdapterMarkers.Any(marker => text.Contains(marker, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Starts the program directly without a shell or window and returns its trimmed standard
    /// output, or an empty string if it cannot start or throws.
    /// </summary>
    private static string RunShellCommand(string exe, string args)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = exe,
                Arguments = args,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            });

            if (process == null)
                return string.Empty;

            // Standard output is read to its end before the wait; the wait itself is capped at
            // 3000 ms, after which the collected output is returned either way.
            var stdout = process.StandardOutput.ReadToEnd();
            process.WaitForExit(3000);
            return stdout.Trim();
        }
        catch
        {
            return string.Empty;
        }
    }
}
