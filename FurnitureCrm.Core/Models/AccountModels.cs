using System.Text.Json.Serialization;

namespace FurnitureCrm.Core.Models;

/// <summary>
/// Reply to a successful login: the bearer token and who logged in.
/// </summary>
public class AuthResponse
{
    [JsonPropertyName("access_token")]
    public string? AccessToken { get; set; }

    [JsonPropertyName("username")]
    public string? Username { get; set; }

    /// <summary>Role code (see RoleInfo.Code).</summary>
    [JsonPropertyName("role")]
    public string Role { get; set; } = string.Empty;
}

/// <summary>
/// A role of the server's role list with the permission keys it grants.
/// </summary>
public class RoleInfo
{
    [JsonPropertyName("code")]
    public string Code { get; set; } = string.Empty;

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("description")]
    public string? Description { get; set; }

    /// <summary>Built-in roles can't be deleted and keep their worker flag.</summary>
    [JsonPropertyName("is_system")]
    public bool IsSystem { get; set; }

    /// <summary>Employees with this role carry out workshop tasks.</summary>
    [JsonPropertyName("is_worker")]
    public bool IsWorker { get; set; }

    [JsonPropertyName("permissions")]
    public List<string>? Permissions { get; set; }

    /// <summary>How many employees have this role.</summary>
    [JsonPropertyName("employees")]
    public int Employees { get; set; }
}

/// <summary>
/// One entry of the permission catalog. Requires names the key that must be granted first.
/// </summary>
public class PermissionInfo
{
    [JsonPropertyName("key")]
    public string Key { get; set; } = string.Empty;

    [JsonPropertyName("label")]
    public string Label { get; set; } = string.Empty;

    [JsonPropertyName("hint")]
    public string? Hint { get; set; }

    [JsonPropertyName("group")]
    public string Group { get; set; } = string.Empty;

    [JsonPropertyName("requires")]
    public string? Requires { get; set; }
}

/// <summary>
/// The permission keys of the logged-in user.
/// </summary>
public class MyPermissions
{
    [JsonPropertyName("permissions")]
    public List<string> Permissions { get; set; } = new();
}
