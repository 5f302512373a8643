/*
 * Applies a downloaded update package to the program folder and restores the backed-up program and
 * data when anything goes wrong. DenetleVeUygulaAsync polls the local service through IYerelServis
 * and only proceeds when the service asks for an update. The private helpers verify and unpack the
 * package, back up, swap files, wait for the new version to be reported, and roll back. The file
 * uygulaniyor.json marks an unfinished apply, so YaridaKalaniToparlaAsync restores the backup at
 * startup whenever it finds that file. Outcomes are written through Bitir to sonuc.json and
 * guncelleyici.json, and progress goes to the maintenance page.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using XmlAktar.Sozlesme;
using XmlAktar.Sozlesme.Guncelleme;

namespace XmlAktar.Guncelleyici;

/// <summary>
/// Paketi alınmış bir güncellemeyi uygular; başarısızlıkta önceki sürüme döner.
/// </summary>
public sealed partial class Uygulayici(IYerelServis yerel, IBakimSayfasi bakim, IOptions<GuncelleyiciAyarlari> ayarlar, TimeProvider zaman, ILogger<Uygulayici> log)
{
    /// <summary>Güncelleme paketinde bulunması gereken ana program.</summary>
    public const string AnaProgram = "XmlAktar.Yerel.exe";

    /// <summary>
    /// Its presence marks an unfinished apply; GeriDonAsync and Temizle delete it, and
    /// YaridaKalaniToparlaAsync rolls back whenever it exists.
    /// </summary>
    private const string SurenIslemDosyasi = "uygulaniyor.json";

    /// <summary>
    /// These top-level names are never removed or copied during a swap. Per KorunanMi, a trailing
    /// '*' means a prefix, so unins000.exe matches, while guncelleyici must match the whole name,
    /// ignoring case.
    /// </summary>
    private static readonly string[] Korunanlar = ["guncelleyici", "unins*"];

    private GuncelleyiciAyarlari Ayar => ayarlar.Value;

    private string Klasor => Ayar.GuncellemeKlasoru;
    private string YedekProgram => Path.Combine(Klasor, GuncelleyiciSozlesmesi.YedekKlasoru, "program");
    private string YedekVeri => Path.Combine(Klasor, GuncelleyiciSozlesmesi.YedekKlasoru, "veri");
    private string Acilan => Path.Combine(Klasor, "acilan");

    /// <summary>
    /// Son güncelleme durumunu dosyadan okur. Dosya yoksa ya da bozuksa boş durum döner.
    /// </summary>
    public GuncelleyiciDurumu DurumOku()
    {
        // A missing file, invalid JSON or a JSON null all give the empty state; other read errors
        // still propagate.
        string dosya = Path.Combine(Klasor, GuncelleyiciSozlesmesi.DurumDosyasi);
        try
        {
            return File.Exists(dosya)
                ? JsonSerializer.Deserialize<GuncelleyiciDurumu>(File.ReadAllText(dosya), GuncelleyiciSozlesmesi.Json)
                  ?? new GuncelleyiciDurumu(null, null)
                : new GuncelleyiciDurumu(null, null);
        }
        catch (JsonException)
        {
            return new GuncelleyiciDurumu(null, null);
        }
    }

    /// <summary>
    /// Bekleyen paket varsa uygular. Uygulanacak bir şey yoksa ya da aynı
    /// sürüm daha önce başarısız olduysa <c>null</c> döner.
    /// </summary>
    public async Task<GuncellemeSonucu?> DenetleVeUygulaAsync(CancellationToken ct)
    {
        YerelDurum? durum = await yerel.DurumAsync(ct);
        // Skips when the service is unreachable (null), has not asked for an update, or reports an
        // active job.
        if (durum is null || !durum.Uygulanmali || durum.AktifIs)
        {
            return null;
        }

        string? eski = SurumNo.Normallestir(durum.Surum);
        string? yeni = SurumNo.Normallestir(durum.HazirSurum);
        if (eski is null || yeni is null || string.IsNullOrEmpty(durum.Sha256))
        {
            return null;
        }

        // A version that Bitir recorded as failed is not retried on every check; a later result
        // for another version rewrites guncelleyici.json and lifts the block.
        if (DurumOku().BasarisizSurum == yeni)
        {
            return null;
        }

        return await UygulaAsync(eski, yeni, durum.Sha256, ct);
    }

    /// <summary>
    /// Açılışta: yarıda kalmış bir uygulama varsa önceki sürüme döndürür.
    /// </summary>
    public async Task<GuncellemeSonucu?> YaridaKalaniToparlaAsync(CancellationToken ct)
    {
        string iz = Path.Combine(Klasor, SurenIslemDosyasi);
        if (!File.Exists(iz))
        {
            return null;
        }

        SurenIslem? islem;
        try
        {
            islem = JsonSerializer.Deserialize<SurenIslem>(File.ReadAllText(iz), GuncelleyiciSozlesmesi.Json);
        }
        catch (JsonException)
        {
            // A corrupt trace still triggers the rollback below; only the result record is
            // skipped, because its versions are unknown.
            islem = null;
        }

        log.LogWarning("Yarıda kalmış güncelleme bulundu; önceki sürüme dönülüyor.");
        // GeriDonAsync stops the service again and restarts it in its finally block, whether or
        // not the restore works.
        await yerel.DurdurAsync(ct);
        await GeriDonAsync(Ayar.ProgramKlasoru(), ct);

        // GeriDonAsync deletes the trace only when the restore worked, so a failed restore is
        // retried at the next start.
        if (islem is null)
        {
            SilIlerleme();
            return null;
        }

        // programDegisti is true because the interrupted run may already have replaced program
        // files.
        return Bitir(islem.EskiSurum, islem.YeniSurum, basarili: false, "Güncelleme yarıda kaldı; önceki sürüme dönüldü.", true);
    }

    /// <summary>Paketi doğrular ve <c>acilan</c> klasörüne koyar.</summary>
    private string? PaketiHazirla(string yeni, string sha256)
    {
        // A null return means the package was verified and unpacked; any string is the error
        // message to record.
        string paket = Path.Combine(Klasor, yeni + ".zip");
        if (!File.Exists(paket))
        {
            return "Güncelleme paketi bulunamadı.";
        }

        using (FileStream akis = File.OpenRead(paket))
        {
            // Convert.ToHexString yields uppercase hex, so case is ignored; the stream is closed
            // before extraction reopens the file.
            if (!string.Equals(Convert.ToHexString(SHA256.HashData(akis)), sha256, StringComparison.OrdinalIgnoreCase))
            {
                return "Güncelleme paketinin özeti tutmuyor.";
            }
        }

        // Cleared first because ExtractToDirectory without overwrite fails if a target file
        // already exists.
        SilKlasor(Acilan);
        try
        {
            ZipFile.ExtractToDirectory(paket, Acilan);
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            SilKlasor(Acilan);
            return "Güncelleme paketi açılamadı.";
        }

        // The main program must be at the archive root, not in a subfolder.
        if (!File.Exists(Path.Combine(Acilan, AnaProgram)))
        {
            SilKlasor(Acilan);
            return "Güncelleme paketinde program dosyası yok.";
        }

        return null;
    }

    /// <summary>Program klasörünü ve veri dosyalarını yedekler.</summary>
    private void Yedekle(string program)
    {
        SilKlasor(YedekProgram);
        SilKlasor(YedekVeri);

        KopyalaKlasor(program, YedekProgram, korunanlariAtla: true);
        Directory.CreateDirectory(YedekVeri);
        // Data files are copied flat by name; a missing data folder leaves the backup folder
        // empty.
        foreach (string veri in VeriDosyalari(Ayar.VeriKlasoru))
        {
            File.Copy(veri, Path.Combine(YedekVeri, Path.GetFileName(veri)), overwrite: true);
        }
    }

    /// <summary>Önceki sürümü geri koyar ve hizmeti açar.</summary>
    private async Task GeriDonAsync(string program, CancellationToken ct)
    {
        try
        {
            await yerel.DurdurAsync(ct);

            // Without a program backup the data is not restored either, yet the trace below is
            // still deleted.
            if (Directory.Exists(YedekProgram))
            {
                ProgramiDegistir(YedekProgram, program);

                if (Directory.Exists(YedekVeri))
                {
                    // Existing database files are deleted first, so a -wal or -shm file absent
                    // from the backup does not stay beside the restored database.
                    foreach (string dosya in VeriDosyalari(Ayar.VeriKlasoru))
                    {
                        File.Delete(dosya);
                    }
                    foreach (string yedek in Directory.GetFiles(YedekVeri))
                    {
                        File.Copy(yedek, Path.Combine(Ayar.VeriKlasoru, Path.GetFileName(yedek)), overwrite: true);
                    }
                }
            }
            else
            {
                log.LogError("Yedek bulunamadı; program dosyaları geri konamadı.");
            }

            // Reached only when program and data were restored without an IO or access error.
            File.Delete(Path.Combine(Klasor, SurenIslemDosyasi));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // İz dosyası silinmediği için güncelleyici yeniden açılınca tekrar dener.
            log.LogError("Yedek geri konamadı ({Tip}); Güncelleyici yeniden açılınca tekrar denenecek.", ex.GetType().Name);
            return;
        }
        finally
        {
            // Runs on every path, including the early return; BaslatAsync only acts when the
            // service is stopped.
            await yerel.BaslatAsync(ct);
        }
    }

    /// <summary>
    /// Ayarlanan süre içinde yerel sistem yeni sürümü bildirirse sağlıklıdır.
    /// </summary>
    private async Task<bool> SaglikliMiAsync(string yeni, CancellationToken ct)
    {
        // Example: SaglikSuresiSn 30 gives about 15 polls two seconds apart; zero or a negative
        // value returns false without polling.
        DateTimeOffset son = zaman.GetUtcNow().AddSeconds(Ayar.SaglikSuresiSn);
        while (zaman.GetUtcNow() < son)
        {
            YerelDurum? durum = await yerel.DurumAsync(ct);
            if (durum is not null && SurumNo.Normallestir(durum.Surum) == yeni)
            {
                return true;
            }

            // The delay uses the same TimeProvider as the deadline; cancellation throws out of the
            // loop.
            await Task.Delay(TimeSpan.FromSeconds(2), zaman, ct);
        }

        return false;
    }

    /// <summary>
    /// Removes the trace, the unpacked folder, the package and onay.json; only the last two have
    /// their IO or access errors logged instead of thrown.
    /// </summary>
    private void Temizle(string yeni)
    {
        File.Delete(Path.Combine(Klasor, SurenIslemDosyasi));
        SilKlasor(Acilan);
        foreach (string dosya in new[] { yeni + ".zip", "onay.json" })
        {
            try
            {
                File.Delete(Path.Combine(Klasor, dosya));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                log.LogWarning("{Dosya} silinemedi.", dosya);
            }
        }
    }

    /// <summary>
    /// guncelleyici.json gets yeni as the failed version on failure and null on success, which
    /// DurumOku feeds back to the retry check in DenetleVeUygulaAsync.
    /// </summary>
    private GuncellemeSonucu Bitir(string eski, string yeni, bool basarili, string? hata, bool programDegisti)
    {
        if (!basarili)
        {
            SilKlasor(Acilan);
        }

        GuncellemeSonucu sonuc = new(eski, yeni, basarili, hata, zaman.GetUtcNow());
        YazJson(Path.Combine(Klasor, GuncelleyiciSozlesmesi.SonucDosyasi), sonuc);

        YazJson(Path.Combine(Klasor, GuncelleyiciSozlesmesi.DurumDosyasi),
            new GuncelleyiciDurumu(basarili ? null : yeni, zaman.GetUtcNow()));
        SilIlerleme();

        if (basarili)
        {
            log.LogInformation("Güncelleme tamamlandı: {Eski} → {Yeni}.", eski, yeni);
        }
        else
        {
            log.LogError("Güncelleme başarısız ({Yeni}): {Hata} Program değişti mi: {Degisti}.", yeni, hata, programDegisti);
        }

        return sonuc;
    }

    private void Ilerle(string eski, string yeni, string mesaj)
    {
        // The page is updated first; a failed file write is only logged, so it does not stop the
        // update.
        GuncelleyiciIlerlemesi ilerleme = new(eski, yeni, mesaj, zaman.GetUtcNow());
        bakim.Ilerleme(ilerleme);
        try
        {
            YazJson(Path.Combine(Klasor, GuncelleyiciSozlesmesi.IlerlemeDosyasi), ilerleme);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            log.LogWarning("İlerleme yazılamadı ({Tip}).", ex.GetType().Name);
        }
    }

    private void SilIlerleme()
    {
        try
        {
            File.Delete(Path.Combine(Klasor, GuncelleyiciSozlesmesi.IlerlemeDosyasi));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            log.LogWarning("İlerleme dosyası silinemedi ({Tip}).", ex.GetType().Name);
        }
    }

    /// <summary>
    /// Program dosyalarını değiştirir; korunanlara dokunmaz.
    /// </summary>
    internal static void ProgramiDegistir(string kaynak, string hedef)
    {
        // Only unprotected top-level entries are deleted, so the updater folder and uninstaller
        // files stay in place.
        Directory.CreateDirectory(hedef);
        foreach (string dosya in Directory.GetFiles(hedef))
        {
            if (!KorunanMi(Path.GetFileName(dosya)))
            {
                SilDosya(dosya);
            }
        }
        foreach (string klasor in Directory.GetDirectories(hedef))
        {
            if (!KorunanMi(Path.GetFileName(klasor)))
            {
                Directory.Delete(klasor, recursive: true);
            }
        }

        KopyalaKlasor(kaynak, hedef, korunanlariAtla: true);
    }

    /// <summary>Kaldırıcı dosyaları (<c>unins*</c>) ve <c>guncelleyici</c> korunur.</summary>
    internal static bool KorunanMi(string ad) => Korunanlar.Any(k => k.EndsWith('*')
        ? ad.StartsWith(k[..^1], StringComparison.OrdinalIgnoreCase)
        : string.Equals(ad, k, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The protected-name filter applies only at the top level; nested calls pass false, so deeper
    /// folders are copied whole.
    /// </summary>
    private static void KopyalaKlasor(string kaynak, string hedef, bool korunanlariAtla)
    {
        Directory.CreateDirectory(hedef);
        foreach (string dosya in Directory.GetFiles(kaynak))
        {
            string ad = Path.GetFileName(dosya);
            if (!korunanlariAtla || !KorunanMi(ad))
            {
                File.Copy(dosya, Path.Combine(hedef, ad), overwrite: true);
            }
        }

        foreach (string klasor in Directory.GetDirectories(kaynak))
        {
            string ad = Path.GetFileName(klasor);
            if (!korunanlariAtla || !KorunanMi(ad))
            {
                KopyalaKlasor(klasor, Path.Combine(hedef, ad), korunanlariAtla: false);
            }
        }
    }

    /// <summary>
    /// Veritabanı dosyası ve SQLite'ın yan dosyaları (<c>-wal</c>, <c>-shm</c>).
    /// </summary>
    private static IEnumerable<string> VeriDosyalari(string veriKlasoru) =>
        Directory.Exists(veriKlasoru)
            ? Directory.GetFiles(veriKlasoru, "yerel.db*")
            : [];

    private static void SilDosya(string dosya)
    {
        // Windows salt-okunur dosyayı silemez.
        File.SetAttributes(dosya, FileAttributes.Normal);
        File.Delete(dosya);
    }

    private static void SilKlasor(string klasor)
    {
        if (Directory.Exists(klasor))
        {
            Directory.Delete(klasor, recursive: true);
        }
    }

    private static void YazJson<T>(string yol, T deger)
    {
        // Writing to a temporary file and then moving it means a crash mid-write leaves the
        // previous file intact rather than a truncated one.
        Directory.CreateDirectory(Path.GetDirectoryName(yol)!);
        string gecici = yol + ".tmp";
        File.WriteAllText(gecici, JsonSerializer.Serialize(deger, GuncelleyiciSozlesmesi.Json));
        File.Move(gecici, yol, overwrite: true);
    }
}
