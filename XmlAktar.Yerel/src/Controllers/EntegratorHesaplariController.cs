/*
 * Lets administrators list, save, delete and test e-invoice provider accounts per company through
 * JSON endpoints that the page script calls. Saving and testing first check that the provider type
 * parses and that the trimmed company name appears exactly in the target's company list. Any
 * rejection comes back as a 400 whose body carries a hata field. The test builds connection
 * details from the stored account plus the company's tax number. It then asks the single client
 * whose Tur matches to list incoming documents for yesterday and today.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using XmlAktar.Yerel.Entegrator;
using XmlAktar.Yerel.Hedef;
using XmlAktar.Yerel.Kimlik;

namespace XmlAktar.Yerel.Controllers;

/// <summary>Kaydın gövdesi.</summary>
public sealed record EntegratorHesapIstegi(
    string Firma,
    string Tur,
    string? KullaniciAdi,
    string? Sifre,
    string? PostaKutusu,
    bool TestOrtami);

/// <summary>Bağlantı denemesi.</summary>
public sealed record EntegratorDenemeIstegi(string Firma, string Tur);

/// <summary>
/// Entegratör hesapları. Yalnız yönetici.
/// Firma her zaman Zirve'den gelen listeden aranır.
/// </summary>
[Authorize(Policy = YerelKimlik.YoneticiPolitikasi)]
[Route("entegrator-hesaplari")]
public sealed class EntegratorHesaplariController(
    EntegratorHesaplari hesaplar,
    IHedefOrtami hedef,
    IEnumerable<IEntegratorIstemcisi> istemciler,
    TimeProvider zaman) : Controller
{
    private readonly EntegratorHesaplari _hesaplar = hesaplar;
    private readonly IHedefOrtami _hedef = hedef;
    private readonly IEnumerable<IEntegratorIstemcisi> _istemciler = istemciler;
    private readonly TimeProvider _zaman = zaman;

    public const string FirmaYok = "Firma Zirve firma listesinde yok.";
    public const string TurYok = "Entegratör seçilmedi.";
    public const string Kaydedildi = "Hesap kaydedildi.";

    /// <summary>
    /// Renders with the company list, which is empty when the target cannot be read.
    /// </summary>
    [HttpGet("")]
    public IActionResult Index() => View(FirmaListesi());

    /// <summary>Sayfa betiği burayı okuyor.</summary>
    [HttpGet("liste")]
    public async Task<IActionResult> Liste() =>
        Json((await _hesaplar.ListeAsync()).Select(h => new
        {
            id = h.Id,
            firma = h.Firma,
            tur = h.Tur.ToString(),
            turAdi = EntegratorAdlari.Ad(h.Tur),
            kullaniciAdi = h.KullaniciAdi,
            sifreVar = h.SifreVar,
            postaKutusu = h.PostaKutusu,
            ortam = h.TestOrtami ? "Test" : "Canlı",
            guncelleme = h.Guncelleme.ToLocalTime().ToString("dd.MM.yyyy HH:mm"),
        }));

    /// <summary>
    /// Hesabı kaydeder. Reddedilen istekte açıklama 400 ile döner.
    /// </summary>
    [HttpPost("kaydet")]
    public async Task<IActionResult> Kaydet([FromBody] EntegratorHesapIstegi istek)
    {
        // A body that binds to null, such as a literal null JSON value, is rejected before any
        // field is read.
        if (istek is null)
            return Hata("Bilgiler gönderilmedi.");

        // The type is checked before the company, so a request with both wrong reports TurYok.
        if (!EntegratorAdlari.Oku(istek.Tur, out var tur))
            return Hata(TurYok);

        // A missing company becomes an empty string. The Ordinal comparison is case-sensitive, so
        // "abc" does not match "ABC".
        var firma = istek.Firma?.Trim() ?? "";
        if (!FirmaListesi().Contains(firma, StringComparer.Ordinal))
            return Hata(FirmaYok);

        // KaydetAsync returns null on success or a reason text, which goes back unchanged as a
        // 400. The timestamp is taken in UTC from the injected TimeProvider.
        var neden = await _hesaplar.KaydetAsync(
            firma, tur, istek.KullaniciAdi, istek.Sifre, istek.PostaKutusu,
            istek.TestOrtami, _zaman.GetUtcNow());

        return neden is null
            ? Json(new { mesaj = Kaydedildi })
            : Hata(neden);
    }

    [HttpPost("sil/{id:int}")]
    public async Task<IActionResult> Sil(int id)
    {
        // False from SilAsync means no account had this id, answered with 404.
        if (!await _hesaplar.SilAsync(id))
            return NotFound(new { hata = "Hesap bulunamadı." });

        return Json(new { mesaj = "Hesap silindi." });
    }

    [HttpPost("dene")]
    public async Task<IActionResult> Dene([FromBody] EntegratorDenemeIstegi? istek, CancellationToken ct)
    {
        // With a null body, Oku receives a null Tur through the ?. chain.
        if (!EntegratorAdlari.Oku(istek?.Tur, out var tur))
            return Hata(TurYok);

        var firma = istek!.Firma?.Trim() ?? "";
        if (!FirmaListesi().Contains(firma, StringComparer.Ordinal))
            return Hata(FirmaYok);

        try
        {
            // The tax number may be null when the company identity cannot be read. Only
            // EntegratorHatasi is turned into a 400; other exceptions propagate.
            var baglanti = await _hesaplar.BaglantiAsync(firma, tur, Vkn(firma));
            // The window uses the local date, so if local today is the 10th the query spans the
            // 9th through the 10th.
            var bugun = DateOnly.FromDateTime(_zaman.GetLocalNow().DateTime);

            // Single throws InvalidOperationException when zero or several registered clients
            // share this Tur, and the catch below does not handle it.
            var istemci = _istemciler.Single(i => i.Tur == tur);
            var belgeler = await istemci.ListeleAsync(baglanti,
                bugun.AddDays(-1), bugun, BelgeYonu.Gelen, ct);

            return Json(new { mesaj = $"Bağlantı başarılı. Son iki günde {belgeler.Count} gelen fatura var." });
        }
        catch (EntegratorHatasi hata)
        {
            return Hata(hata.Message);
        }
    }

    /// <summary>
    /// Taşınacak vergi numarası. Okunamazsa <c>null</c> kalır.
    /// </summary>
    private string? Vkn(string firma)
    {
        try
        {
            return _hedef.FirmaKimligi(firma).VergiNo;
        }
        catch (Exception hata) when (hata is not OperationCanceledException)
        {
            // Every failure except cancellation becomes a null tax number.
            return null;
        }
    }

    /// <summary>Firmalar okunamazsa sayfa boş listeyle açılır.</summary>
    private IReadOnlyList<string> FirmaListesi()
    {
        try
        {
            return _hedef.Firmalar();
        }
        catch (Exception hata) when (hata is not OperationCanceledException)
        {
            // An empty list here also makes every save and test fail with FirmaYok.
            return Array.Empty<string>();
        }
    }

    /// <summary>Hata mesajı 400 ile döner.</summary>
    private JsonResult Hata(string mesaj) => new(new { hata = mesaj }) { StatusCode = StatusCodes.Status400BadRequest };
}
