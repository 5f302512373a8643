using System.Text.Json.Serialization;

namespace XmlAktar.Yerel.Controllers;

/// <summary>Tek fatura isteği.</summary>
public sealed record TekFaturaIstegi(string FaturaKimligi)
{
    /// <summary>Fatura kimliği.</summary>
    [JsonPropertyName("faturaKimligi")]
    public string FaturaKimligi { get; init; } = FaturaKimligi;
}
