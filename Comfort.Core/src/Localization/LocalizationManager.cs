using System.IO;
using System.Text;

namespace Comfort.Core.Localization;

/// <summary>
/// The UI texts of the chosen language, read from the Lang folder: one file per language,
/// <c>&lt;code&gt;.txt</c>, with <c>key=value</c> lines and <c>#</c> comments. A line break in a value is
/// kept as the two characters <c>\n</c>; callers turn it into a real one. The key <c>lang.name</c>
/// names the language in the picker.
/// </summary>
public sealed class LocalizationManager
{
    private const string NameKey = "lang.name";

    public static LocalizationManager Instance { get; } = new();

    private Dictionary<string, string> _texts = new(StringComparer.Ordinal);

    public string CurrentLanguageCode { get; private set; } = "ru";

    public event EventHandler? LanguageChanged;

    /// <summary>The text for a key; a missing key gives the fallback, or else the key itself.</summary>
    public string T(string key, string? fallback = null)
        => _texts.TryGetValue(key, out var text) ? text : fallback ?? key;

    /// <summary>
    /// Loads <c>&lt;code&gt;.txt</c> from the folder and announces the change. Without that file the
    /// table is empty, so every text shows its fallback.
    /// </summary>
    public void SetLanguage(string code, string langDir)
    {
        var path = Path.Combine(langDir, code + ".txt");
        // The table is swapped in whole, so a reader never sees a half-loaded language.
        _texts = File.Exists(path) ? Read(path) : new(StringComparer.Ordinal);
        CurrentLanguageCode = code;
        LanguageChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Every language file in the folder, named by its <c>lang.name</c> (or its code).</summary>
    public IReadOnlyList<LanguageInfo> GetAvailableLanguages(string langDir)
    {
        if (!Directory.Exists(langDir))
            return [];

        return Directory.GetFiles(langDir, "*.txt")
            .Order(StringComparer.OrdinalIgnoreCase)
            .Select(path =>
            {
                var code = Path.GetFileNameWithoutExtension(path);
                return new LanguageInfo(code, Read(path).GetValueOrDefault(NameKey, code));
            })
            .ToList();
    }

    private static Dictionary<string, string> Read(string path)
    {
        var texts = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var rawLine in File.ReadAllLines(path, Encoding.UTF8))
        {
            var line = rawLine.Trim();
            if (line.Length == 0 || line.StartsWith('#'))
                continue;
            // Split at the first '=' only, so a value may contain '='; a repeated key keeps its last line.
            var parts = line.Split('=', 2);
            if (parts.Length == 2 && parts[0].Trim().Length > 0)
                texts[parts[0].Trim()] = parts[1].Trim();
        }
        return texts;
    }
}

public sealed record LanguageInfo(string Code, string Name);
