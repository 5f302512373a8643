/*
 * Runs the licence release as a standalone command, without starting the service. Configuration is
 * read through a host builder only to get the data folder and the default server address. The
 * command then opens the existing local SQLite file, refuses to run if migrations are pending, and
 * sends a release request carrying the decrypted device key. It clears the key and office columns
 * and deletes lisans.json whether or not that request succeeded. The exit code reports the
 * outcome.
 */
using System.Net;
using System.Runtime.Versioning;
using System.Text;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using XmlAktar.Yerel.Guvenlik;
using XmlAktar.Yerel.Veri;

namespace XmlAktar.Yerel.Lisans;

/// <summary>
/// Komut satırından çalışan lisans bırakma komutu: bu bilgisayardaki lisansı
/// Merkez'e bildirir ve yerel lisans bilgilerini (buro_ayari, lisans.json) siler.
/// Şema burada güncellenmez; eksik migration varsa işlem yapılmadan çıkılır.
/// Çıkış kodları: 0 tamam, 2 veritabanı hatası, 3 Merkez'e bildirilemedi.
/// </summary>
[SupportedOSPlatform("windows")]
public static class LisansBirakici
{
    public const string Komut = "lisans-birak";

    /// <summary>
    /// A hanging server fails the notification after 15 seconds instead of blocking the command.
    /// </summary>
    private static readonly TimeSpan ZamanAsimi = TimeSpan.FromSeconds(15);

    public const int Tamam = 0;
    public const int VeritabaniHatasi = 2;
    public const int MerkezeBildirilemedi = 3;

    /// <summary>İlk argüman bu komutsa true.</summary>
    public static bool KomutMu(string[] args) =>
        args.Length > 0 && string.Equals(args[0], Komut, StringComparison.OrdinalIgnoreCase);

    public static async Task<int> KomutuCalistirAsync(string[] args)
    {
        // UTF-8 without a byte order mark lets the Turkish messages print correctly on the
        // console.
        Console.OutputEncoding = new UTF8Encoding(false);

        // HostBuilder yalnız konfigürasyonu okumak için kurulur; servis başlatılmaz.
        var yapici = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory,
        });
        // If the "Yerel" section is missing, a default YerelAyarlari is used instead of null.
        var ayarlar = yapici.Configuration.GetSection("Yerel").Get<YerelAyarlari>() ?? new YerelAyarlari();

        // The handler is owned here, and the HttpClient below does not dispose it.
        using var isleyici = new HttpClientHandler();
        return await CalistirAsync(ayarlar.VeriKlasoru, ayarlar.MerkezAdresi, isleyici, Console.Out, Console.Error);
    }

    /// <summary>
    /// Testlerin de kullandığı çekirdek. Merkez'e bildirim best effort: Merkez'e
    /// erişilemiyorsa da bırakma tamamlanır, yalnız bildirilmediği uyarılır.
    /// 401 "zaten geçersiz" sayılır ve başarılıdır.
    /// </summary>
    public static async Task<int> CalistirAsync(
        string veriKlasoru,
        string varsayilanMerkez,
        HttpMessageHandler isleyici,
        TextWriter cikti,
        TextWriter hata)
    {
        try
        {
            // An invalid data folder ends with exit code 2 before any file is touched.
            YerelAyarlari.VeriKlasorunuDogrula(veriKlasoru);
        }
        catch (InvalidOperationException ex)
        {
            await hata.WriteLineAsync(ex.Message);
            return VeritabaniHatasi;
        }

        var yol = Path.Combine(veriKlasoru, "yerel.db");
        // Veritabanı yoksa bırakılacak lisans da yok.
        if (!File.Exists(yol))
        {
            await cikti.WriteLineAsync("Yerel veritabanı yok; bırakılacak lisans yok.");
            return Tamam;
        }

        // Mode=ReadWrite opens only an existing file and never creates one; the existence check
        // above has already returned when the file is absent.
        var secenekler = new DbContextOptionsBuilder<YerelDbContext>()
            .UseSqlite($"Data Source={yol};Mode=ReadWrite")
            .Options;

        try
        {
            await using var db = new YerelDbContext(secenekler);
            // Migrations are not applied here; an outdated schema ends with code 2 and no changes.
            if ((await db.Database.GetPendingMigrationsAsync()).Any())
            {
                await hata.WriteLineAsync("Yerel veritabanı şeması eski. Önce XmlAktar Yerel servisini güncel sürümle bir kez başlatın.");
                return VeritabaniHatasi;
            }

            var ayar = await db.BuroAyarlari.SingleOrDefaultAsync(x => x.Id == 1);
            // A missing row and an empty key are treated alike: nothing to release, exit 0.
            if (ayar?.CihazAnahtariSifreli is not { Length: > 0 })
            {
                await cikti.WriteLineAsync("Bu bilgisayar etkinleştirilmemiş; bırakılacak lisans yok.");
                return Tamam;
            }

            var anahtar = new SifreKasasi().Coz(ayar.CihazAnahtariSifreli);
            var adres = string.IsNullOrWhiteSpace(ayar.MerkezAdresi) ? varsayilanMerkez : ayar.MerkezAdresi;
            // If decryption yields null, no request is sent, but the local data is still cleared
            // and the command ends with code 3.
            var bildirildi = anahtar is not null && await MerkezeBildirAsync(adres, anahtar, isleyici);

            // Yerel lisans bilgileri silinir.
            ayar.CihazAnahtariSifreli = null;
            // The columns are saved first, and lisans.json is deleted only after that save
            // succeeds.
            ayar.BuroKodu = null;
            ayar.BuroAdi = null;
            await db.SaveChangesAsync();
            var lisansDosyasi = Path.Combine(veriKlasoru, "lisans.json");
            if (File.Exists(lisansDosyasi))
            {
                File.Delete(lisansDosyasi);
            }

            if (bildirildi)
            {
                await cikti.WriteLineAsync("Bu bilgisayardaki lisans bırakıldı.");
                return Tamam;
            }

            await hata.WriteLineAsync("Yerel lisans bilgileri silindi ama Merkez'e bildirilemedi; ürün sahibinden bilgisayarı panelden iptal etmesini isteyin.");
            return MerkezeBildirilemedi;
        }
        catch (Exception ex) when (ex is SqliteException or DbUpdateException or InvalidOperationException
            or IOException)
        {
            await hata.WriteLineAsync($"Yerel veritabanı açılamadı ({ex.GetType().Name}).");
            return VeritabaniHatasi;
        }
    }

    private static async Task<bool> MerkezeBildirAsync(string adres, string anahtar, HttpMessageHandler isleyici)
    {
        try
        {
            // disposeHandler false keeps the caller's handler usable after this client is
            // disposed.
            using var istemci = new HttpClient(isleyici, disposeHandler: false) { Timeout = ZamanAsimi };
            // A trailing slash is trimmed first, so an address with or without it gives the same
            // endpoint.
            using var istek = new HttpRequestMessage(HttpMethod.Post, adres.TrimEnd('/') + "/api/v1/cihaz/birak");
            istek.Headers.TryAddWithoutValidation("X-Cihaz-Anahtari", anahtar);
            using var yanit = await istemci.SendAsync(istek);
            // A 401 is counted as delivered, as the server already treats this key as invalid.
            return yanit.IsSuccessStatusCode || yanit.StatusCode == HttpStatusCode.Unauthorized;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
            or UriFormatException or InvalidOperationException)
        {
            // TaskCanceledException here also covers the 15-second timeout; a malformed address
            // ends up here too.
            return false;
        }
    }
}
