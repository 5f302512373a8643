/*
 * Decides whether the licence allows new imports and builds the state, message and remaining days
 * shown to the user. Each call re-reads everything: the device key and office code from the
 * database, the stored signed document and the current time. The checks then run in a fixed order
 * and stop at the first failure. Hesapla, Belge and AktarimAcikMi all delegate to Ayrintili, so
 * every access repeats the whole check.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using XmlAktar.Sozlesme.Imza;
using XmlAktar.Sozlesme.Lisans;
using XmlAktar.Sozlesme.Zaman;
using XmlAktar.Yerel.Guvenlik;
using XmlAktar.Yerel.Veri;

namespace XmlAktar.Yerel.Lisans;

public sealed class LisansDurumServisi
{
    private LisansDeposu _depo;

    private ImzaDogrulayici _dogrulayici;

    private TimeProvider _zaman;

    /// <summary>
    /// Only BaskaMakineEtkin is read from this record, and it changes the message of a valid
    /// licence but not its state.
    /// </summary>
    private LisansSorguKaydi _kayit;

    private IServiceScopeFactory _kapsamlar;

    private SifreKasasi _kasa;

    public const string EtkinDegilMesaji =
        "Bu bilgisayar etkinleştirilmemiş. Lisans ekranından lisans anahtarını girin.";

    public const string AnahtarOkunamiyorMesaji =
        "Bu bilgisayarın lisans bilgisi okunamadı (program başka bir Windows hesabıyla " +
        "çalışıyor olabilir). Lisans ekranından lisans anahtarıyla yeniden etkinleştirin.";

    public const string BaskaMakineMesaji =
        "Lisans başka bir bilgisayarda etkin. Ürün sahibiyle görüşün.";

    public const string KapaliEki = "Yeni aktarım yapılamaz; kayıtlar görüntülenebilir.";

    public LisansDurumServisi(LisansDeposu depo, ImzaDogrulayici dogrulayici, TimeProvider zaman,
        LisansSorguKaydi kayit, IServiceScopeFactory kapsamlar, SifreKasasi kasa)
    {
        _depo = depo;
        _dogrulayici = dogrulayici;
        _zaman = zaman;
        _kayit = kayit;
        _kapsamlar = kapsamlar;
        _kasa = kasa;
    }

    public bool AktarimAcikMi => Hesapla().Hal == LisansHali.Gecerli;

    public LisansGorunumu Hesapla() => Ayrintili().Gorunum;

    public LisansBelgesi? Belge() => Ayrintili().Belge;

    public bool EtkinlestirilmisMi() =>
        EtkinlestirmeBilgisi().Anahtar == AnahtarDurumu.Var;

    public bool AnahtarOkunamiyorMu() =>
        EtkinlestirmeBilgisi().Anahtar == AnahtarDurumu.Okunamiyor;

    private (AnahtarDurumu Anahtar, string? BuroKodu) EtkinlestirmeBilgisi()
    {
        // A scope is opened for each call so the DbContext is resolved and disposed here instead
        // of being kept by this service.
        using var kapsam = _kapsamlar.CreateScope();
        var db = kapsam.ServiceProvider.GetRequiredService<YerelDbContext>();
        var buro = db.BuroAyarlari.AsNoTracking()
            .Where(x => x.Id == 1)
            .Select(x => new { x.CihazAnahtariSifreli, x.BuroKodu })
            .FirstOrDefault();
        // A missing settings row and an empty encrypted key both count as not activated. A key
        // that exists but that SifreKasasi cannot decrypt is reported separately as Okunamiyor.
        if (buro is not { CihazAnahtariSifreli.Length: > 0 })
            return (AnahtarDurumu.Yok, buro?.BuroKodu);
        return (_kasa.Coz(buro.CihazAnahtariSifreli) is null
            ? AnahtarDurumu.Okunamiyor
            : AnahtarDurumu.Var, buro.BuroKodu);
    }

    public (LisansGorunumu Gorunum, LisansBelgesi? Belge) Ayrintili()
    {
        var (anahtar, buroKodu) = EtkinlestirmeBilgisi();
        if (anahtar == AnahtarDurumu.Yok)
            return (Hal(LisansHali.Yok, EtkinDegilMesaji), null);
        if (anahtar == AnahtarDurumu.Okunamiyor)
            return (Hal(LisansHali.Yok, AnahtarOkunamiyorMesaji), null);
        var imzali = _depo.Oku();
        if (imzali is null)
            return (Hal(LisansHali.Yok,
                "Lisans belgesi henüz alınamadı. Lisans ekranından \"Şimdi yenile\" ile " +
                "Merkezi Sunucuya bağlanın."), null);
        if (!_dogrulayici.BelgeyiDogrula(imzali, out var belge) || belge is null)
            return (Hal(LisansHali.ImzaGecersiz,
                "Lisans belgesi doğrulanamadı. Lisansı yenileyin."), null);
        var simdi = _zaman.GetUtcNow();
        // Every failure after the office check returns the verified belge as well, so its details
        // can still be shown.
        if (!string.Equals(belge.BuroKodu, buroKodu, StringComparison.Ordinal))
            return (Hal(LisansHali.ImzaGecersiz,
                "Lisans belgesi bu büroya ait değil. Lisansı yenileyin."), null);
        var kimlik = MakineKimligi.Hesapla();
        if (belge.MakineKimligi != kimlik)
            return (Hal(LisansHali.BaskaBilgisayarda,
                "Lisans belgesi bu bilgisayara ait değil. Lisansı yenileyin."), belge);
        // An hour of tolerance before the issue time allows for small clock drift. For example,
        // with an issue time of 10:00 UTC, a clock reading 09:30 passes but 08:59 counts as turned
        // back.
        if (simdi < belge.DuzenlenmeZamani.AddHours(-1))
            return (Hal(LisansHali.SaatGeriAlindi,
                "Bilgisayar saati geri alınmış görünüyor. Saati düzeltin ve lisansı yenileyin."),
                belge);
        if (simdi > belge.GecerlilikSonu)
            return (Hal(LisansHali.BelgeSuresiDoldu,
                "Lisans belgesinin süresi doldu. Merkezi Sunucuya bağlanıp lisansı yenileyin."),
                belge);
        var bugun = IstanbulSaati.Bugun(_zaman);
        // The subscription end is compared in whole Istanbul calendar days, and the end day itself
        // still counts as valid.
        if (belge.Durum == "SuresiDoldu" || bugun > belge.AbonelikBitis)
            return (Hal(LisansHali.AbonelikBitti,
                "Aboneliğinizin süresi doldu. Ürün sahibiyle görüşün."), belge);
        // For example, an end on day number 120 and today at 105 gives 15, which triggers the
        // warning. At 31 or more days left there is no warning, and on the last day the value is
        // 0.
        var kalanGun = belge.AbonelikBitis.DayNumber - bugun.DayNumber;
        var uyari = kalanGun <= 30 ? $"Lisansınızın bitmesine {kalanGun} gün kaldı." : null;
        var mesaj = _kayit.BaskaMakineEtkin ? BaskaMakineMesaji : "Lisans geçerli.";
        return (new LisansGorunumu(LisansHali.Gecerli, mesaj, kalanGun, uyari), belge);
    }

    private static LisansGorunumu Hal(LisansHali hal, string mesaj) => new(hal, mesaj);

    private enum AnahtarDurumu
    {
        Yok,
        Var,
        Okunamiyor
    }
}
