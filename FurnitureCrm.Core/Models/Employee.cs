/*
 * JSON shapes of an employee. EmployeeOut is what reads and writes return, EmployeeCreate is the
 * body of a new employee and carries the password, and EmployeeUpdate is the body of an edit.
 * Department and role hold codes, not display names.
 */
using System.Text.Json.Serialization;

namespace FurnitureCrm.Core.Models;

/// <summary>
/// An employee as the server sends it; the password never comes back.
/// </summary>
public class EmployeeOut
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    /// <summary>Workshop code (see Department.Code).</summary>
    [JsonPropertyName("department")]
    public string Department { get; set; } = string.Empty;

    [JsonPropertyName("phone")]
    public string? Phone { get; set; }

    [JsonPropertyName("username")]
    public string Username { get; set; } = string.Empty;

    /// <summary>Role code (see RoleInfo.Code).</summary>
    [JsonPropertyName("role")]
    public string Role { get; set; } = string.Empty;

    [JsonPropertyName("is_active")]
    public bool IsActive { get; set; }
}

/// <summary>
/// Body of CreateEmployeeAsync; the reply is read back as EmployeeOut.
/// </summary>
public class EmployeeCreate
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// A workshop code, as in EmployeeOut.Department.
    /// </summary>
    [JsonPropertyName("department")]
    public string Department { get; set; } = string.Empty;

    [JsonPropertyName("phone")]
    public string? Phone { get; set; }

    [JsonPropertyName("username")]
    public string Username { get; set; } = string.Empty;

    [JsonPropertyName("password")]
    public string Password { get; set; } = string.Empty;

    [JsonPropertyName("role")]
    public string Role { get; set; } = string.Empty;
}

/// <summary>
/// Body of UpdateEmployeeAsync, sent whole by PUT; the reply is the stored EmployeeOut.
/// </summary>
public class EmployeeUpdate
{
    /// <summary>
    /// A null here is still written, as JSON null; only Password is left out when null.
    /// </summary>
    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("department")]
    public string? Department { get; set; }

    [JsonPropertyName("phone")]
    public string? Phone { get; set; }

    [JsonPropertyName("username")]
    public string? Username { get; set; }

    [JsonPropertyName("role")]
    public string? Role { get; set; }

    /// <summary>
    /// Always written, so an update that never sets it sends false.
    /// </summary>
    [JsonPropertyName("is_active")]
    public bool IsActive { get; set; }

    /// <summary>
    /// Null keeps the current password, so it is left out of the JSON then.
    /// </summary>
    [JsonPropertyName("password")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Password { get; set; }
}
