/*
 * Task shapes: ProductionTaskCreate is the body of CreateTaskAsync, and ProductionTask, which the
 * task lists and create return, extends it with the id, the assignee's name and the status.
 */
using System.Text.Json.Serialization;

namespace FurnitureCrm.Core.Models;

/// <summary>
/// A workshop task of an order. Status: pending / in_progress / completed / blocked / issue.
/// </summary>
public class ProductionTask : ProductionTaskCreate
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("assigned_name")]
    public string? AssignedName { get; set; }

    /// <summary>
    /// This default applies only when the reply has no status field.
    /// </summary>
    [JsonPropertyName("status")]
    public string Status { get; set; } = "pending";
}

public class ProductionTaskCreate
{
    [JsonPropertyName("order_id")]
    public int OrderId { get; set; }

    [JsonPropertyName("department")]
    public string Department { get; set; } = string.Empty;

    [JsonPropertyName("title")]
    public string Title { get; set; } = string.Empty;

    [JsonPropertyName("description")]
    public string? Description { get; set; }

    /// <summary>
    /// Null goes out as JSON null rather than being left out.
    /// </summary>
    [JsonPropertyName("assigned_to")]
    public int? AssignedTo { get; set; }

    [JsonPropertyName("priority")]
    public int Priority { get; set; }
}
