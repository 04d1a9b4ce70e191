using System.Text.Json.Serialization;

namespace FurnitureCrm.Core.Models;

/// <summary>
/// The workshop's own details: name and tagline for the window titles, requisites and texts for
/// printed documents. The logo travels separately as bytes.
/// </summary>
public class CompanyInfo
{
    [JsonPropertyName("company_name")]
    public string CompanyName { get; set; } = string.Empty;

    [JsonPropertyName("tagline")]
    public string Tagline { get; set; } = string.Empty;

    [JsonPropertyName("legal_name")]
    public string LegalName { get; set; } = string.Empty;

    [JsonPropertyName("inn")]
    public string Inn { get; set; } = string.Empty;

    [JsonPropertyName("kpp")]
    public string Kpp { get; set; } = string.Empty;

    [JsonPropertyName("ogrn")]
    public string Ogrn { get; set; } = string.Empty;

    [JsonPropertyName("address")]
    public string Address { get; set; } = string.Empty;

    [JsonPropertyName("phone")]
    public string Phone { get; set; } = string.Empty;

    [JsonPropertyName("email")]
    public string Email { get; set; } = string.Empty;

    [JsonPropertyName("website")]
    public string Website { get; set; } = string.Empty;

    [JsonPropertyName("timezone")]
    public string Timezone { get; set; } = string.Empty;

    [JsonPropertyName("currency_symbol")]
    public string CurrencySymbol { get; set; } = string.Empty;

    [JsonPropertyName("quote_agreement")]
    public string QuoteAgreement { get; set; } = string.Empty;

    [JsonPropertyName("quote_terms")]
    public string QuoteTerms { get; set; } = string.Empty;

    /// <summary>Time zones the server accepts, for the picker.</summary>
    [JsonPropertyName("timezones")]
    public List<string> Timezones { get; set; } = new();

    [JsonPropertyName("has_logo")]
    public bool HasLogo { get; set; }
}
