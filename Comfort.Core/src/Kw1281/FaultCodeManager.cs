/*
 * Loads fault descriptions from a per-language text file into a case-insensitive map and answers
 * lookups from it. Describe calls EnsureLoaded first, so the map is rebuilt whenever the UI
 * language changes. FindFile picks the language file, else the English one. The map and the
 * language marker are shared static state, set together after each load.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Comfort.Core.Localization;

namespace Comfort.Core.Kw1281;

/// <summary>
/// Fault description lookup, loaded from <c>dtc_&lt;lang&gt;.txt</c> in the fault data folder
/// (falls back to <c>dtc_en.txt</c>). Lines: <c>00082=High resolution break</c>.
/// </summary>
public static class FaultCodeManager
{
    /// <summary>
    /// Null until the first load, so the first EnsureLoaded call always reads a file.
    /// </summary>
    private static string? _loadedForLanguage;
    private static Dictionary<string, string> _map = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Loads the map for the current UI language; does nothing when it is already loaded for that language.
    /// </summary>
    public static void EnsureLoaded()
    {
        var lang = LocalizationManager.Instance.CurrentLanguageCode;
        if (string.Equals(_loadedForLanguage, lang, StringComparison.OrdinalIgnoreCase))
            return;

        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var path = FindFile(lang);
        if (path != null)
        {
            foreach (var rawLine in File.ReadAllLines(path, Encoding.UTF8))
            {
                var line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                    continue;
                // Splits at the first '=' only, so a description may contain '='; a repeated code
                // keeps the later line.
                var parts = line.Split('=', 2, StringSplitOptions.None);
                if (parts.Length == 2 && parts[0].Trim().Length > 0)
                    map[parts[0].Trim()] = parts[1].Trim();
            }
        }

        _map = map;
        // Set even when no file was found, so an empty map is not retried until the language
        // changes.
        _loadedForLanguage = lang;
    }

    public static string Describe(string dtcCode)
    {
        EnsureLoaded();
        if (string.IsNullOrWhiteSpace(dtcCode))
            return string.Empty;
        var key = dtcCode.Trim();
        // Short numeric codes are zero-padded, so "82" becomes "00082".
        if (key.Length < 5 && int.TryParse(key, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n))
            key = n.ToString("D5", CultureInfo.InvariantCulture);
        return _map.TryGetValue(key, out var desc) ? desc : string.Empty;
    }

    private static string? FindFile(string languageCode)
    {
        var dir = AppDataPaths.Fault;
        var langPath = Path.Combine(dir, "dtc_" + languageCode + ".txt");
        if (File.Exists(langPath))
            return langPath;
        var en = Path.Combine(dir, "dtc_en.txt");
        return File.Exists(en) ? en : null;
    }
}
