using System.Text.Json.Serialization;

namespace FurnitureCrm.Core.Models;

/// <summary>
/// A material line of an order in the old free-text form, kept for orders made before material
/// needs existed. It is only shown, never edited.
/// </summary>
public class OrderMaterial
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("order_id")]
    public int OrderId { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("quantity")]
    public decimal? Quantity { get; set; }

    [JsonPropertyName("unit")]
    public string? Unit { get; set; }

    [JsonPropertyName("status")]
    public string? Status { get; set; }

    [JsonPropertyName("notes")]
    public string? Notes { get; set; }
}
