/*
 * Base controller for actions on the user's selected company-and-year workspace. It reads the user
 * id and the workspace from the signed-in user's claims. It also turns common failures into JSON
 * error replies: 409 for a busy list, 400 for bad input, and 502 for target database failures,
 * which are logged first.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using XmlAktar.Yerel.Calisma;
using XmlAktar.Yerel.Hedef;
using XmlAktar.Yerel.Kimlik;
using XmlAktar.Yerel.Raporlar;

namespace XmlAktar.Yerel.Controllers;

/// <summary>
/// Firma+yıl alanına bakan işlerin miras aldığı temel.
/// </summary>
public abstract class AlanKontrolcusu : Controller
{
    private readonly CalismaAlanlari _alanlar;
    protected AlanKontrolcusu(CalismaAlanlari alanlar) { _alanlar = alanlar; }

    /// <summary>
    /// Throws if the NameIdentifier claim is missing or not an integer.
    /// </summary>
    protected int KullaniciId => int.Parse(User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier)!);

    /// <summary>
    /// Assumes a company selection is present; if FirmaSecimi.Oku returns null, .Value throws.
    /// </summary>
    protected (CalismaAlani Alan, string Firma, int Yil) Alan()
    {
        var (firma, yil) = FirmaSecimi.Oku(User)!.Value;
        return (_alanlar.Al(KullaniciId, firma, yil), firma, yil);
    }

    /// <summary>
    /// Enum.TryParse also accepts numeric text, so IsDefined is needed to reject a value such as
    /// "7" that has no declared member; matching ignores case.
    /// </summary>
    protected static bool YonOku(string? yon, out Cekirdek.Faturalar.Yon y)
        => Enum.TryParse(yon, ignoreCase: true, out y) && Enum.IsDefined(y);

    public const string SurenIs = "Bu listede süren bir aktarım var.";

    /// <summary>
    /// Returns null when the list is free, so callers can write "if (engel is not null) return
    /// engel".
    /// </summary>
    protected static IActionResult? SurenIsEngeli(CalismaAlani alan)
        => alan.SurenIsId is null ? null : Cakisma(SurenIs);

    protected static JsonResult Cakisma(string mesaj)
        => new(new { hata = mesaj }) { StatusCode = StatusCodes.Status409Conflict };

    public const string YonHatasi = "Yön Alis ya da Satis olmalıdır.";

    public const string HedefHatasi = "Zirve'ye bağlanılamadı. Ayarlar ekranındaki Zirve klasörünü ve şifreyi kontrol edin.";
    public const string HedefIslemHatasi = "Zirve veritabanında işlem yapılamadı. Ayrıntı yerel kayıtlara yazıldı.";

    /// <summary>
    /// SQL error numbers that count as connection failures rather than failures of the operation
    /// itself.
    /// </summary>
    private static readonly HashSet<int> BaglantiNumaralari = new()
    {
        18456, 18452, 4060, 53, -2, 2, 40, 233, 258, 64, 1326,
        10053, 10054, 10060, 10061, 11001,
    };

    // SqlException kütüphanenin tipi olduğu için referansla denetlenmiyor;
    // sınıfının adı yeterli.
    internal static bool BaglantiHatasiMi(Exception ex)
    {
        // Walks the InnerException chain, so a wrapped database error is still classified.
        for (var h = ex; h is not null; h = h.InnerException)
        {
            // Missing program settings are grouped with connection failures, so the user is
            // pointed to the settings screen.
            if (h is InvalidOperationException io
                && io.Message == ZirveHedefOrtami.AyarEksik)
                return true;

            if (h.GetType().Name == "SqlException"
                && h.GetType().GetProperty("Number")?.GetValue(h) is int n
                && BaglantiNumaralari.Contains(n))
                return true;
        }
        return false;
    }

    /// <summary>Zirve işlemi hatasını kaydeder ve 502 yanıtı döndürür.</summary>
    protected JsonResult HedefHatasiYaniti(Exception ex)
    {
        var sp = HttpContext.RequestServices;
        // The route template is used as the operation label in both the log entry and the error
        // report.
        var islem = (HttpContext.GetEndpoint() as Microsoft.AspNetCore.Routing.RouteEndpoint)?.RoutePattern.RawText;
        var baglanti = BaglantiHatasiMi(ex);

        sp.GetService<ILoggerFactory>()?.CreateLogger(GetType())
            .LogError("Zirve işlemi başarısız ({Tip}), uç: {Islem}. {Ayrinti}",
                ex.GetType().Name, islem, RaporTemizleyici.SifreleriMaskele(ex.ToString()));

        if (!baglanti)
        {
            // Yalnızca bağlantı dışındaki hatalar raporlanır.
            var raporlayici = sp.GetService<HataRaporlayici>();
            // Gönderim yanıtı geciktirmesin diye arka planda yapılır.
            if (raporlayici is not null)
                _ = Task.Run(() => raporlayici.GonderAsync(ex, islem));
        }

        // Connection failures get the message that names the settings screen; other failures get
        // the generic one.
        return new(new { hata = baglanti ? HedefHatasi : HedefIslemHatasi }) { StatusCode = StatusCodes.Status502BadGateway };
    }

    protected JsonResult Hata(string mesaj)
        => new(new { hata = mesaj }) { StatusCode = StatusCodes.Status400BadRequest };
}
