using System.Text.Json.Serialization;

namespace FurnitureCrm.Core.Models;

/// <summary>
/// The newest client version the server offers, and where to download its installer.
/// </summary>
public class UpdateInfo
{
    [JsonPropertyName("version")]
    public string Version { get; set; } = string.Empty;

    [JsonPropertyName("changelog")]
    public string? Changelog { get; set; }

    /// <summary>
    /// Absolute, or relative to the server root.
    /// </summary>
    [JsonPropertyName("download_url")]
    public string DownloadUrl { get; set; } = string.Empty;

    [JsonPropertyName("file_name")]
    public string? FileName { get; set; }
}
