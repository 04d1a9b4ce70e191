using System.Text.Json.Serialization;

namespace FurnitureCrm.Core.Models;

/// <summary>
/// A workshop (цех). Tasks and Employees count what uses it; a used workshop can't be deleted.
/// </summary>
public class Department
{
    [JsonPropertyName("code")]
    public string Code { get; set; } = string.Empty;

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("short_name")]
    public string ShortName { get; set; } = string.Empty;

    [JsonPropertyName("icon")]
    public string? Icon { get; set; }

    /// <summary>
    /// True unless the JSON says otherwise, so a department built in code counts as working.
    /// </summary>
    [JsonPropertyName("is_active")]
    public bool IsActive { get; set; } = true;

    [JsonPropertyName("sort_order")]
    public int SortOrder { get; set; }

    [JsonPropertyName("tasks")]
    public int Tasks { get; set; }

    [JsonPropertyName("employees")]
    public int Employees { get; set; }
}
