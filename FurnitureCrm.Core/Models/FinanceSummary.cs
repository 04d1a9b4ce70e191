/*
 * Carries one period's money totals and order statistics, bound to snake_case JSON keys. Nothing
 * is computed here: every value is taken as supplied.
 */
using System.Text.Json.Serialization;

namespace FurnitureCrm.Core.Models;

public class FinanceSummary
{
    [JsonPropertyName("total_income")]
    public decimal TotalIncome { get; set; }

    [JsonPropertyName("total_expenses")]
    public decimal TotalExpenses { get; set; }

    [JsonPropertyName("total_salaries")]
    public decimal TotalSalaries { get; set; }

    [JsonPropertyName("profit")]
    public decimal Profit { get; set; }

    [JsonPropertyName("orders_count")]
    public int OrdersCount { get; set; }

    [JsonPropertyName("avg_order_value")]
    public decimal AvgOrderValue { get; set; }

    /// <summary>
    /// The period bounds stay unparsed strings and default to empty, not null, when absent.
    /// </summary>
    [JsonPropertyName("period_start")]
    public string PeriodStart { get; set; } = string.Empty;

    [JsonPropertyName("period_end")]
    public string PeriodEnd { get; set; } = string.Empty;
}
