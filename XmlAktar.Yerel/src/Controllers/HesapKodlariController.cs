/*
 * Lets administrators view and change the default ledger accounts for purchases and sales and the
 * customer-code format. Ledger codes are read from, checked against and saved through a session
 * opened on the target accounting system for the current company code and year. The customer-code
 * format and its group codes are stored in the single office-settings row in the local database.
 * All incoming text is trimmed before it is used, and validation failures return 400 with a JSON
 * error message and the name of the offending field.
 */
using XmlAktar.Cekirdek.Faturalar;
using XmlAktar.Cekirdek.Hesaplar;
using XmlAktar.Yerel.Calisma;
using XmlAktar.Yerel.Hedef;
using XmlAktar.Yerel.Kimlik;
using XmlAktar.Yerel.Veri;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Text.Json.Serialization;

namespace XmlAktar.Yerel.Controllers;

/// <summary>Hesap kodları: alış ve satış için varsayılan muhasebe hesapları ile cari kodu biçimi.
/// Girilen her dolu kod hesap planında bulunmalıdır; boş kod serbesttir.</summary>
[Authorize(Policy = YerelKimlik.YoneticiPolitikasi)]
[FirmaGerekli]
public sealed class HesapKodlariController : AlanKontrolcusu
{
    private readonly IHedefOrtami _hedef;
    private readonly YerelDbContext _db;

    /// <summary>Hesap kodu hesap planında yok.</summary>
    public const string KodYok = "Hesap kodu bulunamadı";
    /// <summary>Cari kodu bicimi listede degil.</summary>
    public const string BicimHatasi = "Cari kodu biçimi seçilmedi.";

    public HesapKodlariController(CalismaAlanlari alanlar, IHedefOrtami hedef, YerelDbContext db) : base(alanlar)
    {
        _hedef = hedef;
        _db = db;
    }

    [HttpGet("/hesap-kodlari")]
    public IActionResult Index() => View();

    [HttpGet("/hesap-kodlari/veri")]
    public async Task<IActionResult> Veri()
    {
        (CalismaAlani _, string firma, int yil) = Alan();
        try
        {
            IHedefOturum oturum = _hedef.Ac(firma, yil);
            HesapKoduAyari alis = await oturum.HesapKodlariniOkuAsync(Yon.Alis);
            HesapKoduAyari satis = await oturum.HesapKodlariniOkuAsync(Yon.Satis);
            IEnumerable<(string Kod, string Ad)> detaylar = await oturum.DetayHesaplarAsync();
            List<object?> liste = detaylar.Select(h => (object?)new { kod = h.Kod, ad = h.Ad }).ToList();
            return Json(new { alis = Temiz(alis), satis = Temiz(satis), hesaplar = liste });
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { return HedefHatasiYaniti(ex); }
    }

    [HttpPost("/hesap-kodlari")]
    public async Task<IActionResult> Kaydet([FromBody] HesapKoduIstegi istek)
    {
        // A missing body reaches YonOku as null through the ?. operator.
        if (!YonOku(istek?.YonAdi, out Yon yon))
        {
            return Hata(YonHatasi);
        }
        if (istek.Ayar is null)
        {
            return Hata("Hesap kodları gönderilmedi.");
        }

        // Codes are trimmed before validation and saving, so a value of " 600 " is checked and
        // stored as "600".
        HesapKoduAyari ayar = Temiz(istek.Ayar);
        (_, string firma, int yil) = Alan();
        try
        {
            // Boş kod serbesttir; yalnız dolu kodlar hesap planında aranır.
            IHedefOturum oturum = _hedef.Ac(firma, yil);
            IEnumerable<(string Kod, string Ad)> detaylar = await oturum.DetayHesaplarAsync();
            // Ordinal comparison means a code must match a plan code exactly, including letter
            // case.
            HashSet<string> hesapKodlari = detaylar.Select(h => h.Kod).ToHashSet(StringComparer.Ordinal);
            // Fields are checked in the order Alanlar yields them, so when several codes are bad,
            // only the first is reported, for example matrah20 before kdv20.
            foreach ((string ad, string deger) in Alanlar(ayar))
            {
                if (deger.Length > 0 && !hesapKodlari.Contains(deger))
                {
                    return new JsonResult(new { hata = KodYok, alan = ad }) { StatusCode = StatusCodes.Status400BadRequest };
                }
            }
            // Saving happens only after every non-empty code has been found in the plan, so a
            // request with one bad code writes nothing.
            await oturum.HesapKoduKaydetAsync(yon, ayar);
            return Json(new { tamam = true });
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { return HedefHatasiYaniti(ex); }
    }

    /// <summary>Cari kodu biçimi.</summary>
    [HttpGet("/hesap-kodlari/cari")]
    public async Task<IActionResult> Cari()
    {
        // SingleAsync throws if there is no settings row with Id 1, or more than one.
        CariKoduAyari ayar = (await _db.BuroAyarlari.AsNoTracking().SingleAsync(x => x.Id == 1)).CariKoduAyari();
        IEnumerable<object> bicimler = CariBicimleri.Select(x =>
        {
            // Each format is turned into a sample pattern with "01" as both group codes, and the
            // pattern's fields describe that format to the client.
            CariKoduKalibi kalip = CariKodu.Kalip(Yon.Satis, new CariKoduAyari(x.Bicim, "01", "01"));
            return new
            {
                deger = x.Bicim.ToString(),
                ad = x.Aciklama,
                ayirici = kalip.Onek.Length > 3 ? kalip.Onek.Substring(3, 1) : "",
                gruplu = kalip.AraHesap is not null,
                hane = kalip.Hane
            };
        });
        return Json(new { bicim = ayar.Bicim.ToString(), alisGrup = ayar.AlisGrup, satisGrup = ayar.SatisGrup, secenekler = bicimler });
    }

    [HttpPost("/hesap-kodlari/cari")]
    public async Task<IActionResult> CariKaydet([FromBody] CariKoduIstegi istek)
    {
        // Enum.TryParse also accepts numeric strings, so a number that matches no member would
        // parse; IsDefined then rejects it. A null format fails TryParse.
        if (!Enum.TryParse(istek?.Bicim, out CariKoduBicimi bicim) || !Enum.IsDefined(bicim))
        {
            return Hata(BicimHatasi);
        }
        // Group codes are trimmed, and a missing group becomes an empty string.
        CariKoduAyari yeni = new(bicim, istek.AlisGrup?.Trim() ?? "", istek.SatisGrup?.Trim() ?? "");
        // Ara hesaplı biçimlerde iki grup kodu da geçerli olmalıdır.
        if (CariKodu.Kalip(Yon.Alis, CariKoduAyari.Varsayilan with { Bicim = bicim }).AraHesap is not null)
        {
            if (!CariKodu.GrupGecerli(yeni.AlisGrup))
            {
                return new JsonResult(new { hata = "Grup kodu 1-4 haneli rakam olmalıdır.", alan = "alisGrup" }) { StatusCode = StatusCodes.Status400BadRequest };
            }
            if (!CariKodu.GrupGecerli(yeni.SatisGrup))
            {
                return new JsonResult(new { hata = "Grup kodu 1-4 haneli rakam olmalıdır.", alan = "satisGrup" }) { StatusCode = StatusCodes.Status400BadRequest };
            }
        }
        BuroAyari ayar = await _db.BuroAyarlari.SingleAsync(x => x.Id == 1);
        ayar.CariKoduBicimi = bicim.ToString();
        // A group code that fails GrupGecerli leaves the stored value unchanged, which is how
        // formats without groups keep their previous group codes.
        ayar.CariAlisGrup = CariKodu.GrupGecerli(yeni.AlisGrup) ? yeni.AlisGrup : ayar.CariAlisGrup;
        ayar.CariSatisGrup = CariKodu.GrupGecerli(yeni.SatisGrup) ? yeni.SatisGrup : ayar.CariSatisGrup;
        await _db.SaveChangesAsync();
        // The saved row is converted back into settings, so the sample codes reflect exactly what
        // was stored, including any group codes that were kept.
        CariKoduAyari kayitli = ayar.CariKoduAyari();
        return Json(new { tamam = true, alis = CariKodu.Ornek(Yon.Alis, kayitli), satis = CariKodu.Ornek(Yon.Satis, kayitli) });
    }

    /// <summary>
    /// The order of this table sets the order of the choices sent by Cari; each text shows a sample
    /// code layout for its format.
    /// </summary>
    private static readonly (CariKoduBicimi Bicim, string Aciklama)[] CariBicimleri =
    {
        (CariKoduBicimi.NoktaVkn, "120.VKN — vergi/TC numarası (varsayılan)"),
        (CariKoduBicimi.NoktaGrupVkn, "120.01.VKN — grup + vergi/TC numarası"),
        (CariKoduBicimi.NoktaSira3, "120.001 — sıra numarası, 3 hane"),
        (CariKoduBicimi.NoktaSira4, "120.0001 — sıra numarası, 4 hane"),
        (CariKoduBicimi.NoktaSira5, "120.00001 — sıra numarası, 5 hane"),
        (CariKoduBicimi.NoktaGrupSira3, "120.01.001 — grup + sıra numarası, 3 hane"),
        (CariKoduBicimi.NoktaGrupSira4, "120.01.0001 — grup + sıra numarası, 4 hane"),
        (CariKoduBicimi.BoslukVkn, "120 VKN — boşluklu, vergi/TC numarası"),
        (CariKoduBicimi.BoslukGrupVkn, "120 01 VKN — boşluklu, grup + vergi/TC numarası"),
        (CariKoduBicimi.BoslukGrupSira4, "120 01 0001 — boşluklu, grup + sıra numarası"),
    };

    /// <summary>
    /// Turns null into an empty string, so an omitted code counts as empty and is allowed without a
    /// plan lookup.
    /// </summary>
    internal static string Temiz(string? s) => s?.Trim() ?? "";

    /// <summary>
    /// Copies every account field into a new settings object with each value trimmed and nulls
    /// replaced by empty strings.
    /// </summary>
    private static HesapKoduAyari Temiz(HesapKoduAyari a) => new()
    {
        Matrah20 = Temiz(a.Matrah20),
        Kdv20 = Temiz(a.Kdv20),
        Matrah10 = Temiz(a.Matrah10),
        Kdv10 = Temiz(a.Kdv10),
        Matrah1 = Temiz(a.Matrah1),
        Kdv1 = Temiz(a.Kdv1),
        KdvsizMatrah = Temiz(a.KdvsizMatrah),
        Oiv = Temiz(a.Oiv),
        Tevkifat = Temiz(a.Tevkifat),
        Yuvarlama = Temiz(a.Yuvarlama),
        Kapatilacak = Temiz(a.Kapatilacak),
    };

    /// <summary>
    /// Pairs each account field with the name reported to the client when its code is not found.
    /// </summary>
    private static IEnumerable<(string Ad, string Deger)> Alanlar(HesapKoduAyari a)
    {
        yield return ("matrah20", a.Matrah20);
        yield return ("matrah10", a.Matrah10);
        yield return ("matrah1", a.Matrah1);
        yield return ("kdvsizMatrah", a.KdvsizMatrah);
        yield return ("kdv20", a.Kdv20);
        yield return ("kdv10", a.Kdv10);
        yield return ("kdv1", a.Kdv1);
        yield return ("kapatilacak", a.Kapatilacak);
        yield return ("oiv", a.Oiv);
        yield return ("tevkifat", a.Tevkifat);
        yield return ("yuvarlama", a.Yuvarlama);
    }
}

public sealed record HesapKoduIstegi([property: JsonPropertyName("yon")] string? YonAdi, HesapKoduAyari? Ayar);

public sealed record CariKoduIstegi(string? Bicim, string? AlisGrup, string? SatisGrup);
