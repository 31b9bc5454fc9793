/*
 * Turns fault status codes such as "05-10" into readable text in the current UI language.
 * EnsureLoaded reads "key=value" lines from a per-language file, or the English file if that is
 * absent, into the shared _map. It reloads only when the language differs from the one last
 * loaded. The parameterless Describe calls EnsureLoaded first and then delegates to the overload
 * that takes the definitions and language explicitly. That overload tries an exact match before
 * building a generic description.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Comfort.Core.Kw1281
{
    /// <summary>
    /// Loads fault status descriptions and formats status codes.
    /// </summary>
    public static class FaultStatusManager
    {
        /// <summary>
        /// Replaced as a whole on each reload rather than edited in place, and keys ignore case.
        /// </summary>
        private static Dictionary<string, string> _map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Null until the first load, so the first EnsureLoaded call always reads a file.
        /// </summary>
        private static string _loadedForLanguage;

        public static void EnsureLoaded()
        {
            string lang = Localization.LocalizationManager.Instance.CurrentLanguageCode;
            if (string.Equals(_loadedForLanguage, lang, StringComparison.OrdinalIgnoreCase))
                return;

            // The new map is filled first and then assigned. When no file is found, an empty map
            // is stored and the language is still recorded, so no further attempt is made until
            // the language changes.
            var newMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string path = FindFile(lang);
            if (path != null)
            {
                foreach (var rawLine in File.ReadAllLines(path, Encoding.UTF8))
                {
                    var line = rawLine.Trim();
                    if (line.Length == 0 || line.StartsWith("#"))
                        continue;
                    // The split happens only at the first '=', so values may contain '='; for
                    // example "01-00=Open=x" gives key "01-00" and value "Open=x".
                    var parts = line.Split(new[] { '=' }, 2);
                    if (parts.Length != 2)
                        continue;
                    string key = parts[0].Trim();
                    string value = parts[1].Trim();
                    if (key.Length == 0)
                        continue;
                    // When a key appears twice, the later line wins.
                    newMap[key] = value;
                }
            }
            _map = newMap;
            _loadedForLanguage = lang;
        }

        /// <summary>
        /// Returns a human-readable description for a fault status in the current language;
        /// a "-10" status is marked as intermittent.
        /// </summary>
        public static string Describe(string statusCode)
        {
            EnsureLoaded();
            return Describe(statusCode, _map, Localization.LocalizationManager.Instance.CurrentLanguageCode);
        }

        public static string Describe(
            string statusCode,
            IReadOnlyDictionary<string, string> definitions,
            string language)
        {
            if (string.IsNullOrWhiteSpace(statusCode))
                return string.Empty;

            string normalized = statusCode.Trim();
            if (definitions.TryGetValue(normalized, out string exact))
                return exact;

            bool isRussian = language.Equals("ru", StringComparison.OrdinalIgnoreCase) ||
                             language.StartsWith("ru-", StringComparison.OrdinalIgnoreCase);
            // Example: "5-10" splits into "5" and "10", giving errorNumber 5. NumberStyles.None
            // rejects signs and spaces, so "+5-00" falls through to the generic text.
            string[] pieces = normalized.Split('-');
            if (pieces.Length != 2 ||
                !int.TryParse(
                    pieces[0],
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out int errorNumber) ||
                errorNumber < 0 ||
                errorNumber > 0x7F ||
                (pieces[1] != "00" && pieces[1] != "10"))
            {
                // Any other shape, for example "05-20" or "ab-00", comes back as "Status 05-20" or
                // "Status ab-00".
                return isRussian ? "Статус " + normalized : "Status " + normalized;
            }

            // Zero-padding lets "5-00" and "05-00" share the key "05-00"; 127 (0x7F) gives
            // "127-00".
            string baseKey = errorNumber.ToString("D2", CultureInfo.InvariantCulture) + "-00";
            string baseText = definitions.TryGetValue(baseKey, out string translated)
                ? translated
                : (isRussian ? "Статус " + pieces[0] : "Status " + pieces[0]);
            if (pieces[1] == "10")
            {
                // A "10" suffix reuses the "-00" text; for example "05-10" becomes the "05-00"
                // text plus "; intermittent".
                baseText += isRussian ? "; периодическая" : "; intermittent";
            }

            return baseText;
        }

        /// <summary>
        /// Returns the language-specific file if it exists, otherwise the English file, or null if
        /// neither exists.
        /// </summary>
        private static string FindFile(string languageCode)
        {
            string appData = AppDataPaths.Fault;
            string p = Path.Combine(appData, "faultstatus_" + languageCode + ".txt");
            if (File.Exists(p)) return p;
            string en = Path.Combine(appData, "faultstatus_en.txt");
            return File.Exists(en) ? en : null;
        }
    }
}
