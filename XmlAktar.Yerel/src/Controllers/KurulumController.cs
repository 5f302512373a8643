/*
 * Drives a two-step setup. Step 1 activates the licence, and step 2 saves the accounting folder
 * and an encrypted SQL password, after which the user is sent to /firma. AyarAsync recomputes the
 * reached step from licence state and the single BuroAyari row with Id 1 on every request, so the
 * wizard cannot be skipped ahead. GosterAsync rebuilds the page model from that row on each
 * render. ZirveKaydetAsync checks and persists form input before setup is completed or the
 * connection is tested.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using XmlAktar.Yerel.Guvenlik;
using XmlAktar.Yerel.Hedef;
using XmlAktar.Yerel.Kimlik;
using XmlAktar.Yerel.Lisans;
using XmlAktar.Yerel.Veri;

namespace XmlAktar.Yerel.Controllers;

/// <summary>Kurulum sayfası modeli.</summary>
public sealed class KurulumSayfaModeli
{
    /// <summary>Gösterilen adım.</summary>
    public int Adim { get; set; }
    /// <summary>En çok kaçıncı adıma kadar gidilebileceği — geri-ileri dolaşma için.</summary>
    public int Mevcut { get; set; }
    /// <summary>Lisans etkinleştirilmiş mi.</summary>
    public bool Etkin { get; set; }
    /// <summary>Etkin değilken null.</summary>
    public string? BuroAdi { get; set; }
    public DateOnly? AbonelikBitis { get; set; }
    public string ZirveKlasoru { get; set; } = KurulumController.VarsayilanZirveKlasoru;
    /// <summary>
    /// True only when a stored ciphertext exists and decrypts.
    /// </summary>
    public bool SqlSifresiKayitli { get; set; }
    /// <summary>Bağlantı denemesinin sonucu; deneme yapılmadıysa null.</summary>
    public string? BaglantiMesaji { get; set; }
    /// <summary>
    /// False both when no attempt was made and when it failed.
    /// </summary>
    public bool BaglantiTamam { get; set; }
    public string? Hata { get; set; }
}

/// <summary>Kurulum sihirbazı — lisans, Zirve bağlantısı.</summary>
[Authorize(Policy = YerelKimlik.YoneticiPolitikasi)]
[Route("kurulum")]
public sealed class KurulumController : Controller
{
    private readonly YerelDbContext _db;
    private readonly SifreKasasi _kasa;
    private readonly Etkinlestirici _etkinlestirici;
    private readonly LisansDurumServisi _lisansDurumu;
    private readonly IHedefOrtami _hedef;
    private readonly ILogger<KurulumController> _log;

    /// <summary>Zirve klasörü girilmemişse formda önerilen değer.</summary>
    public const string VarsayilanZirveKlasoru = @"C:\zirvenet";

    /// <summary>Bağlantı denemesinin sonuç mesajları.</summary>
    public const string BaglantiHatasi = "SQL Server'a bağlanılamadı. Şifreyi ve SQL Server'ın çalıştığını kontrol edin.";
    public const string SifreYok = "SQL şifresi kayıtlı değil. Şifreyi girip yeniden deneyin.";
    public const string FirmaYok = "Hiç firma bulunamadı. Zirve klasörünü ve SQL şifresini kontrol edin.";

    public KurulumController(YerelDbContext db, SifreKasasi kasa, Etkinlestirici etkinlestirici, LisansDurumServisi lisansDurumu, IHedefOrtami hedef, ILogger<KurulumController> log)
    { _db = db; _kasa = kasa; _etkinlestirici = etkinlestirici; _lisansDurumu = lisansDurumu; _hedef = hedef; _log = log; }

    /// <summary>Lisans etkin değilse ya da Zirve klasörü girilmemişse kurulum eksiktir.</summary>
    public static async Task<bool> EksikMiAsync(YerelDbContext db, LisansDurumServisi lisans)
    {
        // Unlike AyarAsync, a missing row yields a null folder here and so counts as incomplete
        // instead of throwing.
        var klasor = await db.BuroAyarlari.AsNoTracking()
            .Where(x => x.Id == 1).Select(x => x.ZirveKlasoru).FirstOrDefaultAsync();
        return !lisans.EtkinlestirilmisMi() || string.IsNullOrWhiteSpace(klasor);
    }

    [HttpGet("")]
    public async Task<IActionResult> Index()
    {
        var (_, adim) = await AyarAsync();
        // Step 3 means done and leaves the wizard; otherwise the reached step is shown. For
        // example, an active licence with a blank folder gives step 2 and the Adim2 view.
        return adim > 2 ? Redirect(YerelKimlik.VarsayilanSayfa) : await GosterAsync(adim);
    }

    /// <summary>İleri-geri: henüz ulaşılmamış adıma gidilmez.</summary>
    [HttpGet("adim/{adim:int}")]
    public async Task<IActionResult> Adim(int adim)
    {
        // Only steps 1 and 2 have views.
        if (adim is < 1 or > 2) return NotFound();
        // For example, with no licence the reached step is 1, so a request for step 2 goes back to
        // /kurulum.
        if (adim > (await AyarAsync()).Adim) return Redirect("/kurulum");
        return await GosterAsync(adim);
    }

    [HttpPost("etkinlestir")]
    public async Task<IActionResult> Etkinlestir(string lisansAnahtari, string? merkezAdresi, CancellationToken ct)
    {
        var sonuc = await _etkinlestirici.EtkinlestirAsync(lisansAnahtari, merkezAdresi, ct);
        // Success redirects to step 1 so the page shows the new licence state; failure re-renders
        // step 1 with the message.
        return sonuc.Basarili ? Redirect("/kurulum/adim/1") : await GosterAsync(1, hata: sonuc.Mesaj);
    }

    [HttpPost("zirve")]
    public async Task<IActionResult> Zirve(string zirveKlasoru, string sqlSifresi)
    {
        // Lisans etkinleştirilmeden Zirve ayarı kaydedilmez.
        if ((await AyarAsync()).Adim < 2) return Redirect("/kurulum");
        var sonuc = await ZirveKaydetAsync(zirveKlasoru, sqlSifresi);
        // The typed folder is shown again; the password is never echoed back.
        if (sonuc is not null) return await GosterAsync(2, hata: sonuc, zirveKlasoru: zirveKlasoru);

        TempData["Mesaj"] = "Kurulum tamamlandı. Firma ve yıl seçin.";
        return Redirect(YerelKimlik.VarsayilanSayfa);
    }

    /// <summary>Formdaki değerleri kaydeder, sonra Zirve bağlantısını dener ve sonucu sayfada gösterir.</summary>
    [HttpPost("zirve/dene")]
    public async Task<IActionResult> ZirveDene(string zirveKlasoru, string sqlSifresi)
    {
        if ((await AyarAsync()).Adim < 2) return Redirect("/kurulum");
        // Saving first means the test runs against the values just entered.
        var kaydetHata = await ZirveKaydetAsync(zirveKlasoru, sqlSifresi);
        if (kaydetHata is not null) return await GosterAsync(2, hata: kaydetHata, zirveKlasoru: zirveKlasoru);

        string mesaj;
        bool tamam = false;
        try
        {
            // HazirMi false is reported as a missing SQL password.
            if (!_hedef.HazirMi)
            {
                mesaj = SifreYok;
            }
            else
            {
                var firmaSayisi = _hedef.Firmalar().Count;
                // Reaching the server but finding zero firms still counts as failure.
                tamam = firmaSayisi > 0;
                mesaj = tamam ? $"{firmaSayisi} firma bulundu." : FirmaYok;
            }
        }
        catch (Exception e)
        {
            // Only the exception type name is logged, not its message.
            _log.LogWarning("Zirve bağlantı denemesi başarısız ({Tip}).", e.GetType().Name);
            mesaj = BaglantiHatasi;
        }
        return await GosterAsync(2, zirveKlasoru: zirveKlasoru, baglanti: (tamam, mesaj));
    }

    /// <summary>Büro ayarı ve kurulumun ulaştığı adım: 1 lisans, 2 Zirve, 3 tamamlandı.</summary>
    private async Task<(BuroAyari Ayar, int Adim)> AyarAsync()
    {
        // SingleAsync throws if there is no row with Id 1.
        var ayar = await _db.BuroAyarlari.AsNoTracking().SingleAsync(x => x.Id == 1);
        // The licence is checked first, so an inactive licence gives step 1 even when a folder is
        // saved.
        var adim = !_lisansDurumu.EtkinlestirilmisMi() ? 1
            : string.IsNullOrWhiteSpace(ayar.ZirveKlasoru) ? 2
            : 3; // tamamlandı
        return (ayar, adim);
    }

    private async Task<IActionResult> GosterAsync(int adim, string? hata = null, string? zirveKlasoru = null, (bool Basarili, string? Mesaj)? baglanti = null)
    {
        var (ayar, mevcut) = await AyarAsync();
        var etkin = _lisansDurumu.EtkinlestirilmisMi();
        // The view name comes from the step, e.g. 2 gives "Adim2". Mevcut is capped at 2 so a
        // finished setup can still reach step 2. Licence details are shown only when active. The
        // folder prefers the typed value, then the saved one, then the default.
        return View($"Adim{adim}", new KurulumSayfaModeli
        {
            Adim = adim,
            Mevcut = Math.Min(mevcut, 2),
            Etkin = etkin,
            BuroAdi = etkin ? ayar.BuroAdi : null,
            AbonelikBitis = etkin ? _lisansDurumu.Belge()?.AbonelikBitis : null,
            ZirveKlasoru = !string.IsNullOrWhiteSpace(zirveKlasoru) ? zirveKlasoru!.Trim()
                : !string.IsNullOrWhiteSpace(ayar.ZirveKlasoru) ? ayar.ZirveKlasoru : VarsayilanZirveKlasoru,
            SqlSifresiKayitli = ayar.SqlSifresiSifreli is { Length: > 0 } sifreli && _kasa.Coz(sifreli) is not null,
            BaglantiTamam = baglanti?.Basarili == true,
            BaglantiMesaji = baglanti?.Mesaj,
            Hata = hata,
        });
    }

    /// <summary>Dönüş null değilse kullanıcıya gösterilecek hata mesajıdır.</summary>
    private async Task<string?> ZirveKaydetAsync(string zirveKlasoru, string sqlSifresi)
    {
        if (string.IsNullOrWhiteSpace(zirveKlasoru)) return "Zirve klasörünü girin.";
        var klasor = zirveKlasoru.Trim();
        // Only the presence of Ayar.ini under the trimmed folder is checked, not its contents.
        if (!System.IO.File.Exists(Path.Combine(klasor, "Ayar.ini"))) return AyarlarController.AyarIniYok;

        // The row is tracked here so SaveChangesAsync writes the changes.
        var ayar = await _db.BuroAyarlari.SingleAsync(x => x.Id == 1);
        ayar.ZirveKlasoru = klasor;
        // An empty password keeps the stored one, so saving only the folder does not erase it.
        if (!string.IsNullOrEmpty(sqlSifresi)) ayar.SqlSifresiSifreli = _kasa.Sifrele(sqlSifresi);
        await _db.SaveChangesAsync();
        return null;
    }
}
