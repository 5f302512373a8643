/*
 * Immutable records describing an offered update version and the progress of downloading it,
 * and the stages that download goes through.
 */
namespace XmlAktar.Yerel.Guncelleme;

public sealed record SurumTeklifi(string SurumNo, string? Notlar, bool Zorunlu, DateTimeOffset? UygulamaSonTarihi, long Boyut, string Sha256, string Imza);

public sealed record IndirmeIlerlemesi(string SurumNo, IndirmeAsamasi Asama, long Inen, long Toplam, string? Hata = null);

/// <summary>İndirme aşaması: iniyor, doğrulanıyor, kuruluma hazır ya da hata.</summary>
public enum IndirmeAsamasi
{
    Indiriliyor,
    Dogrulaniyor,
    Hazir,
    Hata,
}
