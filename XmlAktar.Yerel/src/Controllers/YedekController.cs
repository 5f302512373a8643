/*
 * Shows the backup page and starts a backup of the target database as a background job for the
 * company and year read from the signed-in user. Index looks up the backup folder for display and
 * shows none if that lookup throws. Al hands a closure to the job runner and returns only the job
 * id as JSON, so the client follows the job from there. The closure opens its own service scope
 * and a target session, then reports success with the backup path, or the fixed HataMetni while
 * the real exception goes only to the log.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using XmlAktar.Yerel.Calisma;
using XmlAktar.Yerel.Hedef;
using XmlAktar.Yerel.Isler;

namespace XmlAktar.Yerel.Controllers;

[Authorize(Policy = Kimlik.YerelKimlik.YoneticiPolitikasi)]
[Kimlik.FirmaGerekli]
public sealed class YedekController : AlanKontrolcusu
{
    private readonly IHedefOrtami _hedef;
    private readonly ArkaPlanIsleri _isler;
    private readonly IServiceScopeFactory _kapsamlar;
    private readonly ILogger<YedekController> _kayit;

    /// <summary>Yedek alma bölümünün üstünde gösterilen klasör açıklaması.</summary>
    public const string KlasorNotu = "Yedek klasörü SQL Server'ın çalıştığı bilgisayarda olmalı ve önceden var olmalıdır.";

    /// <summary>Yedek alma işlemi sırasında alınan hata mesajı.</summary>
    public const string HataMetni = "Yedek alma işlemi sırasında hata oluştu. Yedek klasörü SQL Server'ın çalıştığı bilgisayarda olmalı ve önceden var olmalıdır.";

    public YedekController(CalismaAlanlari alanlar, IHedefOrtami hedef, ArkaPlanIsleri isler, IServiceScopeFactory kapsamlar, ILogger<YedekController> kayit) : base(alanlar)
    {
        _hedef = hedef;
        _isler = isler;
        _kapsamlar = kapsamlar;
        _kayit = kayit;
    }

    [HttpGet("/yedek")]
    public IActionResult Index()
    {
        // The null-forgiving Value throws if no company selection can be read from the user.
        var (firma, yil) = Kimlik.FirmaSecimi.Oku(User)!.Value;
        try { ViewBag.Klasor = _hedef.YedekKlasoru(firma, yil); }
        catch (Exception ex) when (ex is not OperationCanceledException) { ViewBag.Klasor = null; }
        ViewBag.Not = KlasorNotu;
        return View();
    }

    [HttpPost("/yedek/al")]
    public IActionResult Al()
    {
        // Company and year are read here, during the request, so the job closure never touches
        // User.
        var (firma, yil) = Kimlik.FirmaSecimi.Oku(User)!.Value;
        var is_ = _isler.Baslat(KullaniciId, "Yedek", 1, async _ =>
        {
            // The job outlives the request, so it builds its own scope instead of using
            // request-scoped services.
            using var kapsam = _kapsamlar.CreateScope();
            try
            {
                var hedef = kapsam.ServiceProvider.GetRequiredService<IHedefOrtami>();
                var oturum = hedef.Ac(firma, yil);
                var yol = await oturum.YedekAlAsync(hedef.YedekKlasoru(firma, yil)).ConfigureAwait(false);
                return ("Yedek alma işlemi tamamlandı.", new { basarili = true, yol = yol });
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // The exception is logged in full, while the job result carries only the generic
                // text.
                _kayit.LogError(ex, "Yedek alınamadı ({Firma}_{Yil}).", firma, yil);
                return (HataMetni, new { basarili = false, yol = (string?)null });
            }
        });
        return Json(new { isId = is_ });
    }
}
