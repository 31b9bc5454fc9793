using System.Text.Json.Serialization;

namespace Comfort.Core.Update;

/// <summary>
/// Missing JSON fields stay as empty strings rather than null.
/// </summary>
public sealed class UpdateInfo
{
    [JsonPropertyName("version")]
    public string Version { get; set; } = "";

    [JsonPropertyName("url")]
    public string Url { get; set; } = "";

    [JsonPropertyName("notes")]
    public string Notes { get; set; } = "";

    [JsonPropertyName("date")]
    public string Date { get; set; } = "";
}
