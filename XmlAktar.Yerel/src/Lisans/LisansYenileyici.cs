/*
 * Renews the licence by posting this machine's hash and the installed version to the central
 * server, once at start and then on every tick of a PeriodicTimer driven by the injected
 * TimeProvider. Each outcome is stored in LisansSorguKaydi with the time of the answer:
 * unreachable, active on another machine, rejected with 401, accepted with a valid signature,
 * accepted with a bad signature, or any other refusal. Only a document whose signature verifies is
 * written to LisansDeposu. YenileAsync is public and guarded by a one-slot semaphore, so a direct
 * call and the timer loop never renew at the same time.
 */
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using XmlAktar.Sozlesme.Api;
using XmlAktar.Sozlesme.Imza;
using XmlAktar.Sozlesme.Lisans;
using XmlAktar.Yerel.Merkez;
using XmlAktar.Yerel.Raporlar;

namespace XmlAktar.Yerel.Lisans;

/// <summary>
/// Lisansı açılışta ve ardından belirli aralıklarla merkezden yeniler. Son sorgu
/// sonucu <see cref="LisansSorguKaydi"/> ile saklanır.
/// Merkezden 401 gelmesi (etkin olmayan cihaz) iptal bilgisidir.
/// </summary>
public sealed class LisansYenileyici(
    IServiceScopeFactory kapsamlar,
    LisansDeposu depo,
    ImzaDogrulayici dogrulayici,
    LisansSorguKaydi kayit,
    TimeProvider zaman,
    IOptions<YerelAyarlari> ayarlar,
    ILogger<LisansYenileyici> log,
    HataRaporlayici raporlayici) : BackgroundService
{
    /// <summary>
    /// One slot, so a second YenileAsync caller waits until the running renewal releases it.
    /// </summary>
    private readonly SemaphoreSlim _sira = new(1, 1);

    /// <summary>Merkezden 401 (bu makinede bu anahtar etkin değil / iptal) gelirse arayüze dönen ortak kısa mesaj.</summary>
    public const string IptalMesaji = "Bu bilgisayarın lisansı iptal edilmiş. Lisans anahtarıyla yeniden etkinleştirin.";

    protected override async Task ExecuteAsync(CancellationToken durdur)
    {
        // Hands control back to the host at once, so the first network round trip does not hold up
        // the start of other hosted services.
        await Task.Yield();
        if (!ayarlar.Value.LisansYenileyiciEtkin)
            return;

        // Values below one are raised to one hour, so a setting of 0 still gives a one-hour
        // period; a setting of 6 gives six hours.
        var sure = TimeSpan.FromHours(Math.Max(1, ayarlar.Value.LisansSorguSaat));
        using var sayac = new PeriodicTimer(sure, zaman);
        // do/while renews once immediately, before the first wait, and then once per tick.
        do
        {
            // Only cancellation caused by the host's stop token ends the loop; any other
            // exception, including a cancellation from elsewhere, is logged and the loop goes on
            // to the next tick.
            try
            {
                await YenileAsync(durdur);
            }
            catch (OperationCanceledException) when (durdur.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                // Only the exception type name is logged.
                log.LogError("Lisans yenilenirken beklenmeyen hata ({Tip}).", ex.GetType().Name);
            }
        }
        while (await SonrakiAsync(sayac, durdur));
    }

    /// <summary>
    /// Bir sonraki periyodu bekler; iptal edilirse döngünün bitmesi için false döner.
    /// </summary>
    private static async Task<bool> SonrakiAsync(PeriodicTimer sayac, CancellationToken durdur)
    {
        try
        {
            // Returns false when the timer is disposed; a cancelled wait throws and is turned into
            // false below, so the loop ends without an exception.
            return await sayac.WaitForNextTickAsync(durdur);
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }

    public async Task YenileAsync(CancellationToken ct)
    {
        // Acquired before the try, so a cancelled wait never reaches the finally and never
        // releases a slot it did not take.
        await _sira.WaitAsync(ct);
        try
        {
            // A fresh scope per renewal lets this long-lived service use scoped services; the
            // scope and what it created are disposed when the call returns.
            using var kapsam = kapsamlar.CreateScope();
            var istemci = kapsam.ServiceProvider.GetRequiredService<MerkezIstemcisi>();
            var istek = new LisansIstegi(MakineKimligi.Hesapla(), MerkezAnahtari.KuruluSurum());

            var yanit = await istemci.GonderAsync<ImzaliBelge>(HttpMethod.Post, "/api/v1/lisans", istek, ct);
            var simdi = zaman.GetUtcNow();

            // In every early-return branch the stored licence is left as it was; only the query
            // record changes.
            if (yanit.Ulasilamadi)
            {
                kayit.Kaydet(simdi, yanit.Mesaj ?? "Merkezi Sunucuya ulaşılamadı.");
                return;
            }

            // Only a 409 with this exact error code is reported as active elsewhere, with the flag
            // set to true; any other 409 falls through to the general refusal branch.
            if (yanit.Durum == HttpStatusCode.Conflict && yanit.HataKodu == "BaskaBilgisayardaEtkin")
            {
                kayit.Kaydet(simdi,
                    "Lisans başka bir bilgisayarda etkin. Ürün sahibiyle görüşün.", true);
                return;
            }

            if (yanit.Durum == HttpStatusCode.Unauthorized)
            {
                log.LogWarning("Merkez bu bilgisayarın cihaz anahtarını reddetti (HTTP 401).");
                kayit.Kaydet(simdi, IptalMesaji);
                return;
            }

            var belge = yanit.Veri;
            // The signature is checked before depo.Yaz, so an unverified document is never stored.
            if (yanit.Basarili && belge != null && dogrulayici.BelgeyiDogrula(belge, out _))
            {
                depo.Yaz(belge);
                kayit.Kaydet(simdi, "Lisans yenilendi.", false);
            }
            else if (yanit.Basarili)
            {
                // The response succeeded but the body was missing or failed verification: nothing
                // is written and an error report tagged "lisans-yenileme" is sent.
                log.LogWarning("Merkezden gelen lisans belgesinin imzası doğrulanamadı; belge yazılmadı.");
                await raporlayici.GonderAsync(
                    new InvalidDataException("Merkezden gelen lisans belgesinin imzası doğrulanamadı."),
                    "lisans-yenileme");
                kayit.Kaydet(simdi, "Merkezden gelen lisans belgesi doğrulanamadı.");
            }
            else
            {
                // The status is cast to int? so that a missing status prints as an empty value.
                log.LogWarning("Merkez lisans isteğini reddetti (HTTP {Durum}).", (int?)yanit.Durum);
                kayit.Kaydet(simdi,
                    $"Merkezi Sunucu isteği kabul etmedi (HTTP {(int?)yanit.Durum}). Lisans ekranından durumu kontrol edin.");
            }
        }
        finally
        {
            // Released in finally so that an exception or a cancellation after the slot was taken
            // cannot leave it held and block every later renewal.
            _sira.Release();
        }
    }
}
