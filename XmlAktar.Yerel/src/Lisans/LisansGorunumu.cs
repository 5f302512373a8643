/*
 * Immutable licence state; only the valid path fills KalanGun and Uyari.
 */
namespace XmlAktar.Yerel.Lisans;

public sealed record LisansGorunumu(LisansHali Hal, string Mesaj, int? KalanGun = null,
    string? Uyari = null);
