/*
 * Resets the "admin" account's password on this computer using the office's license key, without
 * sign-in. The POST checks, in order, that: the key parses; the computer has an office code; the
 * key's first part equals that code exactly; an "admin" user exists; and the new password is
 * confirmed, valid and not "admin". Only then does it activate the computer with the key, and only
 * a successful activation lets the password be reset. Every failure re-renders the form with a
 * message and with the key and password fields emptied. The POST is limited by the "parola-kurtar"
 * rate policy.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
using XmlAktar.Sozlesme.Lisans;
using XmlAktar.Yerel.Kimlik;
using XmlAktar.Yerel.Lisans;
using XmlAktar.Yerel.Veri;

namespace XmlAktar.Yerel.Controllers;

/// <summary>Parola sıfırlama sayfası modeli.</summary>
public sealed class ParolaKurtarModeli
{
    /// <summary>Lisans anahtarı.</summary>
    public string? LisansAnahtari { get; set; }

    /// <summary>Admin için yeni parola.</summary>
    public string? YeniParola { get; set; }

    /// <summary>Yeni parolanın tekrarı.</summary>
    public string? YeniParolaTekrar { get; set; }

    /// <summary>Hata mesajı.</summary>
    public string? Hata { get; set; }

    /// <summary>İşlem tamamlandı mı.</summary>
    public bool Tamam { get; set; }
}

/// <summary>
/// "admin" parolası unutulduğunda, bu bilgisayarın bürosuna ait lisans anahtarıyla
/// parolayı sıfırlama sayfası. Yalnızca bu bilgisayardan erişilir.
/// </summary>
[AllowAnonymous]
[YalnizcaYerel]
public sealed class ParolaKurtarController : Controller
{
    private readonly YerelDbContext db;
    private readonly KullaniciServisi kullanicilar;
    private readonly Etkinlestirici etkinlestirici;
    private readonly ILogger<ParolaKurtarController> log;

    /// <summary>Anahtar başka büroya ait mesajı.</summary>
    public const string BaskaBuroMesaji = "Bu lisans anahtarı bu bilgisayarın bürosuna ait değil.";

    /// <summary>Etkin olmayan cihaz mesajı.</summary>
    public const string EtkinDegilMesaji =
        "Bu bilgisayar etkinleştirilmemiş; parola lisans anahtarıyla sıfırlanamaz. Başlat menüsündeki \"XmlAktar parolasını sıfırla\" kısayolunu kullanın.";

    /// <summary>admin hesabı yok mesajı.</summary>
    public const string AdminYokMesaji =
        "\"admin\" kullanıcısı bulunamadı. Başlat menüsündeki \"XmlAktar parolasını sıfırla\" kısayolunu kullanın.";

    /// <summary>Bağımlılıklar.</summary>
    public ParolaKurtarController(
        YerelDbContext db,
        KullaniciServisi kullanicilar,
        Etkinlestirici etkinlestirici,
        ILogger<ParolaKurtarController> log)
    {
        this.db = db;
        this.kullanicilar = kullanicilar;
        this.etkinlestirici = etkinlestirici;
        this.log = log;
    }

    /// <summary>Form.</summary>
    [HttpGet("/parola-kurtar")]
    public IActionResult Index() => View(new ParolaKurtarModeli());

    /// <summary>Anahtar bu bürodansa bilgisayarı onunla etkinleştirir ve admin parolasını sıfırlar.</summary>
    [HttpPost("/parola-kurtar")]
    [EnableRateLimiting(ParolaKurtarSiniri.Politika)]
    public async Task<IActionResult> Index(ParolaKurtarModeli model, CancellationToken ct)
    {
        // The inputs are copied to locals first because the next statement clears them on the
        // model, and that same model goes back to the view.
        var anahtar = model.LisansAnahtari;
        var parola = model.YeniParola;
        var tekrar = model.YeniParolaTekrar;

        // Gizli alanlar forma geri yazılmasın.
        model.LisansAnahtari = model.YeniParola = model.YeniParolaTekrar = null;

        var cozum = LisansAnahtari.Coz(anahtar);
        // A null parse result gives the typo message. Otherwise parca holds the parsed parts, and
        // its Item1 is compared with the office code.
        if (cozum is not { } parca)
            return Hatali(model, "Anahtar hatalı yazılmış, kontrol edin.");

        // Etkinleştirilmemiş bilgisayarda büro kodu boştur.
        var ayar = await db.BuroAyarlari.AsNoTracking().SingleAsync(x => x.Id == 1, ct);
        // A null or empty office code stops the reset, and the comparison below is ordinal, so
        // letter case must match exactly.
        if (string.IsNullOrEmpty(ayar.BuroKodu))
            return Hatali(model, EtkinDegilMesaji);
        // Anahtar başka büroya aitse sıfırlama yapılmaz.
        if (!string.Equals(parca.Item1, ayar.BuroKodu, StringComparison.Ordinal))
            return Hatali(model, BaskaBuroMesaji);

        // The lookup matches the user name "admin" exactly as stored.
        if (!await db.Kullanicilar.AnyAsync(k => k.KullaniciAdi == KullaniciServisi.VarsayilanYoneticiAdi, ct))
            return Hatali(model, AdminYokMesaji);

        // The match check runs before the rule check, so a mismatch is reported first; two nulls
        // count as equal and reach ParolaDogrula.
        if (parola != tekrar)
            return Hatali(model, "Yeni parola ile tekrarı aynı değil.");

        try
        {
            KullaniciServisi.ParolaDogrula(parola);
            // The comparison ignores case, so "Admin" or "ADMIN" is rejected too.
            if (string.Equals(parola, KullaniciServisi.VarsayilanParola, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Varsayılan parola kullanılamaz.");
        }
        catch (ArgumentException e)
        {
            return Hatali(model, e.Message);
        }

        // Anahtarla etkinleştirme başarısızsa parola değişmez.
        var sonuc = await etkinlestirici.EtkinlestirAsync(anahtar!, null, ct);
        // Activation passes no center address. On failure its message is shown and the password is
        // left unchanged.
        if (!sonuc.Basarili)
            return Hatali(model, sonuc.Mesaj);

        // This runs only after a successful activation, so a reset always follows activating the
        // computer with this same key.
        await kullanicilar.VarsayilanYoneticiParolasiniSifirlaAsync(parola);

        // Parolanın kendisi günlüğe yazılmaz.
        log.LogInformation("Lisans anahtarıyla admin kullanıcısının parolası sıfırlandı.");
        // A fresh model is returned with Tamam set, so none of the submitted values are echoed.
        return View(new ParolaKurtarModeli { Tamam = true });
    }

    /// <summary>
    /// The message is set on the model whose secret fields were already cleared.
    /// </summary>
    private IActionResult Hatali(ParolaKurtarModeli model, string hata)
    {
        model.Hata = hata;
        return View(model);
    }
}
