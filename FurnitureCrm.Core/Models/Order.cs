/*
 * Maps one order record to and from snake_case JSON, with each property tied to its key by
 * attribute. The client name and phone default to empty and the status defaults to "new". Most
 * other fields are nullable, so a missing key stays null rather than zero.
 */
using System.Text.Json.Serialization;

namespace FurnitureCrm.Core.Models;

public class Order
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("client_name")]
    public string ClientName { get; set; } = string.Empty;

    [JsonPropertyName("client_phone")]
    public string ClientPhone { get; set; } = string.Empty;

    [JsonPropertyName("client_address")]
    public string? ClientAddress { get; set; }

    [JsonPropertyName("description")]
    public string? Description { get; set; }

    /// <summary>
    /// Items is a single string, kept apart from the structured Materials list below.
    /// </summary>
    [JsonPropertyName("items")]
    public string? Items { get; set; }

    [JsonPropertyName("material")]
    public string? Material { get; set; }

    [JsonPropertyName("material_status")]
    public string? MaterialStatus { get; set; }

    /// <summary>
    /// The status is a free string; "new" only applies to a freshly built order or to JSON that
    /// omits the key.
    /// </summary>
    [JsonPropertyName("status")]
    public string Status { get; set; } = "new";

    [JsonPropertyName("manager_id")]
    public int? ManagerId { get; set; }

    [JsonPropertyName("estimated_amount")]
    public decimal? EstimatedAmount { get; set; }

    [JsonPropertyName("prepayment")]
    public decimal? Prepayment { get; set; }

    [JsonPropertyName("prepayment_status")]
    public string? PrepaymentStatus { get; set; }

    [JsonPropertyName("remainder_status")]
    public string? RemainderStatus { get; set; }

    [JsonPropertyName("total_amount")]
    public decimal? TotalAmount { get; set; }

    /// <summary>
    /// Dates and timestamps are kept as raw strings, so whatever format the source sends passes
    /// through unchanged.
    /// </summary>
    [JsonPropertyName("created_at")]
    public string? CreatedAt { get; set; }

    [JsonPropertyName("accepted_date")]
    public string? AcceptedDate { get; set; }

    [JsonPropertyName("deadline")]
    public string? Deadline { get; set; }

    [JsonPropertyName("completed_at")]
    public string? CompletedAt { get; set; }

    [JsonPropertyName("notes")]
    public string? Notes { get; set; }

    [JsonPropertyName("created_timestamp")]
    public string? CreatedTimestamp { get; set; }

    [JsonPropertyName("client_id")]
    public int? ClientId { get; set; }

    [JsonPropertyName("manager_name")]
    public string? ManagerName { get; set; }

    /// <summary>
    /// The order's materials as OrderMaterial entries; this is null, not an empty list, when the
    /// key is missing.
    /// </summary>
    [JsonPropertyName("materials")]
    public List<OrderMaterial>? Materials { get; set; }
}
