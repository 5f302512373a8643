/*
 * Lets a signed-in user change their own password. Each request reloads the user from the database
 * by the NameIdentifier claim. The GET marks the form as forced when the user's record says the
 * password must change. The POST hands the three fields to KullaniciServisi and turns an
 * ArgumentException into an on-page error. On success the user goes to /firma, or to /kurulum when
 * an admin still has setup left.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using XmlAktar.Yerel.Kimlik;
using XmlAktar.Yerel.Lisans;
using XmlAktar.Yerel.Veri;

namespace XmlAktar.Yerel.Controllers;

/// <summary>Parola değiştirme sayfası modeli.</summary>
public sealed class ParolaDegistirModeli
{
    /// <summary>Zorunlu geçiş mi (ilk giriş/geçici parola).</summary>
    public bool Zorunlu { get; set; }

    /// <summary>Hata mesajı.</summary>
    public string? Hata { get; set; }
}

/// <summary>Kendi parolasını değiştirme (oturum açtıktan sonra).</summary>
[Authorize]
[ParolaDegisimindeAcik]
[Route("parola-degistir")]
public sealed class ParolaDegistirController : Controller
{
    private readonly KullaniciServisi kullanicilar;
    private readonly YerelDbContext db;
    private readonly LisansDurumServisi lisans;

    /// <summary>Kullanıcı hizmeti.</summary>
    public ParolaDegistirController(KullaniciServisi kullanicilar, YerelDbContext db, LisansDurumServisi lisans)
    {
        this.kullanicilar = kullanicilar;
        this.db = db;
        this.lisans = lisans;
    }

    /// <summary>Form.</summary>
    [HttpGet("")]
    public async Task<IActionResult> Index()
    {
        var k = await KullaniciAsync();
        // When the user cannot be read, the form still renders, marked as not forced.
        return View(new ParolaDegistirModeli { Zorunlu = k?.ParolaDegismeli ?? false });
    }

    /// <summary>Kaydet.</summary>
    [HttpPost("")]
    public async Task<IActionResult> Kaydet(string? mevcutParola, string? yeniParola, string? yeniParolaTekrar)
    {
        var k = await KullaniciAsync();
        // A missing or non-numeric id claim, or no matching user row, sends the browser to the
        // sign-in page.
        if (k is null) return Redirect(YerelKimlik.GirisYolu);

        try
        {
            await kullanicilar.KendiParolasiniDegistirAsync(k.Id, mevcutParola, yeniParola, yeniParolaTekrar);
        }
        catch (ArgumentException e)
        {
            // Only ArgumentException becomes a form message; any other exception propagates.
            // Zorunlu comes from the record read before the change.
            return View("Index", new ParolaDegistirModeli { Zorunlu = k.ParolaDegismeli, Hata = e.Message });
        }

        TempData["Mesaj"] = "Parolanız değiştirildi.";

        // İlk kurulum yarım kaldıysa tekrar kurulum sihirbazına düş.
        var kurulumaDon = k.Rol == YerelRoller.Yonetici && await KurulumController.EksikMiAsync(db, lisans);
        return Redirect(kurulumaDon ? "/kurulum" : YerelKimlik.VarsayilanSayfa);
    }

    /// <summary>Oturumdaki kullanıcı; kimlik okunamazsa null.</summary>
    private async Task<Kullanici?> KullaniciAsync() =>
        int.TryParse(User.FindFirstValue(ClaimTypes.NameIdentifier), out var id)
            ? await db.Kullanicilar.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id)
            : null;
}
