using System.Text.Json.Serialization;

namespace Comfort.Core.Settings;

public sealed class AppSettings
{
    public string? PortName { get; set; }
    public int ComPortNumber { get; set; } = 1;
    public int BaudRate { get; set; } = 9600;
    public int ClusterBaudRate { get; set; } = 10400;
    public bool ClusterPersistentSession { get; set; } = true;
    /// <summary>Persistent KW1281-сессия для VAG Comfort (по умолчанию вкл.).</summary>
    public bool ComfortPersistentSession { get; set; } = true;
    public string Language { get; set; } = "ru";
    public string Theme { get; set; } = "Themes/Theme.Dark.xaml";

    public bool FileLoggingEnabled { get; set; } = true;
    public bool StartupLicenseTraceEnabled { get; set; } = true;
    public int LogMaxBytes { get; set; } = 1_048_576;
    public string? LogsDirectory { get; set; }
    public int EepromWriteChunkSizeBytes { get; set; } = 8;
    public bool FastEepromRead { get; set; } = true;

    public bool DebugEnabled { get; set; }

    public bool AutoUpdate { get; set; }

    /// <summary>Тестовый канал обновлений: version-debug.json вместо version.json.</summary>
    public bool UseDebugUpdateChannel { get; set; }

    /// <summary>Адрес сервера обновлений (например http://127.0.0.1:8765); null — адрес по умолчанию.</summary>
    public string? UpdateServerUrl { get; set; }

    /// <summary>Адрес сервера лицензий (например http://127.0.0.1:8766); null — адрес по умолчанию.</summary>
    public string? LicenseServerUrl { get; set; }

    public bool MirrorPatchIgnoreCompatibility { get; set; }
    public string? RossTechLibraryPath { get; set; }
    public bool UseThirdPartyDrivers { get; set; }
    /// <summary>SHA-256 ключа разблокировки в нижнем регистре. Сам ключ не хранится.</summary>
    public string? HiddenFeatureUnlockKeyHash { get; set; }

    public string? LicenseCode { get; set; }

    public string? LicenseCodeHash { get; set; }
    public string? LicenseActivationUtc { get; set; }
    public string? LicenseLastRunUtc { get; set; }
    public int LicenseLaunchCount { get; set; }

    public string? LicenseBlockedUtc { get; set; }

    public string? LicenseBlockedReason { get; set; }

    public string? LicenseBoundMachineHash { get; set; }

    public string? LicenseServerLastOkUtc { get; set; }

    public string? LicenseServerLastOkMachineHash { get; set; }

    /// <summary>Устаревшее поле из прежних билдов; при загрузке мигрируется в PortName.</summary>
    [JsonPropertyName("SerialPort")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? LegacySerialPort { get; set; }
}
