using System.Text.Json.Serialization;

namespace FurnitureCrm.Core.Models;

/// <summary>
/// One line of the audit log: who did what to which record, and when.
/// </summary>
public class AuditLogEntry
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("created_at")]
    public string? CreatedAt { get; set; }

    [JsonPropertyName("employee_id")]
    public int? EmployeeId { get; set; }

    [JsonPropertyName("employee_name")]
    public string? EmployeeName { get; set; }

    [JsonPropertyName("action")]
    public string Action { get; set; } = string.Empty;

    [JsonPropertyName("entity_type")]
    public string? EntityType { get; set; }

    [JsonPropertyName("entity_id")]
    public int? EntityId { get; set; }

    [JsonPropertyName("details")]
    public string? Details { get; set; }
}
