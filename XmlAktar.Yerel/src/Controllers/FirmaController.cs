/*
 * Handles choosing a company and year. GET prefills the form from the current principal's stored
 * selection, and Yillar feeds the year picker. POST validates in a fixed order: settings ready,
 * company listed, year in range, tax number present, then a database connection test. The first
 * failure is shown on the re-rendered form. On success it signs in again under the "Yerel" scheme
 * with the principal from FirmaSecimi.Yaz and redirects to /aktarim.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Mvc;
using XmlAktar.Yerel.Hedef;
using XmlAktar.Yerel.Kimlik;
using XmlAktar.Yerel.Veri;

namespace XmlAktar.Yerel.Controllers;

/// <summary>Firma seçim sayfasının modeli.</summary>
public sealed class FirmaModeli
{
    public bool Hazir { get; set; }
    public bool Yonetici { get; set; }
    public IReadOnlyList<string> Firmalar { get; set; } = Array.Empty<string>();
    public string? Firma { get; set; }
    public int? Yil { get; set; }
    public string? Hata { get; set; }
}

/// <summary>
/// Firma ve yıl seçimi.
/// </summary>
public sealed class FirmaController(IHedefOrtami hedef, TimeProvider zaman) : Controller
{
    private readonly IHedefOrtami _hedef = hedef;
    private readonly TimeProvider _zaman = zaman;

    public const string VergiNoYok = "Şirket vergi numarasını giriniz..!";
    public const string AyarEksik = "Program ayarları eksik. Yöneticinize başvurun.";
    public const string FirmaSecilmedi = "Bir firma seçin.";
    public const string YilSecilmedi = "Geçerli bir yıl girin.";

    [HttpGet("/firma")]
    public IActionResult Index() =>
        View(Modelle(new FirmaModeli
        {
            Firma = FirmaSecimi.Oku(User)?.Firma,
            Yil = FirmaSecimi.Oku(User)?.Yil,
        }));

    /// <summary>Seçilen firmanın yılları; seçim kutusu bunu çağırıyor.</summary>
    [HttpGet("/firma/yillar")]
    public async Task<IActionResult> Yillar(string? firma)
    {
        // Answers 409 before the company list is touched when settings are incomplete.
        if (!_hedef.HazirMi)
            return StatusCode(StatusCodes.Status409Conflict, new { hata = AyarEksik });

        // Unknown or missing companies get 404. Contains uses default string equality, which is
        // case-sensitive.
        if (firma is null || !_hedef.Firmalar().Contains(firma))
            return NotFound();

        var yillar = await _hedef.YillarAsync(firma);
        // The upper bound is the current local year plus one. This differs from the 2000–2100
        // range that DenetleAsync accepts.
        return Json(new
        {
            yillar,
            enAz = 2020,
            enCok = _zaman.GetLocalNow().Year + 1,
        });
    }

    [HttpPost("/firma")]
    public async Task<IActionResult> Sec(FirmaModeli m)
    {
        var hata = await DenetleAsync(m);
        if (hata is not null)
        {
            m.Hata = hata;
            return View("Index", Modelle(m));
        }

        // The ! operators rest on DenetleAsync having returned null only after the company and
        // year were checked.
        await HttpContext.SignInAsync(
            YerelKimlik.Sema,
            FirmaSecimi.Yaz(User, m.Firma!, m.Yil!.Value));

        return Redirect("/aktarim");
    }

    /// <summary>Seçimi denetler; sorun yoksa <c>null</c> döner.</summary>
    private async Task<string?> DenetleAsync(FirmaModeli m)
    {
        if (!_hedef.HazirMi)
            return AyarEksik;

        if (string.IsNullOrEmpty(m.Firma) || !_hedef.Firmalar().Contains(m.Firma))
            return FirmaSecilmedi;

        // Rejects a null year as well as one outside 2000 to 2100 inclusive.
        if (m.Yil is not (>= 2000 and <= 2100))
            return YilSecilmedi;

        // Exceptions from FirmaKimligi are not caught here and propagate to the caller.
        var kimlik = _hedef.FirmaKimligi(m.Firma);
        if (kimlik.VergiNo is null)
            return VergiNoYok;

        // When the test fails without a message, a fixed database-connection text is shown
        // instead.
        var sonuc = await _hedef.BaglantiyiDeneAsync(m.Firma, m.Yil!.Value);
        return sonuc.Basarili
            ? null
            : sonuc.Mesaj ?? "Veri tabanı bağlantısı açılamıyor..! Seçili firma ile zirve programını açtıktan sonra tekrar deneyiniz..!";
    }

    /// <summary>
    /// Overwrites Hazir, Yonetici and Firmalar on every render, so posted values for them are
    /// ignored. The list stays empty while settings are not ready.
    /// </summary>
    private FirmaModeli Modelle(FirmaModeli m)
    {
        m.Hazir = _hedef.HazirMi;
        m.Yonetici = User.IsInRole(YerelRoller.Yonetici);
        m.Firmalar = m.Hazir ? _hedef.Firmalar() : Array.Empty<string>();
        return m;
    }
}
