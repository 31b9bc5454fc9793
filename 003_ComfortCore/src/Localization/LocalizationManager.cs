namespace Comfort.Core.Localization;

/// <summary>The UI texts of the chosen language, read from the Lang folder.</summary>
public sealed class LocalizationManager
{
    public static LocalizationManager Instance { get; } = new();

    public string CurrentLanguageCode { get; private set; } = "ru";

    public event EventHandler? LanguageChanged;

    public string T(string key, string? fallback = null) => fallback ?? key;

    public void SetLanguage(string code, string langDir) => throw new NotImplementedException();

    public IReadOnlyList<LanguageInfo> GetAvailableLanguages(string langDir) => throw new NotImplementedException();
}

public sealed record LanguageInfo(string Code, string Name);
