/*
 * Lists and clears the signed-in user's operation history for the currently selected company. Both
 * JSON actions key the log by the numeric user id claim plus the firm and year read from the
 * user's company selection. Index only returns the page view.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Mvc;
using XmlAktar.Yerel.Kimlik;
using XmlAktar.Yerel.Log;

namespace XmlAktar.Yerel.Controllers;

/// <summary>İşlem Geçmişi ekranı.</summary>
[FirmaGerekli]
public sealed class LogController : Controller
{
    private readonly IslemLogcusu log;

    /// <summary>İşlem günlüğü.</summary>
    public LogController(IslemLogcusu log) => this.log = log;

    /// <summary>
    /// int.Parse throws if the NameIdentifier claim is missing or not an integer; the
    /// null-forgiving operator only silences the compiler.
    /// </summary>
    private int KullaniciId => int.Parse(User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier)!);

    /// <summary>Sayfa.</summary>
    [HttpGet("/log")]
    public IActionResult Index() => View();

    /// <summary>İşlem geçmişi JSON'u.</summary>
    [HttpGet("/log/liste")]
    public async Task<IActionResult> Liste()
    {
        // Taking .Value of the nullable selection throws when no company selection can be read
        // from the user.
        var (firma, yil) = FirmaSecimi.Oku(User)!.Value;
        var kayitlar = await log.ListeleAsync(KullaniciId, firma, yil);
        // Each entry's time is formatted with IstanbulSaati.Goster before serialization, and the
        // JSON property names are set here explicitly.
        return Json(kayitlar.Select(l => new
        {
            id = l.Id,
            tarih = XmlAktar.Sozlesme.Zaman.IstanbulSaati.Goster(l.Zaman),
            fatura = l.Fatura,
            aciklama = l.Aciklama,
            faturaTuru = l.FaturaTuru,
            dosyaAdi = l.DosyaAdi
        }));
    }

    /// <summary>Listeyi temizle.</summary>
    [HttpPost("/log/temizle")]
    public async Task<IActionResult> Temizle()
    {
        var (firma, yil) = FirmaSecimi.Oku(User)!.Value;
        // Only the entries for this user and this company are passed for clearing; the response is
        // a fixed success object.
        await log.TemizleAsync(KullaniciId, firma, yil);
        return Json(new { tamam = true });
    }
}
