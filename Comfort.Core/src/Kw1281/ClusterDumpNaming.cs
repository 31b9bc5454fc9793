using System;
using System.Globalization;
using System.IO;

namespace Comfort.Core.Kw1281;

/// <summary>
/// Picks a default save-file name for a cluster EEPROM dump from the ECU's
/// identification line. The caller decides what "now" is; the fallback name
/// is only used when the ident read did not come back with a usable
/// <c>ECU:</c> line.
/// </summary>
public static class ClusterDumpNaming
{
    private const string EcuPrefix = "ECU:";
    public const string FallbackBaseName = "cluster_eeprom";

    /// <summary>
    /// Full default file name (with <c>.bin</c> extension) for a dump. Pass the
    /// raw text of an ident read; falls back to
    /// <c>cluster_eeprom_yyyyMMdd_HHmmss.bin</c> built from
    /// <paramref name="now"/> when no usable <c>ECU:</c> line is present.
    /// </summary>
    public static string BuildFileName(string? identOutput, DateTime? now = null)
    {
        var fromIdent = ExtractEcuLine(identOutput);
        if (string.IsNullOrWhiteSpace(fromIdent))
        {
            // Invariant culture keeps the digits and separators stable whatever the user's locale.
            var stamp = (now ?? DateTime.Now).ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
            return $"{FallbackBaseName}_{stamp}.bin";
        }

        // The whole text after "ECU:", component included, becomes the file name. For example,
        // "1J0920xx KOMBI" gives "1J0920xx KOMBI.bin".
        return Sanitize(fromIdent) + ".bin";
    }

    public static string? ExtractEcuLine(string? identOutput)
    {
        if (string.IsNullOrWhiteSpace(identOutput))
        {
            return null;
        }

        // Only the first line starting with "ECU:" counts. An empty value there returns null
        // without looking at later lines.
        foreach (var line in identOutput.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var trimmed = line.Trim();
            if (!trimmed.StartsWith(EcuPrefix, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var value = trimmed[EcuPrefix.Length..].Trim();
            return value.Length == 0 ? null : value;
        }

        return null;
    }

    /// <summary>
    /// Makes an arbitrary ECU ident line safe to use as a base file name, with
    /// no extension. Returns <see cref="FallbackBaseName"/> for empty input so
    /// a caller never has to special-case a blank ident itself.
    /// </summary>
    public static string Sanitize(string? name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return FallbackBaseName;
        }

        // Invalid characters depend on the platform, so the same ident can sanitize differently on
        // different operating systems.
        var invalid = Path.GetInvalidFileNameChars();
        var chars = name.ToCharArray();
        for (var i = 0; i < chars.Length; i++)
        {
            if (Array.IndexOf(invalid, chars[i]) >= 0)
            {
                chars[i] = '_';
            }
        }

        // Trailing dots and spaces are removed. If nothing is left, the fallback name is used
        // instead.
        var sanitized = new string(chars).Trim().TrimEnd(' ', '.');
        return string.IsNullOrEmpty(sanitized) ? FallbackBaseName : sanitized;
    }
}
