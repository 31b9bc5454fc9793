/*
 * Holds one process-wide AppSettings in Current, read from and written to settings.json under
 * roaming application data. Load runs the legacy migrations after deserializing. Save and a
 * successful Load copy three protocol options into the static Kw1281Options, so the KW1281 layer
 * follows the current settings.
 */
using System.IO;
using System.Text.Json;

namespace Comfort.Core.Settings;

public static class SettingsStore
{
    public static AppSettings Current { get; private set; } = new();

    public static string SettingsDir =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "kw1281-ui");

    public static string SettingsPath => Path.Combine(SettingsDir, "settings.json");

    public static void Load()
    {
        try
        {
            // A missing file gives defaults, which are written at once; Save creates the folder.
            if (!File.Exists(SettingsPath))
            {
                Current = new AppSettings();
                Save();
                return;
            }

            var json = File.ReadAllText(SettingsPath);
            // A JSON null gives defaults. Unreadable or invalid JSON goes to the catch, which
            // resets to defaults without saving, so the bad file stays on disk.
            Current = JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();
            ApplyProtocolOptions();
            MigrateLegacyUnlockKey(json);
            MigrateLegacySerialPort();
        }
        catch
        {
            Current = new AppSettings();
        }
    }

    private static void MigrateLegacyUnlockKey(string json)
    {
        // Runs only while no hash is stored. The old plain key is read from the raw JSON, since
        // AppSettings has no property for it. The following Save writes only known properties, so
        // the plain key is dropped from the file.
        if (!string.IsNullOrWhiteSpace(Current.HiddenFeatureUnlockKeyHash)) return;

        try
        {
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("HiddenFeatureUnlockKey", out var oldKey))
                return;

            var raw = oldKey.GetString();
            if (string.IsNullOrWhiteSpace(raw)) return;

            Current.HiddenFeatureUnlockKeyHash = HiddenFeatureAccess.ComputeKeyHash(raw);
            Save();
        }
        catch
        {
            // ignore
        }
    }

    private static void MigrateLegacySerialPort()
    {
        // The legacy value fills PortName only when PortName is blank. Either way the legacy field
        // is nulled and saved, and WhenWritingNull then leaves it out of the file.
        if (string.IsNullOrWhiteSpace(Current.LegacySerialPort)) return;
        if (string.IsNullOrWhiteSpace(Current.PortName))
            Current.PortName = Current.LegacySerialPort.Trim();

        Current.LegacySerialPort = null;
        Save();
    }

    public static void Save()
    {
        Directory.CreateDirectory(SettingsDir);
        var json = JsonSerializer.Serialize(Current, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(SettingsPath, json);
        ApplyProtocolOptions();
    }

    public static void ApplyProtocolOptions()
    {
        BitFab.KW1281Test.Kw1281Options.FastEepromRead = Current.FastEepromRead;
        BitFab.KW1281Test.Kw1281Options.RossTechLibraryPath = Current.RossTechLibraryPath;
        BitFab.KW1281Test.Kw1281Options.UseThirdPartyDrivers = Current.UseThirdPartyDrivers;
    }
}
