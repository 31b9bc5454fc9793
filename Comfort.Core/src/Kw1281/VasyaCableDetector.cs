using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;

namespace Comfort.Core.Kw1281;

/// <summary>
/// Which diagnostic cable a given USB device is.
///
/// Both hardware variants share FTDI's VID but have different product IDs:
///
/// <list type="bullet">
///   <item>
///     <description>
///       <b>Vasya</b> (PID 0xFA3F) — the supported adapter.
///     </description>
///   </item>
///   <item>
///     <description>
///       <b>RossTech</b> (PID 0xFA24/0xFA44/0xFA46) — recognised by the detector
///       but not the supported cable.
///     </description>
///   </item>
/// </list>
/// </summary>
public enum VagCableKind
{
    /// <summary>Vasya Diagnostics adapter, VID 0x0403 PID 0xFA3F.</summary>
    VasyaDiagnost,

    /// <summary>
    /// RossTech — different hardware (see the enum doc above). Listed so the
    /// detector <b>recognises</b> the board rather than ignoring it as an
    /// unrelated FTDI module.
    /// </summary>
    RossTechHex,
}

/// <summary>
/// One connected diagnostic cable.
/// </summary>
/// <param name="SerialNumber">USB iSerialNumber string descriptor.</param>
/// <param name="Kind">Which hardware variant the USB product ID identifies.</param>
public sealed record VagCable(string SerialNumber, VagCableKind Kind)
{
    /// <summary>
    /// Port name for this cable (<c>hex:&lt;serial&gt;</c> for RossTech
    /// hardware, <c>vasya:&lt;serial&gt;</c> otherwise), so logs always name
    /// the physical cable that was opened.
    /// </summary>
    public string PortName => Kind != VagCableKind.RossTechHex
        ? $"vasya:{SerialNumber}"
        : $"hex:{SerialNumber}";
}

/// <summary>
/// Enumerates the VAG diagnostic cables currently plugged in (Vasya and
/// RossTech), detects any combination of them (multiple of the same kind
/// at once is fine), and reads each one's USB serial-number descriptor — the
/// fact used to find this user's cable among others plugged in.
///
/// <para><b>Two platform-native implementations, no third-party USB library.</b>
/// <c>System.Diagnostics.Process</c> runs
/// <c>ioreg -p IOUSB -l -w0 -r -c &lt;class&gt;</c> on macOS with output
/// redirected (the command line is passed via
/// <c>ProcessStartInfo.ArgumentList</c>, which quotes and escapes each
/// argument — do NOT also shell-quote these), and Windows uses SetupAPI
/// P/Invokes (<c>setupapi.dll</c>, enumerating every present device,
/// data-only). Both answer the same question: "which USB devices have this
/// VID/PID, and what's their serial number".</para>
///
/// <para><b>Fail-closed, never throws</b>: a tool/API missing or erroring out —
/// or an unsupported platform — just means "no cable detected". Nothing here
/// ever writes anything.</para>
/// </summary>
public static class VasyaCableDetector
{
    /// <summary>
    /// FTDI's USB Vendor ID (0x0403) — the vendor every adapter here is built on.
    /// </summary>
    private const int TargetVendorId = 0x403;

    /// <summary>
    /// The USB Product ID of the Vasya adapter (0xFA3F). Windows reports it in
    /// hex inside the Device Instance ID, macOS ioreg's <c>"idProduct"</c>
    /// property in decimal.
    /// </summary>
    private const int VasyaProductId = 0xFA3F;

    /// <summary>RossTech product IDs, recognised but not the supported cable.</summary>
    private const int RossTechProductIdUsb = 0xFA24;
    /// <summary>
    /// All three RossTech IDs map to the same kind in KindForProductId.
    /// </summary>
    private const int RossTechProductIdAlt1 = 0xFA44;
    private const int RossTechProductIdAlt2 = 0xFA46;

    /// <summary>
    /// Maps a USB Product ID to the cable kind, or null for any other device.
    /// </summary>
    private static VagCableKind? KindForProductId(int productId) => productId switch
    {
        VasyaProductId => VagCableKind.VasyaDiagnost,
        RossTechProductIdUsb or RossTechProductIdAlt1 or RossTechProductIdAlt2 => VagCableKind.RossTechHex,
        _ => null,
    };

    /// <summary>
    /// Serial numbers of the connected Vasya cables only.
    /// Never throws; returns an empty list on any failure.
    /// </summary>
    public static List<string> FindConnectedSerialNumbers()
    {
        var serials = new List<string>();
        foreach (var cable in FindConnectedCables())
        {
            // RossTech cables are detected but dropped from this list.
            if (cable.Kind == VagCableKind.VasyaDiagnost)
                serials.Add(cable.SerialNumber);
        }
        return serials;
    }

    /// <summary>
    /// Enumerates all recognised cables currently plugged in and maps
    /// each one — Vasya and any RossTech unit alike — to its kind and iSerial.
    /// Never throws; returns an empty list on any failure or unsupported
    /// platform.
    /// </summary>
    public static List<VagCable> FindConnectedCables()
    {
        // Any exception from either platform path yields an empty list, discarding cables found
        // before the failure.
        try
        {
            if (OperatingSystem.IsWindows())
                return FindOnWindows();
            if (OperatingSystem.IsMacOS())
                return FindOnMacOs();
        }
        catch
        {
            // Never let a hardware-enumeration problem escape into the UI.
        }
        // Reached on platforms other than Windows and macOS as well as on failure.
        return [];
    }

    /// <summary>
    /// Returns the recognised kind for a Windows Device Instance ID, or null
    /// if it's not one of the VAG cables at all.
    /// </summary>
    public static VagCableKind? KindForWindowsInstanceId(string? instanceId)
    {
        // A null instance ID becomes empty and fails the match, giving null.
        var match = WindowsInstanceIdPattern.Match(instanceId ?? string.Empty);
        if (!match.Success) return null;

        // Group 1 holds only the four hex PIDs from the pattern, so the base-16 parse cannot fail
        // here.
        return KindForProductId(Convert.ToInt32(match.Groups[1].Value, 16));
    }

    // ---- Native Windows enumeration ------------------------------------------------------

    /// <summary>
    /// SetupAPI enumeration of present devices, keeping the ones whose
    /// Device Instance ID matches the target VID and one of the recognised PIDs.
    /// </summary>
    private static List<VagCable> FindOnWindows()
    {
        var found = new List<VagCable>();

        var devInfoSet = SetupDiGetClassDevs(
            IntPtr.Zero, null, IntPtr.Zero,
            DIGCF_PRESENT | DIGCF_ALLCLASSES);
        // SetupAPI reports failure as INVALID_HANDLE_VALUE (-1); zero is also rejected.
        if (devInfoSet == IntPtr.Zero || devInfoSet == new IntPtr(-1))
            return found;

        try
        {
            // cbSize must equal the managed struct size or SetupDiEnumDeviceInfo rejects the
            // structure.
            var devInfoData = new SP_DEVINFO_DATA
            {
                cbSize = (uint)Marshal.SizeOf<SP_DEVINFO_DATA>()
            };

            // The buffer is reused for every device; Clear keeps its capacity.
            var instanceIdBuffer = new System.Text.StringBuilder(512);
            for (uint memberIndex = 0;
                 SetupDiEnumDeviceInfo(devInfoSet, memberIndex, ref devInfoData);
                 memberIndex++)
            {
                instanceIdBuffer.Clear();
                // IDs longer than the buffer make this call fail, and that device is skipped.
                if (!SetupDiGetDeviceInstanceId(
                        devInfoSet, ref devInfoData,
                        instanceIdBuffer, (uint)instanceIdBuffer.Capacity,
                        out _))
                    continue;

                var match = WindowsInstanceIdPattern.Match(
                    instanceIdBuffer.ToString());
                if (!match.Success)
                    continue;

                var productId = Convert.ToInt32(match.Groups[1].Value, 16);
                var kind = KindForProductId(productId);
                if (kind == null) continue;

                // Serials are upper-cased on Windows only; macOS keeps ioreg's spelling.
                found.Add(new VagCable(
                    match.Groups[2].Value.ToUpperInvariant(), kind.Value
                ));
            }
        }
        finally
        {
            // The device list is released even if parsing throws.
            SetupDiDestroyDeviceInfoList(devInfoSet);
        }

        return found;
    }

    // ---- Native macOS enumeration --------------------------------------------------------

    /// <summary>
    /// Runs ioreg and parses its output for matching USB devices.
    /// Prefers <c>IOUSBHostDevice</c> (the newer macOS USB stack class) and
    /// falls back to <c>IOUSBDevice</c> (the legacy class) when that yields
    /// no output.
    /// </summary>
    private static List<VagCable> FindOnMacOs()
    {
        // The legacy class is queried only when the first run gives no usable output.
        var output = RunIoreg("IOUSBHostDevice") ?? RunIoreg("IOUSBDevice");
        if (string.IsNullOrEmpty(output))
            return [];

        var found = new List<VagCable>();

        foreach (var deviceBlock in SplitIntoDeviceBlocks(output))
        {
            var vendorMatch = IdVendorPattern.Match(deviceBlock);
            var productMatch = IdProductPattern.Match(deviceBlock);
            if (!vendorMatch.Success || !productMatch.Success)
                continue;

            // The parse uses the current culture with default integer style.
            if (!int.TryParse(vendorMatch.Groups[1].Value, out var vendor) || vendor != TargetVendorId)
                continue;

            if (!int.TryParse(productMatch.Groups[1].Value, out var productId)) continue;
            var kind = KindForProductId(productId);
            if (kind == null) continue;

            var serialMatch = SerialPattern.Match(deviceBlock);
            // A matching device without a serial line is skipped entirely.
            if (serialMatch.Success)
                found.Add(new VagCable(serialMatch.Groups[1].Value, kind.Value));
        }

        return found;
    }

    private static string? RunIoreg(string usbDeviceClass)
    {
        try
        {
            // Arguments are passed via ArgumentList, one entry each; no
            // preformatted command line string is used alongside it.
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = "ioreg",
                ArgumentList = { "-p", "IOUSB", "-l", "-w0", "-r", "-c", usbDeviceClass },
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            });
            // Process.Start returns null when no new process was started.
            if (process is null) return null;

            // Reading to the end before waiting keeps a full output pipe from stalling ioreg; the
            // 3-second wait does not kill it.
            var stdout = process.StandardOutput.ReadToEnd();
            process.WaitForExit(milliseconds: 3000);

            return string.IsNullOrWhiteSpace(stdout) ? null : stdout;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Splits ioreg output into individual device blocks.
    /// A block opens with a "+-o &lt;name&gt;" line and ends on the line where
    /// its curly braces balance out again.
    /// </summary>
    private static IEnumerable<string> SplitIntoDeviceBlocks(string ioregOutput)
    {
        var blocks = new List<string>();
        var lines = ioregOutput.Split('\n');
        var current = new System.Text.StringBuilder();
        var depth = 0;
        var inBlock = false;

        foreach (var line in lines)
        {
            if (!inBlock)
            {
                if (!DeviceStartPattern.IsMatch(line))
                    continue;

                inBlock = true;
                // Depth restarts at zero for each block, so nesting from a previous block does not
                // carry over.
                depth = 0;
                current.Clear();
            }

            current.Append(line).Append('\n');

            foreach (var ch in line)
            {
                if (ch == '{') depth++;
                else if (ch == '}') depth--;
            }

            // A line with no closing brace cannot end the block even at depth zero.
            if (inBlock && depth <= 0 && current.Length > 0 && line.Contains('}'))
            {
                blocks.Add(current.ToString());
                inBlock = false;
            }
        }

        // Final block (no closing brace after last) — still parse it.
        if (inBlock && current.Length > 0)
            blocks.Add(current.ToString());

        return blocks;
    }

    // ---- Device Instance ID (Windows) ----------------------------------------------------

    /// <summary>
    /// Matches <c>USB\VID_0403&amp;PID_&lt;PID&gt;\&lt;SERIAL&gt;</c> at the end of a
    /// Device Instance ID for the recognised cable PIDs; group 1 is the PID in hex,
    /// group 2 the serial.
    /// </summary>
    private static readonly Regex WindowsInstanceIdPattern = new(
        @"USB\\VID_0403&PID_(FA3F|FA24|FA44|FA46)\\([A-Za-z0-9]+)\z",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // ---- ioreg text parsing (macOS) ------------------------------------------------------

    private static readonly Regex IdVendorPattern = new(@"""idVendor""\s*=\s*(\d+)", RegexOptions.Compiled);

    private static readonly Regex IdProductPattern = new(@"""idProduct""\s*=\s*(\d+)", RegexOptions.Compiled);

    /// <summary>
    /// The USB iSerialNumber descriptor as ioreg prints it, either as
    /// <c>"kUSBSerialNumberString"</c> or as <c>"USB Serial Number"</c>.
    /// </summary>
    private static readonly Regex SerialPattern = new(@"""(?:kUSBSerialNumberString|USB Serial Number)""\s*=\s*""([^""]+)""", RegexOptions.Compiled);

    /// <summary>
    /// A device block opens with a line whose first non-blank characters are the
    /// "+-o" or "|-o" indicator followed by whitespace.
    /// </summary>
    private static readonly Regex DeviceStartPattern = new(@"^\s*[+|]-o\s", RegexOptions.Compiled);

    // ---- SetupAPI P/Invokes (Windows) ----------------------------------------------------

    [StructLayout(LayoutKind.Sequential)]
    private struct SP_DEVINFO_DATA
    {
        public uint cbSize;
        public Guid ClassGuid;
        public uint DevInst;
        public IntPtr Reserved;
    }

    private const uint DIGCF_PRESENT = 0x00000002;
    private const uint DIGCF_ALLCLASSES = 0x00000004;

    // https://learn.microsoft.com/en-us/windows/win32/api/setupapi/nf-setupapi-setupdigetclassdevs
    // https://learn.microsoft.com/en-us/windows/win32/api/setupapi/nf-setupapi-setupdienumdeviceinfo
    // https://learn.microsoft.com/en-us/windows/win32/api/setupapi/nf-setupapi-setupdigetdeviceinstanceid
    // https://learn.microsoft.com/en-us/windows/win32/api/setupapi/nf-setupapi-setupdidestroydeviceinfolist
    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Auto)]
    private static extern IntPtr SetupDiGetClassDevs(
        IntPtr classGuid,          // null for "all classes"
        string? enumerator,         // null = any enumerator / no filter
        IntPtr hwndParent,
        uint flags);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiEnumDeviceInfo(
        IntPtr deviceInfoSet,
        uint memberIndex,
        ref SP_DEVINFO_DATA deviceInfoData);

    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Auto)]
    private static extern bool SetupDiGetDeviceInstanceId(
        IntPtr deviceInfoSet,
        ref SP_DEVINFO_DATA deviceInfoData,
        System.Text.StringBuilder deviceInstanceId,
        uint deviceInstanceIdSize,
        out uint requiredSize);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiDestroyDeviceInfoList(IntPtr deviceInfoSet);
}
