/*
 * Runs a hosted background watcher that asks the central server for a newer version, downloads and
 * verifies the package, and records it in the local database for a later step to install.
 * ExecuteAsync does one check at startup and then polls for a sonuc.json result file, which
 * SonucuBildirAsync posts back to the server and deletes. Checks are serialised by _sira and
 * downloads by _indirmeSira, and the database row is written under the service's Kilit. The latest
 * offer and the download progress live in volatile fields that are replaced with a new object on
 * each change, so readers on other threads see one whole value.
 */
using System.Net;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Security.Cryptography;
using XmlAktar.Sozlesme;
using XmlAktar.Sozlesme.Api;
using XmlAktar.Sozlesme.Guncelleme;
using XmlAktar.Sozlesme.Imza;
using XmlAktar.Yerel.Lisans;
using XmlAktar.Yerel.Merkez;
using XmlAktar.Yerel.Raporlar;
using XmlAktar.Yerel.Veri;
using System.Text.Json;

namespace XmlAktar.Yerel.Guncelleme;

/// <summary>
/// Merkez'de güncelleme var mı diye denetleyen ve "Merkezden güncelle" akışını yöneten arka plan
/// bekçisi. Paketi İNDİRİR ve DOĞRULAR; UYGULAMAZ.
/// </summary>
/// <remarks>
/// <c>GET /surum/son</c> başarısız olursa (uç yoksa ya da ağ hatası) teklif değişmez ve sessizce geçilir.
/// </remarks>
public sealed class SurumDenetleyici : BackgroundService
{
    /// <summary>
    /// MerkezIstemcisi and YerelDbContext are resolved from a fresh scope for each operation,
    /// because a hosted service lives for the whole host lifetime.
    /// </summary>
    private readonly IServiceScopeFactory _kapsamlar;
    private readonly GuncellemeServisi _servis;
    private readonly ImzaDogrulayici _dogrulayici;
    private readonly TimeProvider _zaman;
    private readonly IOptions<YerelAyarlari> _ayarlar;
    private readonly HataRaporlayici _raporlayici;
    private readonly ILogger<SurumDenetleyici> _log;

    /// <summary>Eşzamanlı denetime izin verilmez.</summary>
    private readonly SemaphoreSlim _sira = new(1, 1);

    /// <summary>
    /// <b>İndirmeler birbirini de sıraya sokar</b>: iki ayrı indirme aynı
    /// geçici dosyanın üstüne yazmasın.
    /// </summary>
    private readonly SemaphoreSlim _indirmeSira = new(1, 1);

    /// <summary>
    /// Both fields are only ever replaced, never edited in place; volatile makes each new reference
    /// visible to readers on other threads without a lock.
    /// </summary>
    private volatile SurumTeklifi? _teklif;
    private volatile IndirmeIlerlemesi? _ilerleme;

    // Sonuç dosyası, başlangıçtan sonra 15 saniyede bir, en fazla bu kadar adım boyunca gözetlenir.
    private const int SonucBeklemeAdimi = 40;

    public SurumDenetleyici(IServiceScopeFactory kapsamlar, GuncellemeServisi servis,
        ImzaDogrulayici dogrulayici, TimeProvider zaman, IOptions<YerelAyarlari> ayarlar,
        HataRaporlayici raporlayici, ILogger<SurumDenetleyici> log)
    {
        _kapsamlar = kapsamlar;
        _servis = servis;
        _dogrulayici = dogrulayici;
        _zaman = zaman;
        _ayarlar = ayarlar;
        _raporlayici = raporlayici;
        _log = log;
    }

    /// <summary>Son denetimde Merkez'in önerdiği geçerli yeni sürüm (yoksa null).</summary>
    public SurumTeklifi? Teklif => _teklif;

    /// <summary>İndirme sürüyorsa ilerleme; değilse son durum (hazır/hata) ya da null.</summary>
    public IndirmeIlerlemesi? Ilerleme => _ilerleme;

    /// <summary>Son denetimin zamanı (yapılmadıysa null).</summary>
    public DateTimeOffset? SonDenetim { get; private set; }

    /// <summary>Son denetim başarılı bir yanıtla tamamlandı mı.</summary>
    public bool SonDenetimBasarili { get; private set; }

    /// <summary>Denetim şu an çalışıyor mu.</summary>
    public bool Denetleniyor => _sira.CurrentCount == 0;

    protected override async Task ExecuteAsync(CancellationToken durdur)
    {
        // Task.Yield returns control to the host at once, so startup is not held up by the
        // synchronous part before the first await.
        await Task.Yield();
        // When the watcher is disabled in settings, neither the startup check nor the result
        // polling runs.
        if (!_ayarlar.Value.SurumDenetleyiciEtkin) return;

        // The startup check goes through DenetleAsync, so it waits its turn behind any check
        // already started from the UI.
        await GuvenliDenetleAsync(durdur);
        // Polling starts only after the first check, which has already tried once to report any
        // result file.
        await SonucuBekleAsync(durdur);
    }

    /// <summary>
    /// Kurulum sonucu dosyasını 15 saniyede bir gözetler; dosya varsa Merkez'e iletmeyi dener ve
    /// dosya kaldırılınca ya da adımlar bitince çıkar.
    /// </summary>
    private async Task SonucuBekleAsync(CancellationToken durdur)
    {
        var dosya = Path.Combine(_servis.Klasor, GuncelleyiciSozlesmesi.SonucDosyasi);
        // With 40 steps of 15 seconds, the file is watched for at most about 10 minutes after the
        // first check.
        for (var deneme = 0; deneme < SonucBeklemeAdimi; deneme++)
        {
            try { await Task.Delay(TimeSpan.FromSeconds(15), _zaman, durdur); }
            catch (OperationCanceledException) { break; }
            // When there is no file, the loop waits for the next tick; it ends early only after a
            // report attempt has run.
            if (!File.Exists(dosya)) continue;
            try
            {
                // Each attempt gets a new scope and therefore a fresh MerkezIstemcisi.
                using var kapsam = _kapsamlar.CreateScope();
                await SonucuBildirAsync(kapsam.ServiceProvider.GetRequiredService<MerkezIstemcisi>(), durdur);
            }
            // Uygulama kapanırken bekleme de kendi işini bırakır.
            catch (OperationCanceledException) when (durdur.IsCancellationRequested) { break; }
            catch (Exception e)
            {
                _log.LogWarning("Güncelleme sonucu bildirilemedi ({Tip}).", e.GetType().Name);
            }
            // Exits once the report has removed the file (on success or HTTP 400); after a failed
            // send the file stays and the next tick retries.
            if (!File.Exists(dosya)) return;
        }
    }

    /// <summary>Arka planda tek <c>CancellationToken.None</c> görevi (eşzamanlı ikincisi yok).</summary>
    public bool ArkaPlandaDenetle()
    {
        // Wait(0) takes the check slot without blocking; if a check is already running, the call
        // returns false at once instead of queueing.
        if (!_sira.Wait(0)) return false;
        // The slot stays held until the task's finally releases it. The task calls DenetleIcAsync
        // directly, because calling DenetleAsync would wait on the slot this method already holds.
        _ = Task.Run(async () =>
        {
            try { await GuvenliAsync(DenetleIcAsync, CancellationToken.None); }
            finally { _sira.Release(); }
        });
        return true;
    }

    /// <summary>Girişte arka planda bir denetim başlatır.</summary>
    public bool GiristeDenetle() => _ayarlar.Value.SurumDenetleyiciEtkin && ArkaPlandaDenetle();

    /// <summary>
    /// Wraps DenetleAsync so the startup path never throws.
    /// </summary>
    private Task GuvenliDenetleAsync(CancellationToken ct) => GuvenliAsync(DenetleAsync, ct);

    /// <summary>
    /// Swallows cancellation only when it came from the given token and logs any other exception by
    /// type name alone, so a failing check never ends the host task or the Task.Run that calls it.
    /// </summary>
    private async Task GuvenliAsync(Func<CancellationToken, Task> calistir, CancellationToken ct)
    {
        try { await calistir(ct); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception e) { _log.LogError("Sürüm denetlenirken beklenmeyen hata ({Tip}).", e.GetType().Name); }
    }

    /// <summary>Bir denetim çalıştırır (gerekirse sırayı bekler).</summary>
    public async Task DenetleAsync(CancellationToken ct)
    {
        // Waits for the check slot, so concurrent callers run one after another rather than being
        // refused as in ArkaPlandaDenetle.
        await _sira.WaitAsync(ct);
        try { await DenetleIcAsync(ct); }
        finally { _sira.Release(); }
    }

    private async Task DenetleIcAsync(CancellationToken ct)
    {
        // One scope covers the whole check, so the client and the DbContext are disposed together
        // at the end.
        using var kapsam = _kapsamlar.CreateScope();
        var istemci = kapsam.ServiceProvider.GetRequiredService<MerkezIstemcisi>();
        var db = kapsam.ServiceProvider.GetRequiredService<YerelDbContext>();

        // Any pending install result is reported before asking for a new version.
        await SonucuBildirAsync(istemci, ct);

        // Kurulu sürüm denetim isteğiyle Merkez'e bildirilir.
        var uc = "/api/v1/surum/son?mevcut=" + Uri.EscapeDataString(MerkezAnahtari.KuruluSurum());
        var yanit = await istemci.GonderAsync<SurumYaniti>(HttpMethod.Get, uc, null, ct);
        // The check time is recorded whether or not the server answered; SonDenetimBasarili tells
        // the two cases apart.
        SonDenetim = _zaman.GetUtcNow();
        SonDenetimBasarili = yanit.Basarili;
        // Uç yoksa ya da ağ hatası: teklif değişmez.
        if (!yanit.Basarili) return;

        var bilgi = yanit.Veri;
        // A successful reply with no data, or with Var false, means no update, so any earlier
        // offer is dropped.
        if (bilgi is null || !bilgi.Var)
        {
            _teklif = null;
            return;
        }

        // A null from Normallestir marks an unusable version number. An offer also needs a hash, a
        // signature and a positive size, because the download is checked against all three; a
        // Boyut of null, 0 or -1 fails the "is not > 0" test.
        var surum = SurumNo.Normallestir(bilgi.SurumNo);
        if (surum is null || string.IsNullOrEmpty(bilgi.Sha256) || string.IsNullOrEmpty(bilgi.Imza)
            || bilgi.Boyut is not > 0)
        {
            _log.LogWarning("Merkezden gelen sürüm bilgisi geçersiz; yok sayıldı.");
            _teklif = null;
            return;
        }
        // Kurulu sürümden yeni olmayan öneri teklif olmaz: güncelleme eski sürüme sarmaz.
        if (!GuncellemeServisi.YeniMi(surum))
        {
            _log.LogWarning("Merkezin önerdiği sürüm kurulu sürümden yeni değil ({Surum}); yok sayıldı.", surum);
            _teklif = null;
            return;
        }

        // The expected hash is lowercased so the stored value has one case; PaketDogruMuAsync
        // compares it ignoring case.
        var teklif = new SurumTeklifi(surum, bilgi.Notlar, bilgi.Zorunlu, bilgi.UygulamaSonTarihi,
            bilgi.Boyut.Value, bilgi.Sha256.ToLowerInvariant(), bilgi.Imza);
        // The offer is published before any download, so the UI can show it even when no download
        // starts now.
        _teklif = teklif;

        // Aynı sürüm zaten indirilmişse yalnızca bilgilerini tazele; paketi tekrar indirme.
        var durum = await db.GuncellemeDurumlari.AsNoTracking().SingleOrDefaultAsync(ct);
        // If the same version is already ready and its package file is still on disk, only the
        // notes, the mandatory flag and the deadline are refreshed, so changes to these on the
        // server reach the stored row without a new download.
        if (durum?.HazirSurum == surum && File.Exists(_servis.PaketYolu(surum)))
        {
            // The row is changed under the service's Kilit, the same lock IndirIcAsync holds when
            // it rewrites the row, so the two writers do not interleave.
            await _servis.Kilit.WaitAsync(ct);
            try
            {
                // The row is read again with tracking, because the earlier read used AsNoTracking
                // and its result cannot be saved.
                var yazilan = await db.GuncellemeDurumlari.SingleAsync(ct);
                yazilan.Notlar = bilgi.Notlar;
                yazilan.Zorunlu = bilgi.Zorunlu;
                yazilan.UygulamaSonTarihi = bilgi.UygulamaSonTarihi;
                await db.SaveChangesAsync(ct);
            }
            finally { _servis.Kilit.Release(); }
            return;
        }

        // İndirme: zorunlu güncelleme gecikmeden; aksi halde yalnızca uygulama son tarihi gelince.
        var sonTarih = teklif.UygulamaSonTarihi;
        // Example: a non-mandatory offer whose deadline is tomorrow is only recorded now, and a
        // later check after the deadline downloads it. With a null deadline it is downloaded only
        // by hand through IndirmeyiBaslat.
        if (teklif.Zorunlu || (sonTarih is not null && _zaman.GetUtcNow() >= sonTarih))
            await IndirAsync(surum, null, ct);
    }

    /// <summary>
    /// Elle "şimdi İNDİR". İlerleme sunucu tarafında tutulur.
    /// </summary>
    /// <remarks>
    /// <paramref name="onaylayan"/> null değilse indirme başarıyla bitince kurulum onayı yazılır.
    /// </remarks>
    public bool IndirmeyiBaslat(string? surumNo, string? onaylayan)
    {
        // Accepts either the current offer's version or a version that is already prepared, still
        // newer than the installed one and present on disk, so a ready package can be confirmed
        // even after the offer has gone.
        var surum = SurumNo.Normallestir(surumNo);
        if (surum is null) return false;
        var durum = _servis.Durum();
        var zatenHazir = durum?.HazirSurum == surum && _servis.YeniMi(durum)
            && File.Exists(_servis.PaketYolu(surum));
        var teklif = _teklif;
        if (!zatenHazir && teklif?.SurumNo != surum) return false;

        // Progress is set before the task starts, so a caller that polls Ilerleme right after this
        // returns sees Indiriliyor. The total size is known only when the offer matches; otherwise
        // it is 0.
        _ilerleme = new IndirmeIlerlemesi(surum, IndirmeAsamasi.Indiriliyor, 0, teklif?.SurumNo == surum ? teklif.Boyut : 0, null);
        // The task runs detached with no cancellation. IndirAsync records its own failures in
        // _ilerleme, and this catch covers anything it throws; true means the download started,
        // not that it succeeded.
        _ = Task.Run(async () =>
        {
            try
            {
                await IndirAsync(surum, onaylayan, CancellationToken.None);
            }
            catch (Exception e)
            {
                _log.LogError("Güncelleme paketi indirilirken beklenmeyen hata ({Tip}).", e.GetType().Name);
                _ilerleme = new IndirmeIlerlemesi(surum, IndirmeAsamasi.Hata, 0, 0, "Beklenmeyen bir hata oluştu. Yeniden deneyin.");
            }
        });
        return true;
    }

    /// <summary>
    /// Paketi indirir, SHA-256 ve imzasını doğrular, paketi kendi klasörüne koyar ve
    /// durumu yazar. Uygulamaz.
    /// </summary>
    /// <param name="onaylayan">
    /// Null değilse yalnız başarıyla hazırlanan paketten sonra onay yazılır; yazılamazsa ilerleme
    /// Hata olarak yayımlanır.
    /// </param>
    public async Task<bool> IndirAsync(string? surumNo, string? onaylayan, CancellationToken ct)
    {
        // Holds the download slot through both the download and the approval write, so a second
        // call waits instead of writing the same .tmp file.
        await _indirmeSira.WaitAsync(ct);
        try
        {
            // A null argument falls back to the current offer's version.
            var hedef = SurumNo.Normallestir(surumNo ?? _teklif?.SurumNo);
            if (hedef is null || !await IndirIcAsync(hedef, ct)) return false;
            // Without an approver, success ends here. With one, a failed approval write makes the
            // whole call fail and is published as Hata.
            if (onaylayan is null) return true;
            if (await _servis.OnaylaAsync(onaylayan, hedef)) return true;
            _ilerleme = new IndirmeIlerlemesi(hedef, IndirmeAsamasi.Hata, 0, 0,
                "Kurulum onayı yazılamadı. Güncelleme sayfasından yeniden deneyin.");
            return false;
        }
        finally { _indirmeSira.Release(); }
    }

    private async Task<bool> IndirIcAsync(string no, CancellationToken ct)
    {
        using var kapsam = _kapsamlar.CreateScope();
        var istemci = kapsam.ServiceProvider.GetRequiredService<MerkezIstemcisi>();
        var db = kapsam.ServiceProvider.GetRequiredService<YerelDbContext>();
        var paket = _servis.PaketYolu(no);
        // If the package is already prepared and on disk, it is reported as Hazir with its real
        // file length and nothing is downloaded.
        var durum = await db.GuncellemeDurumlari.AsNoTracking().SingleOrDefaultAsync(ct);
        if (durum?.HazirSurum == no && File.Exists(paket))
        {
            var mevcut = new FileInfo(paket).Length;
            _ilerleme = new IndirmeIlerlemesi(no, IndirmeAsamasi.Hazir, mevcut, mevcut, null);
            return true;
        }

        // The offer is read once into s, so size, hash and signature stay consistent for the whole
        // download even if a concurrent check replaces _teklif.
        var s = _teklif;
        if (s is null || s.SurumNo != no)
        {
            _ilerleme = new IndirmeIlerlemesi(no, IndirmeAsamasi.Hata, 0, 0,
                "Bu sürümün bilgisi bulunamadı. \"Şimdi denetle\" ile yeniden deneyin.");
            return false;
        }

        Directory.CreateDirectory(_servis.Klasor);

        // The download goes to a .tmp file next to the final path, so a partial file never sits
        // under the package name.
        var gecici = paket + ".tmp";
        try
        {
            _ilerleme = new IndirmeIlerlemesi(no, IndirmeAsamasi.Indiriliyor, 0, s.Boyut, null);
            // The callback replaces the progress with the bytes received so far, against the size
            // the offer declared.
            var sonuc = await istemci.DosyaIndirAsync(
                "/api/v1/surum/" + no + "/paket", gecici, s.Boyut, ct,
                inen => _ilerleme = new IndirmeIlerlemesi(no, IndirmeAsamasi.Indiriliyor, inen, s.Boyut, null));
            if (!sonuc.Basarili)
            {
                _ilerleme = new IndirmeIlerlemesi(no, IndirmeAsamasi.Hata, 0, s.Boyut,
                    "Paket indirilemedi. İnternet bağlantısını denetleyip yeniden deneyin.");
                return false;
            }
            _ilerleme = new IndirmeIlerlemesi(no, IndirmeAsamasi.Dogrulaniyor, s.Boyut, s.Boyut, null);
            // A package that fails verification is deleted, logged and reported, and the progress
            // shows Hata instead of Hazir.
            if (!await PaketDogruMuAsync(gecici, s, ct))
            {
                File.Delete(gecici);
                _log.LogWarning("Güncelleme paketi doğrulanamadı ({Surum}); silindi.", no);
                await _raporlayici.GonderAsync(new PaketImzasiGecersiz("Güncelleme paketi boyut, SHA-256 ya da imza denetimini geçemedi."), "surum-denetimi");
                _ilerleme = new IndirmeIlerlemesi(no, IndirmeAsamasi.Hata, 0, s.Boyut,
                    "İnen paket doğrulanamadı ve silindi. Ürün sahibine bildirin.");
                return false;
            }
            // Doğrulanan paket geçici addan nihai adına taşınır.
            File.Move(gecici, paket, overwrite: true);
        }
        finally
        {
            // Hata/iptal durumunda da .tmp bırakılmamaya çalışılır; silinemezse sıradaki indirme üstüne yazar.
            try { File.Delete(gecici); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        // The previous package path is read from the same row that is about to be overwritten,
        // inside the lock.
        string? eski;
        await _servis.Kilit.WaitAsync(ct);
        try
        {
            var yazilan = await db.GuncellemeDurumlari.SingleOrDefaultAsync(ct);
            eski = yazilan?.PaketYolu;
            // Yeni paket onaysız başlar; eski onay silinir.
            File.Delete(Path.Combine(_servis.Klasor, GuncellemeServisi.OnayDosyasi));
            // On the first download there is no row yet, so one is added; reads use
            // SingleOrDefault, so at most one row is expected.
            yazilan ??= db.GuncellemeDurumlari.Add(new GuncellemeDurumu()).Entity;
            yazilan.HazirSurum = no;
            yazilan.Notlar = s.Notlar;
            yazilan.Zorunlu = s.Zorunlu;
            yazilan.UygulamaSonTarihi = s.UygulamaSonTarihi;
            yazilan.PaketYolu = paket;
            yazilan.Sha256 = s.Sha256;
            // Clearing the approver and the approval time means the new package needs a fresh
            // approval, which IndirAsync writes only after this method returns.
            yazilan.OnaylayanKullanici = null;
            yazilan.OnayZamani = null;
            await db.SaveChangesAsync(ct);
        }
        finally { _servis.Kilit.Release(); }
        // The old package is removed only after the new row is saved, so the stored path never
        // points to a file deleted here.
        TemizleEski(eski, paket);
        _ilerleme = new IndirmeIlerlemesi(no, IndirmeAsamasi.Hazir, s.Boyut, s.Boyut, null);
        return true;
    }

    /// <summary>Uygulama güncellemesinden sonra kalan sonucu Merkez'e iletir.</summary>
    internal async Task SonucuBildirAsync(MerkezIstemcisi istemci, CancellationToken ct)
    {
        var dosya = Path.Combine(_servis.Klasor, GuncelleyiciSozlesmesi.SonucDosyasi);
        if (!File.Exists(dosya)) return;
        GuncellemeSonucu? sonuc;
        // A result file that cannot be parsed, or that holds JSON null, is deleted instead of
        // retried, because reading it again would fail the same way.
        try { sonuc = JsonSerializer.Deserialize<GuncellemeSonucu>(await File.ReadAllTextAsync(dosya, ct), GuncelleyiciSozlesmesi.Json); }
        catch (JsonException) { sonuc = null; }
        if (sonuc is null)
        {
            _log.LogWarning("Güncelleme sonucu okunamadı; dosya silindi.");
            File.Delete(dosya);
            return;
        }

        var yanit = await istemci.GonderAsync<object>(HttpMethod.Post, "/api/v1/surum/rapor",
            new GuncellemeRaporuIstegi(sonuc.EskiSurum, sonuc.YeniSurum, sonuc.Basarili, sonuc.HataMesaji), ct);
        // Success and HTTP 400 both delete the file. Any other failure, such as a network error or
        // a server error, keeps it for the polling loop or the next check.
        if (yanit.Basarili || yanit.Durum == HttpStatusCode.BadRequest)
        {
            // 400: Merkez raporu reddetti; yeniden göndermek sonuç vermez, dosya silinir.
            if (!yanit.Basarili) _log.LogWarning("Merkez güncelleme sonucunu reddetti (HTTP 400); dosya silindi.");
            File.Delete(dosya);
        }
        else
        {
            // Merkez geçici olarak ulaşılamıyorsa dosya kalır; sonra yeniden denenir.
            _log.LogWarning("Güncelleme sonucu Merkez'e bildirilemedi; sonra yeniden denenecek.");
        }
    }

    /// <summary>
    /// Paketin boyutu ya da SHA-256'sı Merkez'in bildirdiği değerle eşleşmiyorsa ya da imzası
    /// geçersizse paket kabul edilmez.
    /// </summary>
    private async Task<bool> PaketDogruMuAsync(string dosya, SurumTeklifi s, CancellationToken ct)
    {
        await using var akis = new FileStream(dosya, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Size is checked first because it is cheap, and a wrong size already rules out a match.
        if (akis.Length != s.Boyut) return false;
        // Convert.ToHexString gives uppercase hex, so it is compared ignoring case with the
        // lowercased expected hash.
        var hash = Convert.ToHexString(await SHA256.HashDataAsync(akis, ct));
        if (!string.Equals(hash, s.Sha256, StringComparison.OrdinalIgnoreCase)) return false;
        // Hashing read the stream to its end, so it is rewound before the signature check reads it
        // again.
        akis.Position = 0;
        return _dogrulayici.DogrulaAkis(akis, s.Imza);
    }

    /// <summary>
    /// Deletes the old package only if it differs from the new one, lies directly in the update
    /// folder after full-path resolution, and ends in .zip; an old path in another folder, for
    /// example, is left alone. Failures are logged, not thrown, because the new package is already
    /// recorded.
    /// </summary>
    private void TemizleEski(string? eskiPaket, string yeniPaket)
    {
        try
        {
            // Yalnız güncelleme klasöründeki eski .zip paketi silinir.
            if (eskiPaket is not null
                && !string.Equals(eskiPaket, yeniPaket, StringComparison.OrdinalIgnoreCase)
                && string.Equals(Path.GetDirectoryName(Path.GetFullPath(eskiPaket)), Path.GetFullPath(_servis.Klasor), StringComparison.OrdinalIgnoreCase)
                && eskiPaket.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                File.Delete(eskiPaket);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _log.LogWarning("Eski güncelleme dosyaları silinemedi ({Tip}).", e.GetType().Name);
        }
    }
}
