/*
 * Gives the Zirve target environment. It reads the single settings row (Id 1) from the local
 * database, decrypts the stored SQL password with SifreKasasi, and builds a ZirveOrtami from the
 * configured folder. Listing methods return empty results when settings are missing; the others
 * throw InvalidOperationException with AyarEksik. Settings are read again on every call, so
 * changes take effect on the next call. Ac returns a ZirveOturumu, which forwards account,
 * voucher, stock-matching and backup calls to ZirveHedefProgrami, StokEslesmeDeposu and
 * ZirveYedek; each of these gets a factory that opens its own SqlConnection.
 */
using System.IO;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using XmlAktar.Cekirdek.Faturalar;
using XmlAktar.Cekirdek.Fisler;
using XmlAktar.Cekirdek.Hedef;
using XmlAktar.Cekirdek.Hesaplar;
using XmlAktar.Yerel.Guvenlik;
using XmlAktar.Yerel.Veri;
using XmlAktar.Zirve;
using XmlAktar.Zirve.Fisler;
using XmlAktar.Zirve.Ortam;
using XmlAktar.Zirve.StokEslesme;
using XmlAktar.Zirve.Yedek;

namespace XmlAktar.Yerel.Hedef;

/// <summary>
/// Zirve hedef ortamı: büro ayarlarından Zirve klasörünü ve SQL parolasını okuyup
/// firmaları, yılları ve oturumu sağlar.
/// </summary>
public sealed class ZirveHedefOrtami : IHedefOrtami
{
    public const string AyarEksik = "Program ayarları eksik.";

    private YerelDbContext _db;
    private SifreKasasi _kasa;

    public ZirveHedefOrtami(YerelDbContext db, SifreKasasi kasa)
    {
        _db = db;
        _kasa = kasa;
    }

    /// <summary>Zirve klasörünü ve çözülmüş SQL parolasını okur; biri eksikse null.</summary>
    private (string KokKlasor, string Sifre)? Ayar()
    {
        // Only the row with Id 1 holds the settings. AsNoTracking keeps the read-only copy out of
        // the context's change tracker.
        BuroAyari? ayar = _db.BuroAyarlari.AsNoTracking().SingleOrDefault(x => x.Id == 1);
        if (ayar == null || string.IsNullOrWhiteSpace(ayar.ZirveKlasoru))
        {
            return null;
        }

        string? sifre = _kasa.Coz(ayar.SqlSifresiSifreli);
        // A password that decrypts to empty or fails to decrypt counts as missing, the same as a
        // blank folder; the folder is trimmed before use.
        return string.IsNullOrEmpty(sifre) ? null : (ayar.ZirveKlasoru.Trim(), sifre);
    }

    /// <summary>Zirve klasörü ve çözülebilen SQL parolası kayıtlıysa doğru.</summary>
    public bool HazirMi => Ayar() is not null;

    /// <summary>Ayar eksikse hata fırlatır.</summary>
    private (ZirveOrtami ort, string Sifre) Gerekli()
    {
        (string KokKlasor, string Sifre) ayar = Ayar() ?? throw new InvalidOperationException(AyarEksik);
        // A fresh ZirveOrtami is built from the current settings on every call, not cached.
        return (new ZirveOrtami(ayar.KokKlasor), ayar.Sifre);
    }

    /// <summary>Ayar yoksa boş liste.</summary>
    public IReadOnlyList<string> Firmalar()
    {
        // Missing settings give an empty array instead of an exception, so listing screens can
        // still render.
        return Ayar() is not { } ayar ? Array.Empty<string>() : new ZirveOrtami(ayar.KokKlasor).Firmalar();
    }

    public FirmaKimligi FirmaKimligi(string firma)
    {
        return Gerekli().ort.FirmaKimligi(firma);
    }

    /// <summary>Ayar yoksa boş liste.</summary>
    public Task<IReadOnlyList<int>> YillarAsync(string firma)
    {
        // When settings are missing, this returns an already completed task with an empty list and
        // never touches the database.
        return Ayar() is not { } ayar ? Task.FromResult<IReadOnlyList<int>>([])
            : new ZirveOrtami(ayar.KokKlasor).YillarAsync(firma, ayar.Sifre);
    }

    public Task<ZirveBaglantiSonucu> BaglantiyiDeneAsync(string firma, int yil)
    {
        (ZirveOrtami ort, string sifre) = Gerekli();
        return ort.BaglantiyiDeneAsync(firma, yil, sifre);
    }

    public IHedefOturum Ac(string firma, int yil)
    {
        (ZirveOrtami ort, string sifre) = Gerekli();

        // The row is read again in a separate query; Single throws if it is absent. CariKoduAyari
        // is taken from it to configure the session.
        CariKoduAyari cariKodu = _db.BuroAyarlari.AsNoTracking().Single(x => x.Id == 1).CariKoduAyari();

        return new ZirveOturumu(
            ort.BaglantiDizesi(firma, yil, sifre),
            ort.VeritabaniAdi(firma, yil),
            ort.GenelVeritabaniAdi(firma),
            cariKodu);
    }

    /// <summary>Ayarda yedek kökü varsa onun altında veritabanı adıyla; yoksa Zirve'nin yedek klasörü.</summary>
    public string YedekKlasoru(string firma, int yil)
    {
        ZirveOrtami ort = Gerekli().ort;
        string? kok = _db.BuroAyarlari.AsNoTracking().Single(x => x.Id == 1).YedekKokKlasoru;
        // A blank root falls back to Zirve's own backup folder. Otherwise the root is trimmed and
        // the database name is appended, e.g. " D:\Yedek " becomes D:\Yedek\<database name>.
        return string.IsNullOrWhiteSpace(kok)
            ? ort.YedekKlasoru(firma, yil)
            : Path.Combine(kok.Trim(), ort.VeritabaniAdi(firma, yil));
    }
}

/// <summary>Bir firma ve dönemin Zirve veritabanına açılan oturum.</summary>
public sealed class ZirveOturumu : IHedefOturum, IHedefProgram
{
    private readonly ZirveHedefProgrami _program;
    private readonly ZirveYedek _yedek;
    private readonly string _veritabani;

    public ZirveOturumu(string baglantiDizesi, string veritabani, string genelVeritabani,
        CariKoduAyari? cariKodu = null)
    {
        // Each component gets a delegate, not a shared connection, so every call opens its own
        // SqlConnection. Stock matches are kept in the general database passed in, not in the
        // firm-year database.
        _eslesmeler = new StokEslesmeDeposu(() => new SqlConnection(baglantiDizesi), genelVeritabani);
        _program = new ZirveHedefProgrami(() => new SqlConnection(baglantiDizesi))
        {
            CariKoduAyari = cariKodu ?? CariKoduAyari.Varsayilan
        };

        _yedek = new ZirveYedek(() => new SqlConnection(baglantiDizesi));
        _veritabani = veritabani;
    }

    public Task<HesapKoduAyari> HesapKodlariniOkuAsync(Yon yon) =>
        _program.HesapKodlariniOkuAsync(yon);

    public Task<CariAramaSonucu> CariBulAsync(Yon yon, string kimlikNo) => _program.CariBulAsync(yon, kimlikNo);

    public Task<HesapAcmaSonucu> CariAcAsync(Yon yon, string kimlikNo, string ad) =>
        _program.CariAcAsync(yon, kimlikNo, ad);

    public Task<bool> MukerrerMiAsync(string evrakNo, string karsiTarafKimlikNo) =>
        _program.MukerrerMiAsync(evrakNo, karsiTarafKimlikNo);

    public Task<FisYazmaSonucu> FisYazAsync(FisTaslagi taslak) => _program.FisYazAsync(taslak);

    public Task HesapKoduKaydetAsync(Yon yon, HesapKoduAyari a) => _program.HesapKodlari.KaydetAsync(yon, a);

    public Task<IReadOnlyList<(string Kod, string Ad)>> DetayHesaplarAsync() =>
        _program.HesapKodlari.DetayHesaplarAsync();

    public Task<IReadOnlyList<HesapPlaniSatiri>> HesapPlaniAsync(string? ustKod) => _program.HesapPlaniAsync(ustKod);

    public Task<HesapAcmaSonucu> HesapAcAsync(string kod, string ad, string? vergiNo) =>
        _program.HesapAcAsync(kod, ad, vergiNo);

    public Task<IReadOnlyList<(string Kod, string Ad)>> StokKartlariAsync() => _program.StokKartlariAsync();

    public Task<(string Kod, string? Ad)> HesabinStokuAsync(string hesapKodu) => _program.HesabinStokuAsync(hesapKodu);

    public Task<IReadOnlyList<FisListeSatiri>> FisListeleAsync(int yil, int? ay) => _program.Fisler.ListeleAsync(yil, ay);

    public Task<int> FisSilAsync(IReadOnlyList<int> refnolar) => _program.Fisler.SilAsync(refnolar);

    /// <summary>
    /// The backup always targets the firm-year database name captured in the constructor.
    /// </summary>
    public Task<string?> YedekAlAsync(string yedekKlasoru) => _yedek.AlAsync(_veritabani, yedekKlasoru);

    private readonly StokEslesmeDeposu _eslesmeler;

    public Task<IReadOnlyList<StokEslesmeKaydi>> StokEslesmeleriAsync(Yon yon) =>
        _eslesmeler.OkuAsync(yon == Yon.Alis ? "Gelen" : "Giden");

    public Task StokEslesmeleriKaydetAsync(IReadOnlyList<StokEslesmeKaydi> kayitlar, string? kaydeden) =>
        _eslesmeler.KaydetAsync(kayitlar, kaydeden);

    public Task<IReadOnlyList<StokEslesmeSatiri>> StokEslesmeListesiAsync() => _eslesmeler.ListeleAsync();

    public Task<bool> StokEslesmeGuncelleAsync(int id, string hesapKodu, string stokKodu, string? stokAdi, string? kaydeden) =>
        _eslesmeler.GuncelleAsync(id, hesapKodu, stokKodu, stokAdi, kaydeden);

    public Task<int> StokEslesmeSilAsync(IReadOnlyList<int> idler) => _eslesmeler.SilAsync(idler);
}
