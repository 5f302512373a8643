/*
 * Gives the record of license fields and reads and writes it as JSON through options shared with
 * SozlesmeJson, so the server and the client use one naming scheme.
 */
using System.Text.Json;
using XmlAktar.Sozlesme.Api;

namespace XmlAktar.Sozlesme.Lisans;

/// <summary>Abonelik üstü lisans belgesi.</summary>
public record LisansBelgesi(
    string BuroKodu,
    string BuroAdi,
    string MakineKimligi,
    string Plan,
    DateOnly AbonelikBitis,
    string Durum,
    DateTimeOffset DuzenlenmeZamani,
    DateTimeOffset GecerlilikSonu);

/// <summary>
/// Sunucu ile istemcinin ortak JSON serileştirme kuralları.
/// </summary>
public static class LisansBelgesiJson
{
    private static JsonSerializerOptions Ayar => SozlesmeJson.Ayar;

    public static string Yaz(LisansBelgesi b) => JsonSerializer.Serialize(b, Ayar);

    /// <summary>
    /// A JSON literal null becomes a JsonException here, so callers handle one kind of failure.
    /// </summary>
    public static LisansBelgesi Oku(string json) =>
        JsonSerializer.Deserialize<LisansBelgesi>(json, Ayar) ?? throw new JsonException("Lisans belgesi okunamadı.");
}
