/*
 * The apply step of Uygulayici: verifies and unpacks the package, stops the service, opens the
 * maintenance page on its port, backs up program and data, writes the trace, swaps the program,
 * closes the page, starts the service and waits for it to report the new version. On success it
 * cleans up; when the swap or the health check fails it rolls back. Every outcome goes to Bitir.
 */
using XmlAktar.Sozlesme.Guncelleme;

namespace XmlAktar.Guncelleyici;

public sealed partial class Uygulayici
{
    /// <summary>Hazırlanan paketi uygular; <paramref name="eski"/> kurulu, <paramref name="yeni"/> paketteki sürümdür.</summary>
    private async Task<GuncellemeSonucu> UygulaAsync(string eski, string yeni, string sha256, CancellationToken ct)
    {
        Ilerle(eski, yeni, "Güncelleme paketi doğrulanıyor.");
        string? hata = PaketiHazirla(yeni, sha256);
        if (hata is not null)
        {
            return Bitir(eski, yeni, basarili: false, hata, programDegisti: false);
        }

        Ilerle(eski, yeni, "Hizmet durduruluyor.");
        if (!await yerel.DurdurAsync(ct))
        {
            await yerel.BaslatAsync(ct);
            return Bitir(eski, yeni, basarili: false, "Hizmet durdurulamadı.", programDegisti: false);
        }

        bakim.Baslat(yerel.Port);
        string program = Ayar.ProgramKlasoru();
        bool programDegisti = false;
        try
        {
            Ilerle(eski, yeni, "Yedek alınıyor.");
            Yedekle(program);
            // The trace is written only once the backup is whole, so a restart rolls back from it.
            YazJson(Path.Combine(Klasor, SurenIslemDosyasi), new SurenIslem(eski, yeni));
            Ilerle(eski, yeni, "Program dosyaları değiştiriliyor.");
            programDegisti = true;
            ProgramiDegistir(Acilan, program);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            log.LogError("Dosyalar değiştirilemedi ({Tip}).", ex.GetType().Name);
            bakim.Durdur();
            if (programDegisti)
            {
                await GeriDonAsync(program, ct);
            }
            else
            {
                await yerel.BaslatAsync(ct);
            }
            return Bitir(eski, yeni, basarili: false, programDegisti
                ? "Program dosyaları değiştirilemedi; önceki sürüme dönüldü."
                : "Yedek alınamadı; program değiştirilmedi.", programDegisti);
        }

        bakim.Durdur();
        Ilerle(eski, yeni, "Yeni sürüm başlatılıyor.");
        await yerel.BaslatAsync(ct);

        if (await SaglikliMiAsync(yeni, ct))
        {
            Temizle(yeni);
            return Bitir(eski, yeni, basarili: true, null, programDegisti: true);
        }

        await GeriDonAsync(program, ct);
        return Bitir(eski, yeni, basarili: false, "Yeni sürüm açılmadı; önceki sürüme dönüldü.", programDegisti: true);
    }
}
