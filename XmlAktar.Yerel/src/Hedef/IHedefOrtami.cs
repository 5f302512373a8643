/*
 * The target accounting program as the web app sees it. IHedefOrtami lists the companies and years
 * and opens a session for one company and year; HazirMi says whether the settings it needs (folder
 * and SQL password) are present. IHedefOturum is what a session offers beyond the core's
 * IHedefProgram: account codes and plan, stock cards and matchings, vouchers and backup.
 */
using XmlAktar.Cekirdek.Faturalar;
using XmlAktar.Cekirdek.Hedef;
using XmlAktar.Cekirdek.Hesaplar;
using XmlAktar.Zirve;
using XmlAktar.Zirve.Fisler;
using XmlAktar.Zirve.Ortam;
using XmlAktar.Zirve.StokEslesme;

namespace XmlAktar.Yerel.Hedef;

public interface IHedefOrtami
{
    /// <summary>Hedef program ayarları (klasör ve SQL parolası) girilmişse doğru.</summary>
    bool HazirMi { get; }

    IReadOnlyList<string> Firmalar();

    FirmaKimligi FirmaKimligi(string firma);

    Task<IReadOnlyList<int>> YillarAsync(string firma);

    Task<ZirveBaglantiSonucu> BaglantiyiDeneAsync(string firma, int yil);

    IHedefOturum Ac(string firma, int yil);

    string YedekKlasoru(string firma, int yil);
}

public interface IHedefOturum : IHedefProgram
{
    Task HesapKoduKaydetAsync(Yon yon, HesapKoduAyari a);

    Task<IReadOnlyList<(string Kod, string Ad)>> DetayHesaplarAsync();

    Task<IReadOnlyList<HesapPlaniSatiri>> HesapPlaniAsync(string? ustKod);

    Task<HesapAcmaSonucu> HesapAcAsync(string kod, string ad, string? vergiNo);

    Task<IReadOnlyList<(string Kod, string Ad)>> StokKartlariAsync();

    Task<(string Kod, string? Ad)> HesabinStokuAsync(string hesapKodu);

    Task<IReadOnlyList<FisListeSatiri>> FisListeleAsync(int yil, int? ay);

    Task<int> FisSilAsync(IReadOnlyList<int> refnolar);

    Task<string?> YedekAlAsync(string yedekKlasoru);

    Task<IReadOnlyList<StokEslesmeKaydi>> StokEslesmeleriAsync(Yon yon);

    Task StokEslesmeleriKaydetAsync(IReadOnlyList<StokEslesmeKaydi> kayitlar, string? kaydeden);

    Task<IReadOnlyList<StokEslesmeSatiri>> StokEslesmeListesiAsync();

    Task<bool> StokEslesmeGuncelleAsync(int id, string hesapKodu, string stokKodu, string? stokAdi, string? kaydeden);

    Task<int> StokEslesmeSilAsync(IReadOnlyList<int> idler);
}
