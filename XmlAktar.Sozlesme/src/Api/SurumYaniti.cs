/*
 * Immutable positional record compared by value; every nullable member may arrive null.
 */
namespace XmlAktar.Sozlesme.Api;

public record SurumYaniti(
    bool Var,
    string? SurumNo,
    string? Notlar,
    bool Zorunlu,
    DateTimeOffset? YayinTarihi,
    DateTimeOffset? UygulamaSonTarihi,
    string? Sha256,
    string? Imza,
    long? Boyut);
