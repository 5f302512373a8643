using System.Runtime.CompilerServices;

namespace XmlAktar.Zirve.Fisler;

/// <summary>
/// Fiş listesi satırı.
/// </summary>
/// <param name="Refno">Fişin referans numarası — fiş silmek için anahtar.</param>
/// <param name="Tarih">Fiş tarihi.</param>
/// <param name="FisNo">Fiş numarası.</param>
/// <param name="Aciklama">Fiş açıklaması.</param>
/// <param name="Kullanici">Kaydı yapan kullanıcı.</param>
/// <param name="KayitTarihi">Kayıt tarihi.</param>
public sealed record FisListeSatiri(
    int Refno,
    DateTime? Tarih,
    string FisNo,
    string? Aciklama,
    decimal? Btop,
    decimal? Atop,
    string Kullanici,
    DateTime? KayitTarihi);
