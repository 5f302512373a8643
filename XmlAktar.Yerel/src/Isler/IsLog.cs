/*
 * Helpers for background jobs tied to a CalismaAlani. Baslat wraps the job body so the area's
 * SurenIsId is set once the job starts and cleared under the area's lock however the job ends.
 * LogYazAsync writes one operation-log entry per processed row through IslemLogcusu and records
 * failures in the application log instead of throwing. IsLogSatiri carries the per-row data it
 * needs.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using XmlAktar.Cekirdek.Faturalar;
using XmlAktar.Yerel.Calisma;
using XmlAktar.Yerel.Log;

namespace XmlAktar.Yerel.Isler;

/// <summary>
/// Bir işlenmiş satırın log kaydına verilecek özeti.
/// </summary>
public sealed record IsLogSatiri(string FaturaNo,
    string Aciklama,
    Yon Yon,
    string DosyaAdi);

/// <summary>
/// <see cref="ArkaPlanIsleri.Baslat"/> + ortak kapanış/log yazımı.
/// </summary>
public static class AlanIsleri
{
    /// <summary>
    /// İşi başlatır ve alanın süren iş kimliğini kurar; iş bitince (başarı, hata ya da iptal) kimlik alanın kilidi
    /// altında temizlenir.
    /// </summary>
    public static string Baslat(ArkaPlanIsleri isler,
        CalismaAlani alan,
        int kullanici,
        string tur,
        int toplam,
        Func<IProgress<int>,
        Task<(string Ozet, object? Veri)>> govde)
    {
        // The wrapper's finally block runs after success, an exception or cancellation, so the
        // area never keeps a finished job's id.
        string isId = isler.Baslat(kullanici, tur, toplam, async ilerleme =>
        {
            try
            {
                return await govde(ilerleme).ConfigureAwait(false);
            }
            finally
            {
                // Kilit is a lock the clear shares with other code that holds it, and it is always
                // released in the inner finally.
                await alan.Kilit.WaitAsync().ConfigureAwait(false);
                try
                {
                    alan.SurenIsId = null;
                }
                finally
                {
                    alan.Kilit.Release();
                }
            }
        });
        // The id exists only after isler.Baslat returns, so it is stored here and also returned to
        // the caller.
        alan.SurenIsId = isId;
        return isId;
    }

    /// <summary>
    /// Her satır için bir işlem logu yazar; yazılamayan kayıt uygulama loguna düşülür, aktarım sonucunu etkilemez.
    /// </summary>
    public static async Task LogYazAsync(IServiceProvider kapsam,
        IslemLogcusu logcu,
        int kullanici,
        string firma,
        int yil,
        IEnumerable<IsLogSatiri> satirlar)
    {
        foreach (IsLogSatiri s in satirlar)
        {
            // Cancellation is not caught, so it stops the loop and propagates. Any other failure
            // affects only its own row, and the remaining rows are still written.
            try
            {
                // Yon.Alis is written as "Alış" and every other value as "Satış".
                await logcu.YazAsync(kullanici,
                    firma,
                    yil,
                    s.FaturaNo,
                    s.Aciklama,
                    s.Yon == Yon.Alis ? "Alış" : "Satış",
                    s.DosyaAdi).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // The logger is looked up only when a write fails. With no ILoggerFactory
                // registered, the error is dropped silently.
                ILogger? log = kapsam.GetService<ILoggerFactory>()
                    ?.CreateLogger(typeof(AlanIsleri).FullName!);
                log?.LogError(ex,
                    "İşlem logu yazılamadı (fatura {FaturaNo}); aktarım sonucu etkilenmedi.",
                    s.FaturaNo);
            }
        }
    }
}
