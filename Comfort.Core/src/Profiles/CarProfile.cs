using System.Text.Json.Serialization;

namespace Comfort.Core.Profiles;

public class CarProfile
{
    /// <summary>
    /// Runtime-only location of the file this profile came from; it is excluded from JSON so it is
    /// never written into the profile.
    /// </summary>
    [JsonIgnore]
    public string? CurrentFilePath { get; set; }
    /// <summary>
    /// Each new instance gets 32 hex digits without dashes; deserialized profiles keep their stored
    /// value.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string PartNo { get; set; } = "";
    public string Family { get; set; } = "";
    public string Component { get; set; } = "";
    public string Variant { get; set; } = "";
    public string Revision { get; set; } = "";
    public string Coding { get; set; } = "";
    public string Wsc { get; set; } = "";
    public string Notes { get; set; } = "";
    public Dictionary<int, byte> CodingBytes { get; set; } = new();
    /// <summary>Все три слота кодировки: ключ — смещение байта, значение — {slot0, slot1, slot2}; missing = -1.</summary>
    public Dictionary<int, int[]> CodingBytesAllSets { get; set; } = new();
    /// <summary>Оригинальные байты до патча складывания зеркал (адрес → байт).</summary>
    public Dictionary<string, int> MirrorFoldOriginal { get; set; } = new();
    /// <summary>Оригинальные байты до Safe-патча (адрес → байт).</summary>
    public Dictionary<string, int> SafeOriginal { get; set; } = new();
    /// <summary>Оригинальные байты до патча зеркал (адрес → байт).</summary>
    public Dictionary<string, int> MirrorPatchOriginal { get; set; } = new();
    /// <summary>Признак «складывание зеркал активировано».</summary>
    public bool? MirrorFoldActivated { get; set; }
    /// <summary>Признак «Safe-патч применён».</summary>
    public bool? SafeOffApplied { get; set; }
    /// <summary>Признак «патч зеркал применён».</summary>
    public bool? MirrorPatchApplied { get; set; }
    /// <summary>Признак «закрытие окон активировано».</summary>
    public bool? WindowCloserActivated { get; set; }
    /// <summary>
    /// Local time, not UTC; both stamps take the construction time unless stored values are present
    /// in the JSON.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public DateTime UpdatedAt { get; set; } = DateTime.Now;
}
