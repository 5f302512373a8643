/*
 * Activates this computer against the central server and later releases it again. EtkinlestirAsync
 * checks the typed key and the optional server address locally, sends the key with the machine
 * identity, and on success stores the returned office data and the encrypted device key in the
 * single settings row with Id 1. Only after that save does it release any previous, different
 * device key on the server and then ask LisansYenileyici to refresh the licence. BirakAsync
 * notifies the server, then always clears the same row and the licence store and records the
 * outcome.
 */
using System.Net;
using System.Runtime.Versioning;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using XmlAktar.Sozlesme.Api;
using XmlAktar.Sozlesme.Lisans;
using XmlAktar.Yerel.Guvenlik;
using XmlAktar.Yerel.Merkez;
using XmlAktar.Yerel.Veri;

namespace XmlAktar.Yerel.Lisans;

/// <summary>
/// Kullanıcının panele yazdığı lisans anahtarıyla bu bilgisayarı etkinleştirir:
/// anahtarı ayrıştırır, makine kimliğiyle sunucuya yollar, gelen cihaz anahtarını
/// DPAPI ile şifreleyip yazar. Panele yazılan metin sınanmış ortak ayrıştırıcıdan
/// (<see cref="LisansAnahtari"/>) geçer; "biçim hatalı" burada kesin belli olur.
/// </summary>
public sealed class Etkinlestirici
{
    /// <summary>Anahtar ayrıştırılamayacak biçimdeyse (kullanıcı girdisi).</summary>
    public const string HataliAnahtarMesaji = "Anahtar hatalı yazılmış, kontrol edin.";

    /// <summary>Merkez adresi biçimce http/https değilse.</summary>
    public const string GecersizAdresMesaji = "Merkezi Sunucu adresi http:// ya da https:// ile başlamalıdır.";

    /// <summary>Merkez'e hiç ulaşılamadıysa (ağ/DNS/zaman aşımı).</summary>
    public const string UlasilamadiMesaji = "Merkezi Sunucuya ulaşılamadı; internet bağlantısını kontrol edin.";

    private readonly MerkezIstemcisi _istemci;
    private readonly YerelDbContext _db;
    private readonly SifreKasasi _kasa;
    private readonly LisansYenileyici _yenileyici;
    private readonly LisansDeposu _depo;
    private readonly LisansSorguKaydi _kayit;
    private readonly TimeProvider _zaman;
    private readonly ILogger<Etkinlestirici> _log;

    public Etkinlestirici(
        MerkezIstemcisi istemci,
        YerelDbContext db,
        SifreKasasi kasa,
        LisansYenileyici yenileyici,
        LisansDeposu depo,
        LisansSorguKaydi kayit,
        TimeProvider zaman,
        ILogger<Etkinlestirici> log)
    {
        _istemci = istemci;
        _db = db;
        _kasa = kasa;
        _yenileyici = yenileyici;
        _depo = depo;
        _kayit = kayit;
        _zaman = zaman;
        _log = log;
    }

    /// <summary>
    /// Girilen anahtarı ve Merkez adresini denetleyip sunucuya gönderir;
    /// gelen cihaz anahtarı şifrelenip yerelde yazılır, ardından lisans yeniden
    /// sorulur. Sunucunun ret nedeni panele anlaşılır bir mesajla aktarılır.
    /// </summary>
    public async Task<EtkinlestirmeSonucu> EtkinlestirAsync(
        string girilenAnahtar,
        string merkezAdresi,
        CancellationToken ct)
    {
        // A null result means the text could not be parsed, so the call ends before any database
        // or network work.
        var parca = LisansAnahtari.Coz(girilenAnahtar);
        if (parca is null)
        {
            return new EtkinlestirmeSonucu(false, HataliAnahtarMesaji);
        }

        // A blank address becomes null; null is still passed to the client, and the stored address
        // is left unchanged further down.
        var adres = string.IsNullOrWhiteSpace(merkezAdresi) ? null : merkezAdresi.Trim();
        // Only absolute http or https addresses pass: a bare host name or an ftp address is
        // rejected here without a network call.
        if (adres is not null && !(Uri.TryCreate(adres, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)))
        {
            return new EtkinlestirmeSonucu(false, GecersizAdresMesaji);
        }

        // This untracked read only recovers the old device key before the request; the row is read
        // again, tracked, for the update.
        var ayar = await _db.BuroAyarlari
            .AsNoTracking()
            .SingleAsync(x => x.Id == 1, ct);
        // An empty or missing encrypted value means there is no earlier device to release later.
        var eskiAnahtar = ayar.CihazAnahtariSifreli is { Length: > 0 }
            ? _kasa.Coz(ayar.CihazAnahtariSifreli)
            : null;

        // The key is sent in the form rebuilt from its two parsed parts, not as the user typed it.
        var istek = new EtkinlestirmeIstegi(
            LisansAnahtari.Bicimle(parca.Value.Item1, parca.Value.Item2),
            MakineKimligi.Hesapla(),
            Environment.MachineName,
            MerkezAnahtari.KuruluSurum());
        var yanit = await _istemci.EtkinlestirAsync(istek, adres, ct);

        // An unreachable server is reported separately from a server that answered with a refusal.
        if (yanit.Ulasilamadi)
        {
            return new EtkinlestirmeSonucu(false, UlasilamadiMesaji);
        }

        // A refusal is turned into a panel message from the HTTP status and the error code.
        if (!yanit.Basarili)
        {
            return new EtkinlestirmeSonucu(false, HataMesaji(yanit.Durum, yanit.HataKodu));
        }

        // Yanıt beklenen biçimde değilse panele verinin kendisini bırakmıyoruz.
        if (yanit.Veri is not { } veri || string.IsNullOrWhiteSpace(veri.CihazAnahtari)
            || string.IsNullOrWhiteSpace(veri.BuroKodu))
        {
            // Only a fixed warning is logged, so the response content does not reach the log or
            // the panel.
            _log.LogWarning("Merkez etkinleştirme yanıtı beklenen biçimde değil.");
            return new EtkinlestirmeSonucu(false, "Merkezi Sunucudan beklenmeyen yanıt geldi. Daha sonra yeniden deneyin.");
        }

        // This tracked read lets SaveChangesAsync write the changes below to row 1.
        var izlenen = await _db.BuroAyarlari.SingleAsync(x => x.Id == 1, ct);
        izlenen.BuroKodu = veri.BuroKodu;
        izlenen.BuroAdi = veri.BuroAdi;
        // The device key is stored only in encrypted form.
        izlenen.CihazAnahtariSifreli = _kasa.Sifrele(veri.CihazAnahtari);
        if (adres is not null)
        {
            // Sihirbazda elle girilen adres kalıcılaşır.
            izlenen.MerkezAdresi = adres;
        }

        // The new key is committed before the old one is released; if the release fails, this
        // computer still holds a working key.
        await _db.SaveChangesAsync(ct);

        // Eski cihaz, yeni anahtar kaydedildikten SONRA bırakılır.
        await EskiCihaziBirakAsync(eskiAnahtar, veri.CihazAnahtari, ct);

        try
        {
            // A failed refresh is only logged. The filter lets an OperationCanceledException
            // through only when this call's token was cancelled; any other exception, including
            // other cancellations, is swallowed here.
            await _yenileyici.YenileAsync(ct);
        }
        catch (Exception hata) when (hata is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            // Etkinleştirme yerelde kalıcılaştı; sorgu başarısızsa bunu
            // etkinleştirme hatası saymayız.
            _log.LogWarning("Etkinleştirme sonrası lisans sorgusu başarısız ({Tip}).", hata.GetType().Name);
        }

        // Success carries the office name, which is the only case where BuroAdi is set.
        return new EtkinlestirmeSonucu(true, "Bu bilgisayar etkinleştirildi.", veri.BuroAdi);
    }

    /// <summary>
    /// Geride kalan eski cihaz anahtarını Merkez'de bırakır (cihaz hakkı
    /// boşa düşsün diye). 401 = anahtar zaten geçersiz; diğer hatalar Warning
    /// olarak yazılır. Ağ hatası etkinleştirmeyi bozmaz.
    /// </summary>
    private async Task EskiCihaziBirakAsync(string? eskiAnahtar, string yeniAnahtar, CancellationToken ct)
    {
        // Without an earlier key there is nothing to release.
        if (string.IsNullOrEmpty(eskiAnahtar))
        {
            return;
        }

        // Eski anahtarın kimliği yeni kayıtla aynıysa bırakma yapılmaz.
        var eskiKimlik = CihazKimligi(eskiAnahtar);
        // For example, old "abc.x" and new "abc.y" share the identity "abc", so no release is
        // sent. An old key whose identity cannot be read is also skipped.
        if (eskiKimlik is null || eskiKimlik == CihazKimligi(yeniAnahtar))
        {
            return;
        }

        try
        {
            var sonuc = await _istemci.BirakAsync(eskiAnahtar, ct);
            // A 401 means the server no longer accepts the old key, so it is not logged as a
            // failure.
            if (!sonuc.Basarili && sonuc.Durum != HttpStatusCode.Unauthorized)
            {
                _log.LogWarning("Eski cihaz Merkez'e bırakılamadı (HTTP {Durum}).", (int?)sonuc.Durum);
            }
        }
        catch (Exception hata) when (hata is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _log.LogWarning("Eski cihaz Merkez'e bırakılamadı ({Tip}).", hata.GetType().Name);
        }
    }

    /// <summary>Cihaz anahtarının ilk noktadan önceki kimlik kısmı; yoksa null.</summary>
    private static string? CihazKimligi(string anahtar)
    {
        // "abc.def" gives "abc". A key with no dot (-1), or one that starts with a dot (0), gives
        // null.
        var nokta = anahtar.IndexOf('.');
        if (nokta <= 0)
        {
            return null;
        }

        return anahtar.Substring(0, nokta);
    }

    /// <summary>
    /// Clears the key and office columns, saves them, and only then deletes the licence store
    /// through LisansDeposu.
    /// </summary>
    private async Task YerelLisansiTemizleAsync(BuroAyari ayar, CancellationToken ct)
    {
        ayar.CihazAnahtariSifreli = null;
        ayar.BuroKodu = null;
        ayar.BuroAdi = null;
        await _db.SaveChangesAsync(ct);
        _depo.Sil();
    }

    /// <summary>
    /// Bu bilgisayardaki lisansı bırakır: Merkez'e bildirip yerel anahtarı siler
    /// ve son sorgu kaydını düzenler. Yerel temizlik Merkez'e ulaşılamazsa da
    /// yapılır; sonuç Merkez'e bildirimin ulaşıp ulaşmadığını söyler.
    /// </summary>
    public async Task<BirakmaSonucu> BirakAsync(CancellationToken ct)
    {
        // Row 1 must exist; SingleAsync throws if it does not.
        var ayar = await _db.BuroAyarlari.SingleAsync(x => x.Id == 1, ct);

        // Without a stored key there is nothing to notify, so this case counts as notified.
        var bildirildi = true;
        if (ayar.CihazAnahtariSifreli is { Length: > 0 })
        {
            var sonuc = await _istemci.GonderAsync<object>(HttpMethod.Post, "/api/v1/cihaz/birak", null, ct);
            // Geçersiz anahtar zaten atölyenin lisans hakkında değil; temizlenebilir.
            bildirildi = sonuc.Basarili || sonuc.Durum == HttpStatusCode.Unauthorized;
            if (!bildirildi)
            {
                _log.LogWarning("Merkez'e bırakma bildirilemedi (HTTP {Durum}).", (int?)sonuc.Durum);
            }
        }

        // Local data is cleared whether or not the server was reached.
        await YerelLisansiTemizleAsync(ayar, ct);
        // The last-query record is overwritten with the release message and false, using the
        // injected clock.
        _kayit.Kaydet(_zaman.GetUtcNow(), "Bu bilgisayardaki lisans bırakıldı.", false);

        return new BirakmaSonucu(bildirildi);
    }

    /// <summary>
    /// Merkez'in HTTP durumu ve yanıt gövdesindeki hata koduna göre panel mesajı.
    /// Tanınmayan durumlarda HTTP durumu mesaja eklenir.
    /// </summary>
    private static string HataMesaji(HttpStatusCode? durum, string? hataKodu) =>
        (durum, hataKodu) switch
        {
            (HttpStatusCode.Unauthorized, _) => "Lisans anahtarı geçersiz.",
            (HttpStatusCode.Conflict, "BilgisayarHakkiDolu") =>
                "Bu lisansın bilgisayar hakkı dolu. Kullanılmayan bir bilgisayarı bırakın ya da ürün sahibiyle görüşün.",
            (HttpStatusCode.Forbidden, "BuroPasif") =>
                "Bu lisans durdurulmuş. Ürün sahibiyle görüşün.",
            (HttpStatusCode.TooManyRequests, _) =>
                "Çok fazla deneme yapıldı. Bir dakika sonra tekrar deneyin.",
            _ => $"Merkezi Sunucu isteği kabul etmedi (HTTP {(int?)durum}). Daha sonra yeniden deneyin.",
        };
}

/// <summary>Etkinleştirme denemesinin sonucu; <see cref="BuroAdi"/> başarıda dolar.</summary>
public sealed record EtkinlestirmeSonucu(bool Basarili, string Mesaj, string? BuroAdi = null);

/// <summary>
/// Bırakma sonucu: <see cref="MerkezBilgilendirildi"/> false ise yerel lisans yine de
/// silindi ama Merkez'e ulaşılamadı — UI uyarır.
/// </summary>
public sealed record BirakmaSonucu(bool MerkezBilgilendirildi)
{
    /// <summary>Merkez'e bildirilemediğinde gösterilen ortak uyarı metni.</summary>
    public const string UyariMetni = "Merkez'e bildirilemedi; ürün sahibinden panelden iptal etmesini isteyin.";
}
