using System.ComponentModel;

namespace Comfort.Core.Localization;

/// <summary>
/// The text of one key for a binding (made by LocExtension); Value follows LanguageChanged.
/// </summary>
public sealed class LocProxy : INotifyPropertyChanged
{
    private readonly string _key;

    public LocProxy(string key)
    {
        _key = key;
        LocalizationManager.Instance.LanguageChanged += (_, _) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Value)));
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Value => LocalizationManager.Instance.T(_key);
}
