/*
 * Sends HTTP calls from the local tool to the central server and turns every outcome into a
 * MerkezYaniti. The public methods differ only in body factory, timeout and overrides, and all of
 * them go through IstekAsync. IstekAsync reads the settings row with Id 1, decrypts the device key
 * with SifreKasasi, picks the server address and sends with the named client. OkuAsync maps the
 * response to data or an error code; a package download streams the body to a file instead.
 * Network errors and timeouts become an unreachable result, and only cancellation by the caller is
 * rethrown.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using XmlAktar.Sozlesme.Api;
using XmlAktar.Yerel.Guvenlik;
using XmlAktar.Yerel.Veri;

namespace XmlAktar.Yerel.Merkez;

/// <summary>
/// Yerel araçtan Merkezi Sunucu'ya yapılan çağrılar. Cihaz anahtarı şifreli olarak yerel veritabanında tutulur ve
/// her istekte <c>X-Cihaz-Anahtari</c> üstbilgisiyle gönderilir. Ağ hataları ve zaman aşımları fırlatılmaz,
/// <see cref="MerkezYaniti{T}.Ulasilamadi"/> olarak döner.
/// </summary>
public sealed class MerkezIstemcisi
{
    public const string IstemciAdi = "Merkez";

    public const string BuroYokMesaji =
        "Bu bilgisayar etkinleştirilmemiş. Lisans ekranından lisans anahtarını girin.";

    public const string AnahtarOkunamiyorMesaji =
        "Bu bilgisayarın lisans bilgisi okunamadı (program başka bir Windows hesabıyla çalışıyor olabilir). Lisans ekranından lisans anahtarıyla yeniden etkinleştirin.";

    private static readonly TimeSpan VarsayilanZamanAsimi = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan YuklemeZamanAsimi = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan IndirmeZamanAsimi = TimeSpan.FromMinutes(10);

    private readonly IHttpClientFactory _fabrika;
    private readonly YerelDbContext _db;
    private readonly SifreKasasi _kasa;
    private readonly IOptions<YerelAyarlari> _ayarlar;
    private readonly ILogger<MerkezIstemcisi> _log;

    public MerkezIstemcisi(
        IHttpClientFactory fabrika,
        YerelDbContext db,
        SifreKasasi kasa,
        IOptions<YerelAyarlari> ayarlar,
        ILogger<MerkezIstemcisi> log)
    {
        _fabrika = fabrika;
        _db = db;
        _kasa = kasa;
        _ayarlar = ayarlar;
        _log = log;
    }

    /// <summary>Gövdeyi JSON olarak gönderir; cihaz anahtarı gerekir.</summary>
    public Task<MerkezYaniti<T>> GonderAsync<T>(HttpMethod yontem, string yol, object? govde, CancellationToken ct)
        => IstekAsync<T>(yontem, yol,
            govde is null ? null : () => JsonContent.Create(govde, govde.GetType(), null, SozlesmeJson.Ayar),
            VarsayilanZamanAsimi, ct);

    /// <summary>Etkinleştirme isteği; cihaz anahtarı gerekmez, Merkez adresi verilen adrestir.</summary>
    public Task<MerkezYaniti<EtkinlestirmeYaniti>> EtkinlestirAsync(
        EtkinlestirmeIstegi istek, string merkezAdresi, CancellationToken ct)
        => IstekAsync<EtkinlestirmeYaniti>(HttpMethod.Post, "/api/v1/etkinlestir",
            () => JsonContent.Create(istek, null, SozlesmeJson.Ayar),
            VarsayilanZamanAsimi, ct, cihazGerekli: false, adresEzme: merkezAdresi);

    /// <summary>Verilen cihaz anahtarını Merkezde serbest bırakır.</summary>
    public Task<MerkezYaniti<object>> BirakAsync(string cihazAnahtari, CancellationToken ct)
        => IstekAsync<object>(HttpMethod.Post, "/api/v1/cihaz/birak", null,
            VarsayilanZamanAsimi, ct, anahtarEzme: cihazAnahtari);

    /// <summary>Çok parçalı form gönderir (dosya yükleme); daha uzun zaman aşımı kullanır.</summary>
    public Task<MerkezYaniti<T>> GonderFormAsync<T>(string yol, MultipartFormDataContent form, CancellationToken ct)
        => IstekAsync<T>(HttpMethod.Post, yol, () => form, YuklemeZamanAsimi, ct);

    /// <summary>
    /// A stored key that cannot be decrypted gives the re-activation message. A missing row or an
    /// empty ciphertext gives the not-activated message.
    /// </summary>
    private static string AnahtarYokMesaji(BuroAyari? buro)
        => buro?.CihazAnahtariSifreli is { Length: > 0 } ? AnahtarOkunamiyorMesaji : BuroYokMesaji;

    /// <summary>
    /// Güncelleme paketini <paramref name="hedefDosya"/>'ya indirir; inen bayt sayısı
    /// <paramref name="ilerleme"/>'ye bildirilir. Boyut <paramref name="beklenenBoyut"/>'tan farklıysa başarısızdır.
    /// </summary>
    public Task<MerkezYaniti<long>> DosyaIndirAsync(string yol, string hedefDosya, long beklenenBoyut,
        CancellationToken ct, Action<long>? ilerleme = null)
        => IstekAsync(HttpMethod.Get, yol, null, IndirmeZamanAsimi, ct,
            okuyucu: (yanit, sinir) => DosyayaYazAsync(yanit, hedefDosya, beklenenBoyut, ilerleme, sinir));

    private static async Task<MerkezYaniti<long>> DosyayaYazAsync(HttpResponseMessage yanit, string hedefDosya,
        long beklenenBoyut, Action<long>? ilerleme, CancellationToken ct)
    {
        if (!yanit.IsSuccessStatusCode)
            return await OkuAsync<long>(yanit, ct);
        // A declared length other than the offer's is refused before anything is written.
        if (yanit.Content.Headers.ContentLength is { } uzunluk && uzunluk != beklenenBoyut)
            return Ulasilamadi<long>(BoyutHatasi);
        long inen = 0;
        try
        {
            await using var kaynak = await yanit.Content.ReadAsStreamAsync(ct);
            await using var hedef = new FileStream(hedefDosya, FileMode.Create, FileAccess.Write, FileShare.None);
            var tampon = new byte[81920];
            int n;
            while ((n = await kaynak.ReadAsync(tampon, ct)) > 0)
            {
                inen += n;
                if (inen > beklenenBoyut)
                    return Ulasilamadi<long>(BoyutHatasi);
                await hedef.WriteAsync(tampon.AsMemory(0, n), ct);
                ilerleme?.Invoke(inen);
            }
        }
        catch (HttpIOException)
        {
            return Ulasilamadi<long>("Merkezi Sunucuya ulaşılamadı.");
        }
        return inen == beklenenBoyut ? new MerkezYaniti<long>(false, yanit.StatusCode, inen, null, null) : Ulasilamadi<long>(BoyutHatasi);
    }

    private const string BoyutHatasi = "İnen paketin boyutu beklenenden farklı.";

    private async Task<MerkezYaniti<T>> IstekAsync<T>(
        HttpMethod yontem,
        string yol,
        Func<HttpContent>? icerik,
        TimeSpan zamanAsimi,
        CancellationToken ct,
        bool cihazGerekli = true,
        string? adresEzme = null,
        string? anahtarEzme = null,
        Func<HttpResponseMessage, CancellationToken, Task<MerkezYaniti<T>>>? okuyucu = null)
    {
        // Returns null when no row with Id 1 exists, and the code below treats that like a missing
        // key or address.
        BuroAyari? buro = await _db.BuroAyarlari.AsNoTracking().SingleOrDefaultAsync(x => x.Id == 1, ct);

        // anahtarEzme takes priority over the stored key, which lets BirakAsync release a key
        // other than the one on file. When cihazGerekli is false, no key header is sent at all.
        string? anahtar = cihazGerekli ? anahtarEzme ?? _kasa.Coz(buro?.CihazAnahtariSifreli) : null;
        if (cihazGerekli && string.IsNullOrEmpty(anahtar))
            return Ulasilamadi<T>(AnahtarYokMesaji(buro));

        // The address is chosen in this order: the explicit override, then the address on the
        // settings row, then the configured default. Blank strings count as missing.
        string adres = !string.IsNullOrWhiteSpace(adresEzme)
            ? adresEzme
            : string.IsNullOrWhiteSpace(buro?.MerkezAdresi) ? _ayarlar.Value.MerkezAdresi : buro!.MerkezAdresi;

        try
        {
            // Slashes are trimmed on both sides, so an address ending in / and a path starting
            // with / join with exactly one slash.
            using var istek = new HttpRequestMessage(yontem, adres.TrimEnd('/') + "/" + yol.TrimStart('/'));
            if (anahtar != null)
                istek.Headers.TryAddWithoutValidation("X-Cihaz-Anahtari", anahtar);
            if (icerik != null)
                istek.Content = icerik();

            // The linked source fires on either the caller's token or the timeout. The catch
            // filters below use this to tell the two apart.
            using var sinir = CancellationTokenSource.CreateLinkedTokenSource(ct);
            sinir.CancelAfter(zamanAsimi);
            // A custom reader (a file download) reads the body as a stream, so only the headers are awaited here.
            using HttpResponseMessage yanit = await _fabrika.CreateClient(IstemciAdi).SendAsync(istek,
                okuyucu is null ? HttpCompletionOption.ResponseContentRead : HttpCompletionOption.ResponseHeadersRead, sinir.Token);
            return await (okuyucu ?? OkuAsync<T>)(yanit, sinir.Token);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Cancellation by the caller propagates. A cancellation caused only by the timeout
            // falls to the next catch and is reported as unreachable.
            throw;
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException
                                      or UriFormatException or InvalidOperationException)
        {
            // A malformed address surfaces here as UriFormatException or InvalidOperationException
            // and is reported like any network failure.
            _log.LogWarning("Merkezi Sunucuya ulaşılamadı ({Tip}).", e.GetType().Name);
            return Ulasilamadi<T>("Merkezi Sunucuya ulaşılamadı.");
        }
    }

    private static async Task<MerkezYaniti<T>> OkuAsync<T>(HttpResponseMessage yanit, CancellationToken ct)
    {
        if (yanit.IsSuccessStatusCode)
        {
            // A 2xx response with an empty or non-JSON body still counts as success, with Veri
            // left at its default.
            T? veri = default;
            try
            {
                veri = await yanit.Content.ReadFromJsonAsync<T>(SozlesmeJson.Ayar, ct);
            }
            catch (JsonException)
            {
            }
            return new MerkezYaniti<T>(false, yanit.StatusCode, veri, null, null);
        }

        // For an error status the body is read as HataYaniti only to take its error code. The
        // status is kept even when the body cannot be parsed.
        string? hataKodu = null;
        try
        {
            HataYaniti? hata = await yanit.Content.ReadFromJsonAsync<HataYaniti>(SozlesmeJson.Ayar, ct);
            hataKodu = hata?.Hata;
        }
        catch (JsonException)
        {
        }
        return new MerkezYaniti<T>(false, yanit.StatusCode, default, hataKodu, null);
    }

    /// <summary>
    /// Unreachable results carry no status, so MerkezYaniti.Basarili is always false for them.
    /// </summary>
    private static MerkezYaniti<T> Ulasilamadi<T>(string mesaj)
        => new(true, null, default, null, mesaj);
}
