/*
 * Administrator settings page, backed by the single settings row whose Id is 1. GET shows the
 * stored values together with a password status and the network addresses. POST checks the input
 * and, when it is valid, saves it and redirects back. An invalid POST re-renders the same view
 * with the error. A further action serves a Windows internet shortcut that points at the address
 * this server can be reached on.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using XmlAktar.Yerel.Calisma;
using XmlAktar.Yerel.Guvenlik;
using XmlAktar.Yerel.Kimlik;
using XmlAktar.Yerel.Lisans;
using XmlAktar.Yerel.Veri;

namespace XmlAktar.Yerel.Controllers;

/// <summary>
/// Yönetici ayar sayfası: Zirve klasörü, SQL şifresi, Merkezi Sunucu adresi ve
/// yedek klasörü. Şifre sayfaya geri basılmaz. Kaydedildikten sonra aynı sayfaya
/// yönlendirilir (PRG).
/// </summary>
[Authorize(Policy = YerelKimlik.YoneticiPolitikasi)]
[Route("ayarlar")]
public sealed class AyarlarController : Controller
{
    private readonly YerelDbContext _db;
    private readonly SifreKasasi _kasa;
    private readonly IServer _sunucu;
    private readonly Microsoft.Extensions.Configuration.IConfiguration _yapilandirma;

    public AyarlarController(YerelDbContext db, SifreKasasi kasa, IServer sunucu, Microsoft.Extensions.Configuration.IConfiguration yapilandirma)
    { _db = db; _kasa = kasa; _sunucu = sunucu; _yapilandirma = yapilandirma; }

    [HttpGet("")]
    public async Task<IActionResult> Index()
    {
        // SingleAsync throws if the settings row with Id 1 is missing; the row is only read here,
        // so it is not tracked.
        var ayar = await _db.BuroAyarlari.AsNoTracking().SingleAsync(x => x.Id == 1);
        return View(Modelle(ayar, new AyarlarModeli
        {
            ZirveKlasoru = ayar.ZirveKlasoru,
            MerkezAdresi = ayar.MerkezAdresi,
            YedekKokKlasoru = ayar.YedekKokKlasoru,
        }));
    }

    [HttpGet("kisayol")]
    public IActionResult Kisayol()
    {
        // The shortcut file's URL line uses the same preferred address that PaylasilacakAdres
        // gives the page.
        var adres = PaylasilacakAdres(AgBilgisi());
        var icerik = $"[InternetShortcut]\r\nURL={adres}\r\n";
        return File(System.Text.Encoding.UTF8.GetBytes(icerik), "application/internet-shortcut", "XmlAktar.url");
    }

    private AgErisimBilgisi AgBilgisi()
    {
        // Addresses come from the running server first, then from the Urls setting split on ';',
        // and finally from a localhost default.
        var adresler = _sunucu.Features.Get<Microsoft.AspNetCore.Hosting.Server.Features.IServerAddressesFeature>()?.Addresses;
        if (adresler is null || adresler.Count <= 0)
        {
            // Adres bilgisi vermeyen sunucular için yapılandırmadaki Urls kullanılır.
            var urls = _yapilandirma["Urls"];
            adresler = urls?.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    ?? ["http://localhost:5200"];
        }
        return AgErisimBilgisi.Olustur(adresler, System.Net.Dns.GetHostName(), AgErisimBilgisi.YerelIpler());
    }

    /// <summary>
    /// Prefers an address whose host is four dot-separated numbers followed by a port, since other
    /// machines can reach it. Otherwise it takes the first address, and only then localhost with
    /// the known port.
    /// </summary>
    public static string PaylasilacakAdres(AgErisimBilgisi ag)
        => ag.Adresler.FirstOrDefault(a => System.Text.RegularExpressions.Regex.IsMatch(a, @"//\d+\.\d+\.\d+\.\d+:"))
            ?? ag.Adresler.FirstOrDefault()
            ?? $"http://localhost:{ag.Port}";

    public const string AyarIniYok = "Zirve klasöründe Ayar.ini bulunamadı. Klasörü kontrol edin.";

    [HttpPost("")]
    public async Task<IActionResult> Kaydet(AyarlarModeli m)
    {
        // The row is loaded before validation so that an invalid form can still show the stored
        // password status.
        var ayar = await _db.BuroAyarlari.SingleAsync(x => x.Id == 1);
        var hata = Dogrula(m);
        if (hata is not null)
        {
            m.Hata = hata;
            // The typed password is cleared so it is never written back into the page.
            m.SqlSifresi = null;
            return View("Index", Modelle(ayar, m));
        }

        ayar.ZirveKlasoru = m.ZirveKlasoru.Trim();
        ayar.MerkezAdresi = Bos(m.MerkezAdresi);
        ayar.YedekKokKlasoru = Bos(m.YedekKokKlasoru);
        if (!string.IsNullOrEmpty(m.SqlSifresi))   // boş = mevcut şifreli değere dokunma
        {
            ayar.SqlSifresiSifreli = _kasa.Sifrele(m.SqlSifresi);
        }
        // Empty optional fields are stored as null by Bos, and the folder is stored trimmed.
        await _db.SaveChangesAsync();
        TempData["Mesaj"] = "Ayarlar kaydedildi.";
        // Redirecting after the POST means a browser refresh does not resubmit the form; TempData
        // carries the message across the redirect.
        return Redirect("/ayarlar");
    }

    private static string? Bos(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    private static string? Dogrula(AyarlarModeli m)
    {
        if (string.IsNullOrWhiteSpace(m.ZirveKlasoru))
            return "Zirve klasörünü girin.";
        // The folder must already contain Ayar.ini on this machine; otherwise nothing is saved.
        if (!System.IO.File.Exists(System.IO.Path.Combine(m.ZirveKlasoru.Trim(), "Ayar.ini")))
        {
            return AyarIniYok;
        }
        if (!string.IsNullOrWhiteSpace(m.MerkezAdresi))
        {
            var u = m.MerkezAdresi.Trim();
            // Only absolute URIs with the http or https scheme pass; a blank address skips the
            // check.
            if (!(Uri.TryCreate(u, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)))
        {
            return Etkinlestirici.GecersizAdresMesaji;
        }
        }
        return null;
    }

    private AyarlarModeli Modelle(BuroAyari ayar, AyarlarModeli m)
    {
        m.SqlSifresiDurumu = Durum(ayar.SqlSifresiSifreli);
        m.Ag = AgBilgisi();
        return m;
    }

    private string Durum(byte[]? sifreli)
    {
        if (sifreli is null || sifreli.Length == 0) return "kayıtlı değil";
        // Returns one of three statuses. A stored value that Coz cannot decrypt gets its own
        // message asking for the password to be entered again.
        return _kasa.Coz(sifreli) is null ? "kayıtlı ama çözülemiyor, yeniden girin" : "kayıtlı";
    }
}
