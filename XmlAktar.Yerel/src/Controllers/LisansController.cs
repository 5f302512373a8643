/*
 * Serves the admin-only license page. The GET shows the status. Three POST actions (query now,
 * activate with a key, release this computer) each call one service and then redirect back to
 * /lisans with a TempData message. The only exception is a failed activation, which renders the
 * page directly with the error. SayfaAsync builds the single view model from three sources: the
 * status service's detailed view and cached document, the last-query record, and the office
 * settings row with Id 1.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using XmlAktar.Sozlesme.Lisans;
using XmlAktar.Yerel.Kimlik;
using XmlAktar.Yerel.Lisans;
using XmlAktar.Yerel.Veri;

namespace XmlAktar.Yerel.Controllers;

/// <summary>Lisans sayfası görünüm modeli.</summary>
public sealed class LisansSayfaModeli
{
    /// <summary>Durum özeti.</summary>
    public required LisansGorunumu Gorunum { get; init; }

    /// <summary>Önbellekteki son belge.</summary>
    public LisansBelgesi? Belge { get; init; }

    /// <summary>Son sorgu.</summary>
    public DateTimeOffset? SonSorgu { get; init; }

    /// <summary>Son sorgu sonucu.</summary>
    public string? SonSonuc { get; init; }

    /// <summary>Bu bilgisayar etkinleştirilmiş mi.</summary>
    public bool Etkin { get; init; }

    /// <summary>Büro adı.</summary>
    public string? BuroAdi { get; init; }

    /// <summary>Büro kodu.</summary>
    public string? BuroKodu { get; init; }

    /// <summary>Bırak onayı soruluyor.</summary>
    public bool BirakOnaySoruluyor { get; init; }

    /// <summary>Hata.</summary>
    public string? Hata { get; init; }
}

/// <summary>Lisans ekranı.</summary>
[Authorize(Policy = YerelKimlik.YoneticiPolitikasi)]
[Route("lisans")]
public sealed class LisansController : Controller
{
    private readonly LisansDurumServisi durum;
    private readonly LisansYenileyici yenileyici;
    private readonly LisansSorguKaydi kayit;
    private readonly Etkinlestirici etkinlestirici;
    private readonly YerelDbContext db;

    /// <summary>Bağımlılıklar.</summary>
    public LisansController(
        LisansDurumServisi durum,
        LisansYenileyici yenileyici,
        LisansSorguKaydi kayit,
        Etkinlestirici etkinlestirici,
        YerelDbContext db)
    {
        this.durum = durum;
        this.yenileyici = yenileyici;
        this.kayit = kayit;
        this.etkinlestirici = etkinlestirici;
        this.db = db;
    }

    /// <summary>Sayfa.</summary>
    [HttpGet("")]
    public Task<IActionResult> Index(int sor = 0) => SayfaAsync(sor == 1);

    /// <summary>Düğmeyle sorgula, sonra sayfaya dön.</summary>
    [HttpPost("yenile")]
    public async Task<IActionResult> Yenile(CancellationToken ct)
    {
        // The query result is not inspected here; the page shows it afterwards through kayit's
        // SonSorgu and SonSonuc.
        await yenileyici.YenileAsync(ct);
        TempData["Mesaj"] = "Lisans sorgusu yapıldı.";
        return Redirect("/lisans");
    }

    /// <summary>Anahtarla etkinleştir.</summary>
    [HttpPost("etkinlestir")]
    public async Task<IActionResult> Etkinlestir(string lisansAnahtari, string? merkezAdresi, CancellationToken ct)
    {
        var b = await etkinlestirici.EtkinlestirAsync(lisansAnahtari, merkezAdresi, ct);
        // On failure the page is rendered in this request rather than redirected, so the
        // activator's message appears as Hata and no TempData message is set.
        if (!b.Basarili) return await SayfaAsync(false, b.Mesaj);

        TempData["Mesaj"] = $"{b.BuroAdi} için bu bilgisayar etkinleştirildi.";
        return Redirect("/lisans");
    }

    /// <summary>Lisansı bırak.</summary>
    [HttpPost("birak")]
    public async Task<IActionResult> Birak(CancellationToken ct)
    {
        var k = await etkinlestirici.BirakAsync(ct);
        TempData["Mesaj"] = "Bu bilgisayardaki lisans bırakıldı.";
        // The local release is always reported as done. The extra warning is added only when the
        // release result says the central server was not informed.
        if (!k.MerkezBilgilendirildi)
            TempData["Uyari"] = BirakmaSonucu.UyariMetni;
        return Redirect("/lisans");
    }

    /// <summary>
    /// onay is true only when Index receives sor=1, and hata is passed only by a failed activation.
    /// </summary>
    private async Task<IActionResult> SayfaAsync(bool onay, string? hata = null)
    {
        var (gorunum, belge) = durum.Ayrintili();
        // SingleAsync throws unless exactly one settings row with Id 1 exists. The row is read
        // without tracking because this page never changes it.
        var ayar = await db.BuroAyarlari.AsNoTracking().SingleAsync(x => x.Id == 1);
        var etkin = durum.EtkinlestirilmisMi();

        return View("Index", new LisansSayfaModeli
        {
            Gorunum = gorunum,
            Belge = belge,
            SonSorgu = kayit.SonSorgu,
            SonSonuc = kayit.SonSonuc,
            Etkin = etkin,
            BuroAdi = ayar.BuroAdi,
            BuroKodu = ayar.BuroKodu,
            BirakOnaySoruluyor = onay && etkin,
            Hata = hata
        });
    }
}
