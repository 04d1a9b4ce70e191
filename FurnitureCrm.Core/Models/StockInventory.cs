/*
 * Describes a stock count sheet: its status, scope, summary counters, money totals and per-lot
 * lines, all bound to snake_case JSON keys. The counters and totals arrive with the data rather
 * than being summed from Lines here. The properties marked JsonIgnore build display text from
 * those fields on each read, so they follow any later change to Status, the counters or the dates.
 */
using System.Text.Json.Serialization;

namespace FurnitureCrm.Core.Models;

/// <summary>
/// Строка инвентаризации — один лот по состоянию на момент пересчёта.
/// </summary>
public class StockInventoryLine
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("inventory_id")]
    public int InventoryId { get; set; }

    [JsonPropertyName("lot_id")]
    public int LotId { get; set; }

    [JsonPropertyName("item_name")]
    public string ItemName { get; set; } = string.Empty;

    [JsonPropertyName("unit")]
    public string Unit { get; set; } = string.Empty;

    [JsonPropertyName("category_name")]
    public string? CategoryName { get; set; }

    [JsonPropertyName("supplier")]
    public string? Supplier { get; set; }

    [JsonPropertyName("barcode")]
    public string? Barcode { get; set; }

    [JsonPropertyName("received_at")]
    public string? ReceivedAt { get; set; }

    [JsonPropertyName("length_mm")]
    public int? LengthMm { get; set; }

    [JsonPropertyName("width_mm")]
    public int? WidthMm { get; set; }

    [JsonPropertyName("thickness_mm")]
    public int? ThicknessMm { get; set; }

    [JsonPropertyName("unit_price")]
    public decimal? UnitPrice { get; set; }

    [JsonPropertyName("expected_quantity")]
    public decimal ExpectedQuantity { get; set; }

    /// <summary>
    /// CountedQuantity, Difference and DifferenceValue are nullable, so a line can carry no count
    /// while ExpectedQuantity still holds a number.
    /// </summary>
    [JsonPropertyName("counted_quantity")]
    public decimal? CountedQuantity { get; set; }

    [JsonPropertyName("difference")]
    public decimal? Difference { get; set; }

    [JsonPropertyName("difference_value")]
    public decimal? DifferenceValue { get; set; }

    [JsonPropertyName("current_balance")]
    public decimal? CurrentBalance { get; set; }

    [JsonPropertyName("is_stale")]
    public bool IsStale { get; set; }

    [JsonPropertyName("note")]
    public string? Note { get; set; }

    [JsonPropertyName("movement_id")]
    public int? MovementId { get; set; }
}

/// <summary>
/// Ведомость инвентаризации. Status: open (идёт пересчёт) / confirmed / cancelled.
/// </summary>
public class StockInventory
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("category_id")]
    public int? CategoryId { get; set; }

    [JsonPropertyName("category_name")]
    public string? CategoryName { get; set; }

    /// <summary>
    /// Defaults to "open", so a new sheet reads as open. IsOpen and StatusText compare against
    /// these exact lowercase strings.
    /// </summary>
    [JsonPropertyName("status")]
    public string Status { get; set; } = "open";

    [JsonPropertyName("note")]
    public string? Note { get; set; }

    [JsonPropertyName("created_by_name")]
    public string? CreatedByName { get; set; }

    [JsonPropertyName("created_at")]
    public DateTime? CreatedAt { get; set; }

    [JsonPropertyName("closed_by_name")]
    public string? ClosedByName { get; set; }

    [JsonPropertyName("closed_at")]
    public DateTime? ClosedAt { get; set; }

    // Сводные счётчики.
    [JsonPropertyName("lines_total")]
    public int LinesTotal { get; set; }

    [JsonPropertyName("lines_counted")]
    public int LinesCounted { get; set; }

    [JsonPropertyName("lines_differing")]
    public int LinesDiffering { get; set; }

    /// <summary>Денежный эквивалент излишков.</summary>
    [JsonPropertyName("surplus_value")]
    public decimal SurplusValue { get; set; }

    /// <summary>Денежный эквивалент недостачи.</summary>
    [JsonPropertyName("shortage_value")]
    public decimal ShortageValue { get; set; }

    /// <summary>
    /// Starts as an empty list, so a newly built sheet can be enumerated without a null check.
    /// </summary>
    [JsonPropertyName("lines")]
    public List<StockInventoryLine> Lines { get; set; } = new();

    // Строки для отображения (в JSON не входят, считаются на лету).
    [JsonIgnore]
    public bool IsOpen => Status == "open";

    /// <summary>
    /// An unknown status falls through to its raw value, so the display shows it as-is.
    /// </summary>
    [JsonIgnore]
    public string StatusText => Status switch
    {
        "open" => "Идёт пересчёт",
        "confirmed" => "Подтверждена",
        "cancelled" => "Отменена",
        _ => Status,
    };

    /// <summary>
    /// CreatedAt is converted to local time before formatting. If it is null, the interpolation
    /// leaves the date part empty, giving for example "№7 от ".
    /// </summary>
    [JsonIgnore]
    public string TitleText => $"№{Id} от {CreatedAt?.ToLocalTime():dd.MM.yyyy HH:mm}";

    /// <summary>
    /// Falls back to the all-free-stock label when the category name is null or empty alike.
    /// </summary>
    [JsonIgnore]
    public string ScopeText =>
        !string.IsNullOrEmpty(CategoryName) ? CategoryName! : "Все свободные остатки";

    [JsonIgnore]
    public string ProgressText => $"{LinesCounted} из {LinesTotal}";

    /// <summary>
    /// The surplus and shortage parts are appended only when positive. With the 0.## format,
    /// 1500.50 prints as 1500.5 and 1500 as 1500, using the current culture's separator. Example:
    /// with 3 of 10 counted, 2 differing, surplus 0 and shortage 250, only the shortage part is
    /// added after the base text.
    /// </summary>
    [JsonIgnore]
    public string SummaryText =>
        $"Посчитано {LinesCounted} из {LinesTotal} · расхождений: {LinesDiffering}" +
        (SurplusValue > 0 ? $" · излишки +{SurplusValue:0.##} ₽" : "") +
        (ShortageValue > 0 ? $" · недостача −{ShortageValue:0.##} ₽" : "");
}
