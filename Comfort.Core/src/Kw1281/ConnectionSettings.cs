/*
 * Reads serial adapter settings from the current settings store and falls back to defaults when
 * values are unset.
 */
using Comfort.Core.Settings;

namespace Comfort.Core.Kw1281;

/// <summary>One place for adapter settings.</summary>
public static class ConnectionSettings
{
    /// <summary>Port name, e.g. COM17.</summary>
    public static string Port
    {
        get
        {
            var named = SettingsStore.Current.PortName?.Trim();
            if (!string.IsNullOrWhiteSpace(named))
                return named!;
            // A blank port name falls back to a numbered COM port, clamped to at least COM1, so 0
            // or a negative number gives COM1.
            int n = Math.Max(1, SettingsStore.Current.ComPortNumber);
            return $"COM{n}";
        }
    }

    /// <summary>
    /// Zero or negative baud rates fall back to 9600 here and to 10400 for the cluster.
    /// </summary>
    public static int Baud => SettingsStore.Current.BaudRate > 0 ? SettingsStore.Current.BaudRate : 9600;

    public static int ClusterBaud => SettingsStore.Current.ClusterBaudRate > 0
        ? SettingsStore.Current.ClusterBaudRate : 10400;
}
