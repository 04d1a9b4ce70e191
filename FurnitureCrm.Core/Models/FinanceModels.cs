/*
 * Money records used by the finance routes: payments for orders, expenses, and salaries for a
 * period. Reads come back as lists for a range passed as date_from and date_to. Creates post the
 * whole object and read no reply, so Id and the name fields go out with their defaults. Amounts
 * are decimal and travel as JSON numbers.
 */
using System.Text.Json.Serialization;

namespace FurnitureCrm.Core.Models;

/// <summary>
/// A payment received for an order. Dates are "yyyy-MM-dd" strings.
/// </summary>
public class Income
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("order_id")]
    public int OrderId { get; set; }

    [JsonPropertyName("amount")]
    public decimal Amount { get; set; }

    /// <summary>
    /// Same form that ApiService.Day produces for the date filters.
    /// </summary>
    [JsonPropertyName("payment_date")]
    public string PaymentDate { get; set; } = string.Empty;

    /// <summary>cash / card / transfer / prepayment / final.</summary>
    [JsonPropertyName("payment_type")]
    public string PaymentType { get; set; } = string.Empty;

    [JsonPropertyName("comment")]
    public string? Comment { get; set; }
}

/// <summary>
/// An expense need not belong to an order or an employee: a null OrderId or EmployeeId is written
/// as JSON null.
/// </summary>
public class Expense
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("amount")]
    public decimal Amount { get; set; }

    [JsonPropertyName("expense_date")]
    public string ExpenseDate { get; set; } = string.Empty;

    [JsonPropertyName("category")]
    public string Category { get; set; } = string.Empty;

    [JsonPropertyName("description")]
    public string Description { get; set; } = string.Empty;

    [JsonPropertyName("order_id")]
    public int? OrderId { get; set; }

    [JsonPropertyName("employee_id")]
    public int? EmployeeId { get; set; }

    [JsonPropertyName("employee_name")]
    public string? EmployeeName { get; set; }

    [JsonPropertyName("comment")]
    public string? Comment { get; set; }
}

public class Salary
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("employee_id")]
    public int EmployeeId { get; set; }

    [JsonPropertyName("employee_name")]
    public string? EmployeeName { get; set; }

    [JsonPropertyName("amount")]
    public decimal Amount { get; set; }

    [JsonPropertyName("period_start")]
    public string PeriodStart { get; set; } = string.Empty;

    [JsonPropertyName("period_end")]
    public string PeriodEnd { get; set; } = string.Empty;

    /// <summary>Null until the salary is paid.</summary>
    [JsonPropertyName("payment_date")]
    public string? PaymentDate { get; set; }

    /// <summary>
    /// MarkSalaryPaidAsync sends only the payment date; the client does not set this flag there.
    /// </summary>
    [JsonPropertyName("is_paid")]
    public bool IsPaid { get; set; }

    [JsonPropertyName("comment")]
    public string? Comment { get; set; }
}
