/*
 * JSON shapes of a client: ClientCreate is the body of a new client, Client adds the server's id
 * on replies, and ClientUpdate sends the same fields as a create.
 */
using System.Text.Json.Serialization;

namespace FurnitureCrm.Core.Models;

public class Client : ClientCreate
{
    [JsonPropertyName("id")]
    public int Id { get; set; }
}

public class ClientCreate
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("phone")]
    public string Phone { get; set; } = string.Empty;

    [JsonPropertyName("email")]
    public string? Email { get; set; }

    [JsonPropertyName("address")]
    public string? Address { get; set; }

    [JsonPropertyName("notes")]
    public string? Notes { get; set; }
}

public class ClientUpdate : ClientCreate
{
}
