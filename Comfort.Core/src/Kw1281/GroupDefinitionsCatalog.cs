/*
 * Loads group-read definitions per module family and language: a title and up to four labelled
 * fields per group number. MatchModuleKey picks a family from ECU info text. TryLoad reads
 * "<module>_<lang>.txt", or the English file if that is absent, parses comma-separated lines, and
 * caches the result.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Comfort.Core.Kw1281
{
    /// <summary>
    /// A group-read block definition: a title and up to four field definitions.
    /// </summary>
    public sealed class GroupDef
    {
        public int Number { get; set; }
        public string Title { get; set; }
        public GroupFieldDef[] Fields { get; } = new GroupFieldDef[4];
    }

    /// <summary>Labels and an optional value spec for one group field.</summary>
    public sealed class GroupFieldDef
    {
        public string Label1 { get; set; }
        public string Label2 { get; set; }
        public string Spec { get; set; }
    }

    public static class GroupDefinitionsCatalog
    {
        /// <summary>
        /// Also caches null results, so a missing file is not looked for again under the same
        /// module and language key.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<int, GroupDef>> Cache =
            new Dictionary<string, Dictionary<int, GroupDef>>();

        /// <summary>
        /// Order matters, because MatchModuleKey returns the first key found in the text.
        /// </summary>
        private static readonly string[] KnownModuleKeys = { "1C0", "1J0" };

        /// <summary>The module family a detected ECU-info string belongs to, or null.</summary>
        public static string MatchModuleKey(string ecuInfoText)
        {
            if (string.IsNullOrWhiteSpace(ecuInfoText)) return null;
            foreach (var key in KnownModuleKeys)
                if (ecuInfoText.Contains(key, StringComparison.OrdinalIgnoreCase)) return key;
            return null;
        }

        /// <summary>
        /// Group definitions for a module family in the current UI language
        /// (falling back to English), or null when no definitions exist.
        /// </summary>
        public static Dictionary<int, GroupDef> TryLoad(string moduleKey, string language)
        {
            var cacheKey = moduleKey + "_" + language;
            if (Cache.TryGetValue(cacheKey, out var cached)) return cached;

            var path = Path.Combine(AppDataPaths.GroupDefs, moduleKey + "_" + language + ".txt");
            // The English fallback is still cached under the requested language's key.
            if (!File.Exists(path)) path = Path.Combine(AppDataPaths.GroupDefs, moduleKey + "_en.txt");
            var defs = File.Exists(path) ? Parse(File.ReadAllLines(path)) : null;
            Cache[cacheKey] = defs;
            return defs;
        }

        private static Dictionary<int, GroupDef> Parse(IEnumerable<string> lines)
        {
            var map = new Dictionary<int, GroupDef>();
            foreach (var rawLine in lines)
            {
                var line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith(";")) continue;
                // The limit of 5 keeps extra commas inside the spec; for example
                // "3,1,Speed,km/h,a,b" gives the spec "a,b".
                var parts = line.Split(new[] { ',' }, 5); // spec may be missing
                if (parts.Length < 3 ||
                    !int.TryParse(parts[0], out var number) ||
                    !int.TryParse(parts[1], out var nr))
                    continue;

                // Title and field lines for one group may appear in any order and are merged into
                // the same GroupDef.
                if (!map.TryGetValue(number, out var def))
                {
                    def = new GroupDef { Number = number };
                    map[number] = def;
                }

                // Field number 0 carries the group title, and 1 to 4 map to Fields[0..3]; any
                // other number is ignored.
                if (nr == 0)
                {
                    def.Title = parts[2];
                    continue;
                }
                if (nr < 1 || nr > 4) continue;

                // A later line for the same field replaces the earlier one, and empty labels or
                // specs are stored as null.
                def.Fields[nr - 1] = new GroupFieldDef
                {
                    Label1 = parts.Length > 2 && parts[2].Length > 0 ? parts[2] : null,
                    Label2 = parts.Length > 3 && parts[3].Length > 0 ? parts[3] : null,
                    Spec = parts.Length > 4 && parts[4].Length > 0 ? parts[4] : null
                };
            }
            return map;
        }
    }
}
