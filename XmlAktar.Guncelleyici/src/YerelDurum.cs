using System.Text.Json.Serialization;

namespace XmlAktar.Guncelleyici;

/// <summary>Yerel sistemin bildirdiği durum.</summary>
public sealed record YerelDurum(
    [property: JsonPropertyName("surum")] string? Surum,
    [property: JsonPropertyName("aktifIs")] bool AktifIs,
    [property: JsonPropertyName("uygulanmali")] bool Uygulanmali,
    [property: JsonPropertyName("hazirSurum")] string? HazirSurum,
    [property: JsonPropertyName("sha256")] string? Sha256);
