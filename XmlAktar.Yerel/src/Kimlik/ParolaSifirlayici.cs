/*
 * Resets an active administrator's password from the command line and reports the outcome as a
 * process exit code. KomutMu detects the command. KomutuCalistirAsync reads only the "Yerel"
 * configuration section and passes its data folder to CalistirAsync, which checks the arguments,
 * calls SifirlaAsync and writes to the given writers. SifirlaAsync refuses a missing or
 * out-of-date database, finds the user through KullaniciServisi and stores a password from
 * ParolaUret. EtkinYoneticilerAsync opens the database read-only to list administrator names for
 * the usage message, and it returns null instead of failing.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using XmlAktar.Yerel.Veri;

namespace XmlAktar.Yerel.Kimlik;

/// <summary>
/// <c>XmlAktar.Yerel.exe parola-sifirla &lt;kullanici-adi&gt;</c> komutu: etkin bir yöneticinin parolası, ekranda
/// bir kez gösterilen rastgele 16 karakterlik parolayla sıfırlanır.
/// </summary>
public static class ParolaSifirlayici
{
    /// <summary>
    /// KomutMu compares this case-insensitively with the first argument, so "PAROLA-SIFIRLA" also
    /// matches.
    /// </summary>
    public const string Komut = "parola-sifirla";

    /// <summary>
    /// These exit codes are returned by CalistirAsync and carried in Sonuc.Kod: 0 is success, 1 is
    /// a wrong, missing or unknown user name, and 2 is any problem with the data folder or the
    /// database.
    /// </summary>
    public const int Tamam = 0;
    public const int KullaniciHatasi = 1;
    public const int VeritabaniHatasi = 2;

    /// <summary>
    /// Each position is drawn on its own from Alfabe, so every generated password has exactly this
    /// many characters.
    /// </summary>
    public const int ParolaUzunlugu = 16;

    /// <summary>Karışan karakterler (0/O/1/l/I) yok; parola kâğıt üzerinden okunabilir kalsın diye.</summary>
    private const string Alfabe = "ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnpqrstuvwxyz23456789";

    /// <summary>
    /// Only the first argument is checked, and an empty array gives false, so a normal service
    /// start never enters this path.
    /// </summary>
    public static bool KomutMu(string[] args) =>
        args.Length > 0 && string.Equals(args[0], Komut, StringComparison.OrdinalIgnoreCase);

    public static async Task<int> KomutuCalistirAsync(string[] args)
    {
        // Türkçe karakterlerin hatalı görünmemesi için çıkış UTF-8.
        Console.OutputEncoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);

        // The builder is never built or run; it only loads configuration. Setting ContentRootPath
        // to the executable's folder means the settings files next to it are found whatever the
        // working directory is.
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory
        });
        // A missing section falls back to a default YerelAyarlari, so VeriKlasoru then holds that
        // type's default value.
        var ayarlar = builder.Configuration.GetSection("Yerel").Get<YerelAyarlari>() ?? new YerelAyarlari();

        return await CalistirAsync(args, ayarlar.VeriKlasoru, Console.Out, Console.Error);
    }

    /// <summary>
    /// Veri klasörü doğrudan verilir, konsol yerine verilen yazıcılar kullanılır. Çıkış kodu döner.
    /// </summary>
    public static async Task<int> CalistirAsync(string[] args, string veriKlasoru, TextWriter cikti, TextWriter hata)
    {
        // args[0] is the command itself, so the user name is the second argument, trimmed: "
        // admin " becomes "admin".
        var kullaniciAdi = args.Length > 1 ? args[1].Trim() : "";

        // A missing or blank name, or extra arguments such as a name with a space that the shell
        // split in two, prints the usage and returns 1 without touching any password.
        if (kullaniciAdi.Length == 0 || args.Length > 2)
        {
            // Yanlış yazıma karşı, erişilebiliyorsa etkin yönetici adları ekrana yazılır.
            var yoneticiler = await EtkinYoneticilerAsync(veriKlasoru);
            // Both null (no readable database) and an empty list skip this hint line.
            if (yoneticiler is { Count: > 0 })
            {
                await hata.WriteLineAsync("Etkin yöneticiler: " + string.Join(", ", yoneticiler));
            }

            await hata.WriteLineAsync("Kullanım: XmlAktar.Yerel.exe parola-sifirla <kullanıcı adı>");
            return KullaniciHatasi;
        }

        var sonuc = await SifirlaAsync(veriKlasoru, kullaniciAdi);

        if (sonuc.Kod != Tamam)
        {
            // Every non-success Sonuc built in SifirlaAsync sets Mesaj, so the null-forgiving
            // operator holds here.
            await hata.WriteLineAsync(sonuc.Mesaj!);
            return sonuc.Kod;
        }

        // The plain-text password is shown only here, once, on the output writer rather than the
        // error writer.
        await cikti.WriteLineAsync("Yeni parola: " + sonuc.Parola);
        await cikti.WriteLineAsync("Bu parolayla girip hemen değiştirmeniz önerilir.");
        return Tamam;
    }

    /// <summary>
    /// Etkin bir yöneticinin parolasını sıfırlar. Parola değiştirme yolu
    /// (<see cref="KullaniciServisi.ParolaDegistirAsync"/>) birebir kullanılır.
    /// </summary>
    public static async Task<Sonuc> SifirlaAsync(string veriKlasoru, string kullaniciAdi)
    {
        try
        {
            // A failed folder check becomes exit code 2, and its message is passed through as is.
            YerelAyarlari.VeriKlasorunuDogrula(veriKlasoru);
        }
        catch (InvalidOperationException hata)
        {
            // Doğrulama sebebi ekranda gösterilir.
            return new Sonuc(VeritabaniHatasi, null, hata.Message);
        }

        // Var olmayan dosya açılıp yeni bir veritabanı oluşturulmasın.
        var dosya = Path.Combine(veriKlasoru, "yerel.db");
        if (!File.Exists(dosya))
        {
            return new Sonuc(VeritabaniHatasi, null, $"Yerel veritabanı bulunamadı ({dosya}). "
                + "Veri klasörü ayarını (Yerel:VeriKlasoru) kontrol edin.");
        }

        // Mode=ReadWrite, unlike Microsoft.Data.Sqlite's default ReadWriteCreate, never creates
        // the file. A file removed after the check above raises SqliteException, which the catch
        // below maps to code 2.
        var secenekler = new DbContextOptionsBuilder<YerelDbContext>()
            .UseSqlite("Data Source=" + dosya + ";Mode=ReadWrite").Options;

        try
        {
            await using var db = new YerelDbContext(secenekler);

            // Şemaya dokunmadan denetlenir: bekleyen migration varsa eski şemaya yazılmaz.
            if ((await db.Database.GetPendingMigrationsAsync()).Any())
            {
                return new Sonuc(VeritabaniHatasi, null, "Yerel veritabanı şeması eski. Önce XmlAktar Yerel servisini "
                    + "güncel sürümle bir kez başlatın, sonra yeniden deneyin.");
            }

            var servis = new KullaniciServisi(db);
            // A null result means no matching active administrator, which is a user error (code
            // 1), not a database error.
            var kullanici = await servis.EtkinYoneticiBulAsync(kullaniciAdi);

            if (kullanici is null)
            {
                return new Sonuc(KullaniciHatasi, null,
                    "Etkin bir yönetici bulunamadı. Kullanıcı adını kontrol edin; yalnız etkin yöneticilerin "
                    + "parolası sıfırlanır.");
            }

            var parola = ParolaUret();
            // The password is returned only after this call completes. If the call throws one of
            // the caught types, the caller gets code 2 and the generated password is never shown.
            await servis.ParolaDegistirAsync(kullanici.Id, parola);
            return new Sonuc(Tamam, parola, null);
        }
        catch (Exception hata) when (hata is Microsoft.Data.Sqlite.SqliteException or DbUpdateException
            or InvalidOperationException)
        {
            // Only the exception type name is shown, not its message. Exception types outside the
            // filter propagate to the caller.
            return new Sonuc(VeritabaniHatasi, null, "Yerel veritabanı açılamadı (" + hata.GetType().Name + "). "
                + "Servis kapalıyken ya da veritabanı kilidi açılınca yeniden deneyin.");
        }
    }

    /// <summary>
    /// Veritabanı yoksa ya da okunamazsa <c>null</c>: bu, teşhis amaçlı yardımcı liste; ana akışı bozmamalı.
    /// </summary>
    public static async Task<IReadOnlyList<string>?> EtkinYoneticilerAsync(string veriKlasoru)
    {
        // A blank folder becomes an empty path and is treated the same as a missing database file.
        var dosya = string.IsNullOrWhiteSpace(veriKlasoru) ? "" : Path.Combine(veriKlasoru, "yerel.db");
        if (dosya.Length == 0 || !File.Exists(dosya))
        {
            return null;
        }

        // Salt okunur açılır: dosya yoksa yenisi yaratılmaz, şemaya yazılmaz.
        var secenekler = new DbContextOptionsBuilder<YerelDbContext>()
            .UseSqlite("Data Source=" + dosya + ";Mode=ReadOnly")
            .Options;

        try
        {
            await using var db = new YerelDbContext(secenekler);

            // An outdated schema makes this return null instead of running the query, in line with
            // SifirlaAsync's refusal to work on it.
            if ((await db.Database.GetPendingMigrationsAsync()).Any())
            {
                return null;
            }

            // Only the names of enabled users whose role is exactly "Yonetici" are selected.
            var adlar = await db.Kullanicilar
                .Where(k => k.Rol == YerelRoller.Yonetici && k.Etkin)
                .Select(k => k.KullaniciAdi)
                .ToListAsync();

            // Names are sorted in memory with Turkish culture and case ignored, so "Çağrı" falls
            // between "Cem" and "Deniz" instead of after "Zeynep".
            return adlar.OrderBy(a => a, StringComparer.Create(new System.Globalization.CultureInfo("tr-TR"), true)).ToList();
        }
        catch (Exception hata) when (hata is Microsoft.Data.Sqlite.SqliteException or InvalidOperationException)
        {
            return null;
        }
    }

    public static string ParolaUret()
    {
        var karakterler = new StringBuilder(ParolaUzunlugu);
        for (var i = 0; i < ParolaUzunlugu; i++)
        {
            // GetInt32(n) returns a cryptographically random value from 0 to n-1, so it is always
            // a valid index into Alfabe.
            karakterler.Append(Alfabe[RandomNumberGenerator.GetInt32(Alfabe.Length)]);
        }

        return karakterler.ToString();
    }

    /// <param name="Kod">Çıkış kodu; <see cref="Tamam"/>/<see cref="KullaniciHatasi"/>/<see cref="VeritabaniHatasi"/>.</param>
    /// <param name="Parola">Yeni (düz metin) parola — yalnız <c>Kod == Tamam</c> iken dolu.</param>
    /// <param name="Mesaj">Hata mesajı — yalnız <c>Kod != Tamam</c> iken dolu (Türkçe).</param>
    public sealed record Sonuc(int Kod, string? Parola, string? Mesaj);
}
