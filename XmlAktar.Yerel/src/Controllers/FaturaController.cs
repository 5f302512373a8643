/*
 * Serves a shell page for one stored invoice with links to its neighbours, plus the HTML rendered
 * from its XML. Both actions take the workspace from Alan() and hold its Kilit semaphore only
 * while reading Kayitlar, releasing it in finally. Html copies the XML reference out under the
 * lock and renders outside it, so rendering does not hold the lock. The result is sent with
 * restrictive response headers.
 */
using Microsoft.AspNetCore.Mvc;
using XmlAktar.Cekirdek.Gorunum;
using XmlAktar.Yerel.Calisma;
using XmlAktar.Yerel.Gorunum;
using XmlAktar.Yerel.Kimlik;

namespace XmlAktar.Yerel.Controllers;

/// <summary>Sayfa kabuğunun modeli; önceki ve sonraki kayıt kimlikleriyle.</summary>
public sealed record FaturaSayfaModeli(string Id, string FaturaNo, string? OncekiId, string? SonrakiId);

/// <summary>
/// Fatura görünümü.
/// </summary>
[FirmaGerekli]
public sealed class FaturaController(CalismaAlanlari alanlar, GorunumCalistirici calistirici) : AlanKontrolcusu(alanlar)
{
    private readonly GorunumCalistirici _calistirici = calistirici;

    /// <summary>
    /// The sandbox directive with default-src 'none' blocks scripts and outside fetches. Only
    /// inline styles and data: images and fonts load.
    /// </summary>
    public const string Csp = "sandbox; default-src 'none'; style-src 'unsafe-inline'; img-src data:; font-src data:";

    /// <summary>Kabuk sayfası.</summary>
    [HttpGet("/fatura/{id}")]
    public async Task<IActionResult> Index(string id)
    {
        var (alan, _, _) = Alan();

        // If the request is aborted, WaitAsync throws before the try, so Release is never called
        // without a matching acquire.
        await alan.Kilit.WaitAsync(HttpContext.RequestAborted);
        try
        {
            var kayit = alan.Kayitlar.FirstOrDefault(k => k.Id == id);
            if (kayit is null)
                return NotFound();

            // Neighbours are records with the same Yon, ordered by SiraNo. For an order A, B, C,
            // viewing B links A and C, and viewing A has no previous.
            var aynileri = alan.Kayitlar.Where(k => k.Yon == kayit.Yon).OrderBy(k => k.SiraNo).ToList();
            var siradaki = aynileri.FindIndex(k => k.Id == id);

            return View(new FaturaSayfaModeli(
                kayit.Id,
                kayit.Fatura.FaturaNo,
                siradaki > 0 ? aynileri[siradaki - 1].Id : null,
                siradaki < aynileri.Count - 1 ? aynileri[siradaki + 1].Id : null));
        }
        finally
        {
            alan.Kilit.Release();
        }
    }

    /// <summary>
    /// XML'den üretilen HTML gövdesi; sıkı güvenlik başlıklarıyla döner.
    /// <paramref name="tur"/> boşsa varsayılan görünüm kullanılır.
    /// </summary>
    [HttpGet("/fatura/{id}/html")]
    public async Task<IActionResult> Html(string id, string? tur)
    {
        var secim = default(GorunumTuru);
        // An empty tur keeps default(GorunumTuru). TryParse also accepts numeric text, so
        // IsDefined is what rejects a value like "99".
        if (!string.IsNullOrEmpty(tur) && (!Enum.TryParse(tur, ignoreCase: true, out secim) || !Enum.IsDefined(secim)))
            return BadRequest();

        var (alan, _, _) = Alan();

        await alan.Kilit.WaitAsync(HttpContext.RequestAborted);
        byte[] xml;
        try
        {
            var kayit = alan.Kayitlar.FirstOrDefault(k => k.Id == id);
            if (kayit is null)
                return NotFound();

            xml = kayit.Xml;
        }
        finally
        {
            alan.Kilit.Release();
        }

        // Rendering runs after the lock is released, on the copied bytes.
        var sonuc = await _calistirici.OlusturAsync(xml, secim, HttpContext.RequestAborted);

        Response.Headers.ContentSecurityPolicy = Csp;
        Response.Headers.XContentTypeOptions = "nosniff";
        Response.Headers["Referrer-Policy"] = "no-referrer";
        Response.Headers.CacheControl = "no-store";

        return Content(sonuc.Html, "text/html; charset=utf-8");
    }
}
