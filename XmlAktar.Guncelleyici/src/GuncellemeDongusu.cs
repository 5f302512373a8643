/*
 * Runs the updater's main loop as a hosted service. It first has Uygulayici finish any half-done
 * update, then repeatedly calls DenetleVeUygulaAsync and waits out the check interval. During the
 * wait it polls the approval file's last write time every two seconds and cuts the wait short on
 * any change.
 */
using Microsoft.Extensions.Options;

namespace XmlAktar.Guncelleyici;

/// <summary>Hizmetin ana döngüsü: yarıda kalan güncellemeyi toparlar, sonra periyodik olarak denetler ve uygular.</summary>
public sealed class GuncellemeDongusu : BackgroundService
{
    /// <summary>Onay dosyasının adı; değişimi denetimi erkene alır.</summary>
    private const string OnayDosyasi = "onay.json";

    /// <summary>Denetimler arasında onay dosyasına bakma aralığı.</summary>
    private static readonly TimeSpan OnayBakmaAraligi = TimeSpan.FromSeconds(2);

    private readonly Uygulayici _uygulayici;
    private readonly IOptions<GuncelleyiciAyarlari> _ayarlar;
    private readonly ILogger<GuncellemeDongusu> _log;

    public GuncellemeDongusu(Uygulayici uygulayici, IOptions<GuncelleyiciAyarlari> ayarlar, ILogger<GuncellemeDongusu> log)
    {
        _uygulayici = uygulayici;
        _ayarlar = ayarlar;
        _log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken durdur)
    {
        // Runs once, before the first check. A failure is logged and the loop still starts, but
        // cancellation propagates and ends ExecuteAsync.
        try { await _uygulayici.YaridaKalaniToparlaAsync(durdur); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { _log.LogError(ex, "Yarıda kalan güncelleme toparlanamadı."); }

        // Denetim aralığı uzunken onay dosyası değişirse denetim beklemeden yapılır.
        var aralik = TimeSpan.FromSeconds(Math.Max(10, _ayarlar.Value.DenetimAraligiSn));
        var onay = Path.Combine(_ayarlar.Value.GuncellemeKlasoru, OnayDosyasi);
        // The baseline is taken before the loop, so a file already present does not trigger an
        // early check.
        DateTime? sonOnay = DegisimZamani(onay);

        while (!durdur.IsCancellationRequested)
        {
            // Only a cancellation caused by the stop token ends the loop. Any other exception,
            // including other cancellations, is logged and the next cycle runs.
            try { await _uygulayici.DenetleVeUygulaAsync(durdur); }
            catch (OperationCanceledException) when (durdur.IsCancellationRequested) { break; }
            catch (Exception ex) { _log.LogError(ex, "Güncelleme denetimi başarısız."); }

            // Aralık dolana ya da onay dosyası değişene dek bekle.
            try
            {
                // With DenetimAraligiSn at 5, the Math.Max clamp makes aralik 10 seconds, so the
                // file is polled about five times.
                var bitis = DateTime.UtcNow + aralik;
                while (DateTime.UtcNow < bitis)
                {
                    await Task.Delay(OnayBakmaAraligi, durdur);
                    var degisim = DegisimZamani(onay);
                    // The file appearing (null to a time) or being deleted (a time to null) also
                    // counts, and the new value becomes the baseline.
                    if (degisim != sonOnay) { sonOnay = degisim; break; }
                }
            }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>Onay dosyasının son yazma zamanı; dosya yoksa `null`.</summary>
    private static DateTime? DegisimZamani(string yol)
        => File.Exists(yol) ? File.GetLastWriteTimeUtc(yol) : null;
}
