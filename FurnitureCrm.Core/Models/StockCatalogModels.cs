using System.Text.Json.Serialization;

namespace FurnitureCrm.Core.Models;

public class StockCategory
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// The unit a new item of this category starts with.
    /// </summary>
    [JsonPropertyName("default_unit")]
    public string DefaultUnit { get; set; } = string.Empty;
}

public class StockItem
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("category_id")]
    public int CategoryId { get; set; }

    [JsonPropertyName("category_name")]
    public string? CategoryName { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("collection")]
    public string? Collection { get; set; }

    [JsonPropertyName("variant")]
    public string? Variant { get; set; }

    [JsonPropertyName("unit")]
    public string Unit { get; set; } = string.Empty;

    [JsonPropertyName("sku")]
    public string? Sku { get; set; }

    [JsonPropertyName("density_kg_m3")]
    public decimal? DensityKgM3 { get; set; }

    [JsonPropertyName("hardness_kpa")]
    public decimal? HardnessKpa { get; set; }

    [JsonPropertyName("notes")]
    public string? Notes { get; set; }

    [JsonPropertyName("is_active")]
    public bool IsActive { get; set; }
}

public class StockItemCreate
{
    [JsonPropertyName("category_id")]
    public int CategoryId { get; set; }

    /// <summary>
    /// May be null: the server then builds the name from collection and variant.
    /// </summary>
    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("unit")]
    public string Unit { get; set; } = string.Empty;

    [JsonPropertyName("collection")]
    public string? Collection { get; set; }

    [JsonPropertyName("variant")]
    public string? Variant { get; set; }

    [JsonPropertyName("sku")]
    public string? Sku { get; set; }

    [JsonPropertyName("density_kg_m3")]
    public decimal? DensityKgM3 { get; set; }

    [JsonPropertyName("hardness_kpa")]
    public decimal? HardnessKpa { get; set; }

    [JsonPropertyName("notes")]
    public string? Notes { get; set; }
}

/// <summary>
/// The whole item as the edit window sends it; the name is always given here.
/// </summary>
public class StockItemUpdate : StockItemCreate
{
    [JsonPropertyName("is_active")]
    public bool IsActive { get; set; }
}

/// <summary>
/// One line of a lot's history: receipt, issue, return, write-off, adjustment or count.
/// </summary>
public class StockMovement
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("lot_id")]
    public int LotId { get; set; }

    [JsonPropertyName("item_name")]
    public string? ItemName { get; set; }

    [JsonPropertyName("unit")]
    public string? Unit { get; set; }

    [JsonPropertyName("movement_type")]
    public string MovementType { get; set; } = string.Empty;

    /// <summary>
    /// Stored positive for every movement; the direction comes from movement_type.
    /// </summary>
    [JsonPropertyName("quantity")]
    public decimal Quantity { get; set; }

    [JsonPropertyName("order_id")]
    public int? OrderId { get; set; }

    [JsonPropertyName("order_client")]
    public string? OrderClient { get; set; }

    [JsonPropertyName("note")]
    public string? Note { get; set; }

    [JsonPropertyName("created_by_name")]
    public string? CreatedByName { get; set; }

    [JsonPropertyName("created_at")]
    public string? CreatedAt { get; set; }

    [JsonIgnore] public string OrderText => OrderId.HasValue
        ? $"Заказ #{OrderId}" + (string.IsNullOrWhiteSpace(OrderClient) ? "" : $" ({OrderClient})")
        : "";
}

public class StockMovementCreate
{
    /// <summary>issue / return / writeoff / adjustment.</summary>
    [JsonPropertyName("movement_type")]
    public string MovementType { get; set; } = string.Empty;

    [JsonPropertyName("quantity")]
    public decimal Quantity { get; set; }

    [JsonPropertyName("order_id")]
    public int? OrderId { get; set; }

    [JsonPropertyName("note")]
    public string? Note { get; set; }
}

public class StockNeedCreate
{
    [JsonPropertyName("order_id")]
    public int OrderId { get; set; }

    [JsonPropertyName("item_id")]
    public int? ItemId { get; set; }

    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("quantity")]
    public decimal Quantity { get; set; }

    [JsonPropertyName("is_client_material")]
    public bool IsClientMaterial { get; set; }
}

/// <summary>
/// What is left of a need's lot after issue, and what the server suggests doing with it.
/// </summary>
public class StockNeedLeftoverInfo
{
    [JsonPropertyName("quantity")]
    public decimal Quantity { get; set; }

    [JsonPropertyName("unit")]
    public string Unit { get; set; } = string.Empty;

    /// <summary>"writeoff" or "free"; null when the server has no suggestion.</summary>
    [JsonPropertyName("suggested_action")]
    public string? SuggestedAction { get; set; }

    [JsonPropertyName("threshold")]
    public decimal? Threshold { get; set; }
}

public class StockNeedLeftoverRequest
{
    /// <summary>auto / writeoff / free.</summary>
    [JsonPropertyName("action")]
    public string Action { get; set; } = "auto";
}

public class StockNeedLeftoverResult
{
    [JsonPropertyName("need")]
    public StockNeed Need { get; set; } = new();

    [JsonPropertyName("message")]
    public string Message { get; set; } = string.Empty;
}
