/*
 * These classes are the JSON shapes for stock: lots (received batches with a remaining balance),
 * per-item balance totals, material needs tied to orders, and the request bodies that move a need
 * through ordering, receiving, taking from stock and issuing. System.Text.Json maps each property
 * to a snake_case key through JsonPropertyName. Properties marked JsonIgnore are computed Russian
 * display strings and are left out of the JSON. The classes share no state; the Can* flags on
 * StockNeed allow or block each action by comparing the Status string.
 */
using System.Text.Json.Serialization;

namespace FurnitureCrm.Core.Models;

public class StockLot
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("item_id")]
    public int ItemId { get; set; }

    [JsonPropertyName("item_name")]
    public string ItemName { get; set; } = string.Empty;

    [JsonPropertyName("category_name")]
    public string? CategoryName { get; set; }

    [JsonPropertyName("unit")]
    public string Unit { get; set; } = string.Empty;

    [JsonPropertyName("order_id")]
    public int? OrderId { get; set; }

    [JsonPropertyName("order_client")]
    public string? OrderClient { get; set; }

    [JsonPropertyName("supplier")]
    public string? Supplier { get; set; }

    [JsonPropertyName("barcode")]
    public string? Barcode { get; set; }

    [JsonPropertyName("quantity_initial")]
    public decimal QuantityInitial { get; set; }

    [JsonPropertyName("balance")]
    public decimal Balance { get; set; }

    [JsonPropertyName("unit_price")]
    public decimal UnitPrice { get; set; }

    [JsonPropertyName("length_mm")]
    public int? LengthMm { get; set; }

    [JsonPropertyName("width_mm")]
    public int? WidthMm { get; set; }

    [JsonPropertyName("thickness_mm")]
    public int? ThicknessMm { get; set; }

    [JsonPropertyName("received_at")]
    public string? ReceivedAt { get; set; }

    [JsonPropertyName("notes")]
    public string? Notes { get; set; }

    [JsonPropertyName("created_at")]
    public string? CreatedAt { get; set; }

    /// <summary>
    /// A lot with an OrderId is shown as belonging to that order, with the client name added in
    /// parentheses only when it is not blank. For example, OrderId 12 with an empty OrderClient
    /// gives "Заказ #12". A lot without an OrderId gets the free-stock label.
    /// </summary>
    [JsonIgnore] public string OwnerText => OrderId.HasValue
        ? $"Заказ #{OrderId}" + (string.IsNullOrWhiteSpace(OrderClient) ? "" : $" ({OrderClient})")
        : "Свободный остаток";

    [JsonIgnore] public string DimensionsText
    {
        get
        {
            // The empty string is returned only when all three sizes are null, so that DisplayText
            // can leave the size segment out. If any one size is known, the missing ones print as
            // "?"; for example, a length of 2800 alone gives "2800×?×? мм".
            if (LengthMm is null && WidthMm is null && ThicknessMm is null) return "";
            return $"{LengthMm?.ToString() ?? "?"}×{WidthMm?.ToString() ?? "?"}×{ThicknessMm?.ToString() ?? "?"} мм";
        }
    }

    /// <summary>
    /// The "0.##" format drops trailing zeros and rounds to two decimals: 12.500 prints as "12.5"
    /// and 3.456 as "3.46".
    /// </summary>
    [JsonIgnore] public string BalanceText => $"{Balance:0.##} {Unit}";
    [JsonIgnore] public string UnitPriceText => $"{UnitPrice:0.##} ₽";
    /// <summary>
    /// The size segment is added only when DimensionsText is non-empty, which relies on the empty
    /// return above when no size is set.
    /// </summary>
    [JsonIgnore] public string DisplayText
        => $"#{Id} · {ItemName} · остаток {BalanceText} · {UnitPriceText}" +
           (string.IsNullOrEmpty(DimensionsText) ? "" : " · " + DimensionsText);
}

/// <summary>
/// The lot detail adds the movement history. Movements starts as an empty list, so it stays empty
/// rather than null when the JSON has no movements key.
/// </summary>
public class StockLotDetail : StockLot
{
    [JsonPropertyName("movements")]
    public List<StockMovement> Movements { get; set; } = new();
}

public class StockLotCreate
{
    [JsonPropertyName("item_id")]
    public int ItemId { get; set; }

    [JsonPropertyName("quantity")]
    public decimal Quantity { get; set; }

    [JsonPropertyName("unit_price")]
    public decimal UnitPrice { get; set; }

    [JsonPropertyName("order_id")]
    public int? OrderId { get; set; }

    [JsonPropertyName("supplier")]
    public string? Supplier { get; set; }

    [JsonPropertyName("barcode")]
    public string? Barcode { get; set; }

    [JsonPropertyName("length_mm")]
    public int? LengthMm { get; set; }

    [JsonPropertyName("width_mm")]
    public int? WidthMm { get; set; }

    [JsonPropertyName("thickness_mm")]
    public int? ThicknessMm { get; set; }

    [JsonPropertyName("received_at")]
    public string? ReceivedAt { get; set; }

    [JsonPropertyName("is_opening")]
    public bool IsOpening { get; set; }

    [JsonPropertyName("notes")]
    public string? Notes { get; set; }
}

/// <summary>
/// Holds per-item totals as sent in the JSON; nothing here checks that TotalBalance equals
/// FreeBalance plus ReservedBalance.
/// </summary>
public class StockBalance
{
    [JsonPropertyName("item_id")]
    public int ItemId { get; set; }

    [JsonPropertyName("item_name")]
    public string ItemName { get; set; } = string.Empty;

    [JsonPropertyName("category_name")]
    public string? CategoryName { get; set; }

    [JsonPropertyName("unit")]
    public string Unit { get; set; } = string.Empty;

    [JsonPropertyName("free_balance")]
    public decimal FreeBalance { get; set; }

    [JsonPropertyName("reserved_balance")]
    public decimal ReservedBalance { get; set; }

    [JsonPropertyName("total_balance")]
    public decimal TotalBalance { get; set; }

    [JsonPropertyName("lots_count")]
    public int LotsCount { get; set; }
}

public class StockNeed
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("order_id")]
    public int OrderId { get; set; }

    [JsonPropertyName("order_client")]
    public string? OrderClient { get; set; }

    [JsonPropertyName("item_id")]
    public int? ItemId { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("unit")]
    public string Unit { get; set; } = string.Empty;

    [JsonPropertyName("quantity")]
    public decimal Quantity { get; set; }

    [JsonPropertyName("is_client_material")]
    public bool IsClientMaterial { get; set; }

    [JsonPropertyName("supplier")]
    public string? Supplier { get; set; }

    [JsonPropertyName("expected_price")]
    public decimal? ExpectedPrice { get; set; }

    [JsonPropertyName("expected_date")]
    public string? ExpectedDate { get; set; }

    /// <summary>
    /// Defaults to "needed" when the key is absent. Every Can* flag compares against literal status
    /// strings, so an unrecognised status turns all of them off.
    /// </summary>
    [JsonPropertyName("status")]
    public string Status { get; set; } = "needed";

    [JsonPropertyName("lot_id")]
    public int? LotId { get; set; }

    [JsonPropertyName("task_id")]
    public int? TaskId { get; set; }

    [JsonPropertyName("note")]
    public string? Note { get; set; }

    [JsonPropertyName("lot_balance")]
    public decimal? LotBalance { get; set; }

    [JsonPropertyName("lot_unit_price")]
    public decimal? LotUnitPrice { get; set; }

    [JsonPropertyName("used_quantity")]
    public decimal? UsedQuantity { get; set; }

    [JsonPropertyName("leftover_quantity")]
    public decimal? LeftoverQuantity { get; set; }

    [JsonPropertyName("cost")]
    public decimal? Cost { get; set; }

    [JsonIgnore] public bool CanOrder => Status == "needed" && !IsClientMaterial;
    [JsonIgnore] public bool CanReceive => Status is "needed" or "ordered";
    /// <summary>
    /// The "is … or …" pattern binds tighter than &amp;&amp;, so this reads as: the status is
    /// needed or ordered, and the material is not the client's own.
    /// </summary>
    [JsonIgnore] public bool CanTakeFromStock => Status is "needed" or "ordered" && !IsClientMaterial;
    /// <summary>
    /// Client material is not bought, so it can be issued from needed, ordered or received. Other
    /// material can be issued only once its status is received.
    /// </summary>
    [JsonIgnore] public bool CanIssue => (IsClientMaterial ? Status is "needed" or "ordered" or "received" : Status == "received");
    [JsonIgnore] public bool CanCancel => Status is "needed" or "ordered";
    /// <summary>
    /// An ordered need cannot be deleted directly; it has to go through CanCancel to "cancelled"
    /// first.
    /// </summary>
    [JsonIgnore] public bool CanDelete => Status is "needed" or "cancelled";
    /// <summary>
    /// Only a strictly positive leftover counts, so a leftover of zero or a negative value leaves
    /// LeftoverText empty.
    /// </summary>
    [JsonIgnore] public bool HasLeftover => LeftoverQuantity.HasValue && LeftoverQuantity.Value > 0;

    [JsonIgnore] public string LeftoverText
        => HasLeftover ? $"Остаток: {LeftoverQuantity:0.##} {Unit}" : "";

    [JsonIgnore] public string QuantityText => $"{Quantity:0.##} {Unit}";
    [JsonIgnore] public string DetailsText
    {
        get
        {
            // Parts are collected in a fixed order and joined with " · ". When none apply, the
            // result is an empty string.
            var parts = new List<string>();
            if (IsClientMaterial) parts.Add("материал клиента");
            if (!string.IsNullOrWhiteSpace(Supplier)) parts.Add(Supplier!);
            // The expected date is shown only while the need is ordered; in any other status it is
            // hidden even if it is set.
            if (Status == "ordered" && !string.IsNullOrWhiteSpace(ExpectedDate)) parts.Add($"ждём к {ExpectedDate}");
            if (UsedQuantity.HasValue) parts.Add($"использовано {UsedQuantity:0.##} {Unit}");
            if (LotId.HasValue) parts.Add($"партия #{LotId}");
            if (!string.IsNullOrWhiteSpace(Note)) parts.Add(Note!);
            return string.Join(" · ", parts);
        }
    }
    [JsonIgnore] public string CostText => Cost.HasValue ? $"{Cost:0.##} ₽" : "";
}

/// <summary>
/// Every field is nullable, so the order can be placed without a supplier, price or date.
/// </summary>
public class StockNeedOrderRequest
{
    [JsonPropertyName("supplier")]
    public string? Supplier { get; set; }

    [JsonPropertyName("expected_price")]
    public decimal? ExpectedPrice { get; set; }

    [JsonPropertyName("expected_date")]
    public string? ExpectedDate { get; set; }
}

/// <summary>
/// Quantity, price and item are nullable so each can be left unset. CreateExpense starts as true,
/// so create_expense is sent as true unless the caller sets it to false.
/// </summary>
public class StockNeedReceiveRequest
{
    [JsonPropertyName("item_id")]
    public int? ItemId { get; set; }

    [JsonPropertyName("quantity")]
    public decimal? Quantity { get; set; }

    [JsonPropertyName("unit_price")]
    public decimal? UnitPrice { get; set; }

    [JsonPropertyName("supplier")]
    public string? Supplier { get; set; }

    [JsonPropertyName("barcode")]
    public string? Barcode { get; set; }

    [JsonPropertyName("length_mm")]
    public int? LengthMm { get; set; }

    [JsonPropertyName("width_mm")]
    public int? WidthMm { get; set; }

    [JsonPropertyName("thickness_mm")]
    public int? ThicknessMm { get; set; }

    [JsonPropertyName("received_at")]
    public string? ReceivedAt { get; set; }

    [JsonPropertyName("create_expense")]
    public bool CreateExpense { get; set; } = true;
}

/// <summary>
/// Quantity and TaskId are nullable, so an issue can be sent without a specific amount or a linked
/// task.
/// </summary>
public class StockNeedIssueRequest
{
    [JsonPropertyName("quantity")]
    public decimal? Quantity { get; set; }

    [JsonPropertyName("task_id")]
    public int? TaskId { get; set; }

    [JsonPropertyName("note")]
    public string? Note { get; set; }
}

/// <summary>
/// Unlike the other request fields, LotId is a non-nullable int, so it holds 0 if it is never
/// assigned.
/// </summary>
public class StockNeedFromStockRequest
{
    [JsonPropertyName("lot_id")]
    public int LotId { get; set; }

    [JsonPropertyName("quantity")]
    public decimal? Quantity { get; set; }

    [JsonPropertyName("task_id")]
    public int? TaskId { get; set; }
}
