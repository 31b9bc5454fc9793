using System.Threading.Tasks;

namespace Comfort.Core.Kw1281;

/// <summary>
/// Outcome of <see cref="EepromDumpReader.ReadAsync"/>: the raw bytes, a hex listing for the log and the
/// path of the file on disk.
/// </summary>
public sealed record EepromDumpResult(
    EepromDumpOutcome Outcome,
    string FilePath,
    byte[]? Bytes,
    string Text,
    string? Error)
{
    /// <summary>Number of bytes read; <c>0</c> when nothing was read.</summary>
    public int ByteCount => Bytes?.Length ?? 0;
}

/// <summary>
/// Reads the coding dump of a module. The command is run through the session and its console output is
/// left in the log; the result is the dump file written into the logs directory.
/// </summary>
public static class EepromDumpReader
{
    /// <summary>
    /// Start offset and length that the module expects in <c>DumpEeprom</c>.
    /// </summary>
    public static (int start, int length) GetRange(string family)
    {
        // The family is normalized before both lookups, so an empty value gets the 1J0 range.
        var fam = NormalizeFamily(family);
        var start = CcmCodingDumpHelper.GetCodingDumpStart(fam);
        var length = CcmCodingDumpHelper.GetLegacyCodingDumpLength(fam);
        return (start, length);
    }

    /// <summary>
    /// Module type that <c>DumpEeprom</c> expects; an empty value reads as <c>1J0</c>.
    /// </summary>
    public static string NormalizeFamily(string family)
    {
        var fam = CcmCodingDumpHelper.NormalizeFamily(family);
        return fam.Length == 0 ? "1J0" : fam;
    }

    /// <summary>
    /// Runs <c>DumpEeprom</c> in the module and loads the written file back into bytes. The range is the
    /// module's own coding dump range; the session is opened on the given port and baud, the raw command output
    /// goes to the log.
    /// </summary>
    /// <param name="family">Module type for <c>DumpEeprom</c>; an empty value reads as <c>1J0</c>.</param>
    /// <param name="logsDir">Logs directory of the session; it is created when missing.</param>
    /// <param name="uiAddress">UI address — must be on the comfort bus.</param>
    /// <param name="port">Port the session is opened on.</param>
    /// <param name="baud">Baud rate the session is opened with.</param>
    /// <param name="log">Log sink for the command and the console output; <c>null</c> for silence.</param>
    public static async Task<EepromDumpResult> ReadAsync(
        string family,
        string logsDir,
        int uiAddress,
        string port,
        int baud,
        System.Action<string>? log = null,
        System.Threading.CancellationToken ct = default)
    {
        var fam = NormalizeFamily(family);
        var (start, len) = GetRange(fam);
        // The timestamp uses the invariant culture so the file name keeps the same digits under
        // any UI culture.
        var stamp = System.DateTime.Now.ToString("yyyyMMdd_HHmmss", System.Globalization.CultureInfo.InvariantCulture);
        var dumpPath = System.IO.Path.Combine(logsDir, $"eeprom_{fam}_{stamp}_start{start}_len{len}.bin");

        // The address is checked before any directory is created or any session is taken.
        if (!Kw1281Session.IsComfortBusUiAddress(uiAddress))
        {
            log?.Invoke($"Адрес {uiAddress} не относится к шине комфорта.");
            return new EepromDumpResult(EepromDumpOutcome.BadAddress, dumpPath, null, "", null);
        }

        // The path is quoted because the logs directory may contain spaces.
        var command = $"DumpEeprom {start} {len} \"{dumpPath}\"";
        log?.Invoke($"> {uiAddress} {command}");
        try
        {
            System.IO.Directory.CreateDirectory(logsDir);
            // The session is released before the file is read back, so it is not held during
            // disk I/O.
            using (var session = await Kw1281Session.OpenAsync(port, baud, uiAddress, ct))
            {
                var raw = await session.RunCommandAsync(command, ct);
                if (!string.IsNullOrWhiteSpace(raw))
                    log?.Invoke(raw.TrimEnd());
            }

            // The command can return without producing a file; that gets its own outcome instead
            // of an exception.
            if (!System.IO.File.Exists(dumpPath))
                return new EepromDumpResult(EepromDumpOutcome.FileNotCreated, dumpPath, null, "", null);

            var bytes = await System.IO.File.ReadAllBytesAsync(dumpPath, ct);
            // The listing shows addresses counted from the dump start, not from zero.
            return new EepromDumpResult(EepromDumpOutcome.Ok, dumpPath, bytes, FormatHexDump(bytes, start), null);
        }
        catch (System.Exception ex)
        {
            log?.Invoke($"[ReadEeprom] {ex}");
            return new EepromDumpResult(EepromDumpOutcome.Failed, dumpPath, null, "", ex.Message);
        }
    }

    /// <summary>
    /// 16-bytes hex listing with the source address and an ASCII column, for the log view only — the
    /// dump file on disk carries the same bytes raw.
    /// </summary>
    public static string FormatHexDump(byte[] data, int startAddress)
    {
        var sb = new System.Text.StringBuilder();
        // Each row is the address as five decimal digits, 16 hex bytes with an extra gap after the
        // eighth, then the ASCII column between bars.
        for (var i = 0; i < data.Length; i += 16)
        {
            var count = System.Math.Min(16, data.Length - i);
            sb.Append((startAddress + i).ToString("00000", System.Globalization.CultureInfo.InvariantCulture));
            sb.Append("  ");
            for (var j = 0; j < 16; j++)
            {
                if (j < count)
                    sb.Append(data[i + j].ToString("X2", System.Globalization.CultureInfo.InvariantCulture));
                else
                    sb.Append("  ");

                if (j != 15)
                    sb.Append(' ');

                if (j == 7)
                    sb.Append(" ");
            }

            sb.Append("  |");
            for (var j = 0; j < count; j++)
            {
                var c = data[i + j];
                // Only printable ASCII from 32 to 126 is shown; every other byte appears as '.'.
                sb.Append(c is >= 32 and <= 126 ? (char)c : '.');
            }

            for (var j = count; j < 16; j++)
                sb.Append(' ');

            sb.AppendLine("|");
        }

        return sb.ToString();
    }
}
