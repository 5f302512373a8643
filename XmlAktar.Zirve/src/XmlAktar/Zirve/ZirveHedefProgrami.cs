/*
 * Acts as the import target for one company/period database; every query runs through a single
 * ConnectionCache that the constructor shares with the account-code, voucher and duplicate-check
 * stores. Public methods first check inputs against the column limits. Bad input gives a failed
 * HesapAcmaSonucu or an empty result rather than an exception, and valid input is handed to a
 * private static worker through RunWithConnectionAsync. Opening a customer or supplier account
 * picks a code, either the next free sequence number or the prefix followed by the tax number. It
 * rejects the code if an account exists under one of its shorter prefixes, opens any missing
 * intermediate account, then inserts the row. Duplicate checks and voucher writing go to
 * ReceiptWriter.
 */
using System.Data;
using App.Strings;
using Microsoft.Data.SqlClient;
using ReceiptExport;
using XmlAktar.Cekirdek.Faturalar;
using XmlAktar.Cekirdek.Fisler;
using XmlAktar.Cekirdek.Hedef;
using XmlAktar.Cekirdek.Hesaplar;
using XmlAktar.Zirve.Fisler;
using XmlAktar.Zirve.HesapKodlari;
using XmlAktar.Zirve.Ortam;

namespace XmlAktar.Zirve;

/// <summary>
/// Bir Zirve firma/dönem veritabanına cari arama/açma, hesap kodu açma, hesap planı ve stok okuma,
/// mükerrer denetimi ve fiş yazma işlerini yürüten hedef programı.
/// </summary>
public sealed class ZirveHedefProgrami : IHedefProgram
{
    /// <summary>
    /// Hesap kodu alan boyutu.
    /// </summary>
    internal const int MaxCodeLength = 20;

    /// <summary>
    /// Hesap adı alan boyutu.
    /// </summary>
    internal const int MaxNameLength = 50;

    /// <summary>
    /// TC kimlik no / VKN alan boyutu.
    /// </summary>
    internal const int MaxTaxNoLength = 11;

    /// <summary>
    /// Vergi no verilmediğinde hesap planına yazılan hata.
    /// </summary>
    public const string BosKimlikHatasi =
        "TC/Vergi no boş olduğu için hesap planı oluşturulamadı";

    /// <summary>
    /// Ekleme sonucu 0 satır olduğunda kullanılan hata.
    /// </summary>
    public const string KayitYapilamadiHatasi = "Hesap planı kaydı yapılamadı";

    /// <summary>
    /// Vergi no <see cref="MaxTaxNoLength"/> karakterden uzun olduğunda hesap planına yazılan hata.
    /// </summary>
    public const string UzunKimlikHatasi =
        "TC/Vergi no 11 karakterden uzun olduğu için hesap planı oluşturulamadı";

    /// <summary>
    /// Hesap planı kodu zaten tanımlı olduğunda verilen hata.
    /// </summary>
    public const string KodTanimliHatasi = "Hesap planı kodu daha önce tanımlanmış...!";

    /// <summary>
    /// Hesap planı kaydı yapıldığında verilen mesaj.
    /// </summary>
    public const string KayitYapildiMesaji = "Hesap planı kaydı yapıldı.";

    /// <summary>
    /// Hesap kodu boş olduğunda verilen hata.
    /// </summary>
    public const string BosKodHatasi =
        "Hesap kodu boş olduğu için hesap kodu kaydı yapılamaz...!";

    /// <summary>
    /// The one connection cache that every store and every query in this class goes through.
    /// </summary>
    private readonly ConnectionCache baglanti;
    /// <summary>
    /// Reads the account-code settings and is exposed through HesapKodlari.
    /// </summary>
    private readonly HesapKoduDeposu hesapKodDeposu;
    /// <summary>
    /// Voucher store exposed through Fisler.
    /// </summary>
    private readonly ZirveFisDeposu fisDeposu;
    /// <summary>
    /// Answers MukerrerMiAsync and FisYazAsync; those two calls never touch SQL directly in this
    /// class.
    /// </summary>
    private readonly ReceiptWriter mukerrerDeposu;

    /// <summary>
    /// Depoların kullandığı SQL bağlantısı; <c>Olustur</c> ile gelir.
    /// </summary>
    /// <param name="baglantiAc">Bir SQL bağlantısı üretici.</param>
    /// <exception cref="ArgumentNullException"><paramref name="baglantiAc"/> <see langword="null"/> ise.</exception>
    public ZirveHedefProgrami(Func<SqlConnection> baglantiAc)
    {
        // Checked before the cache is built, so no store ever holds a null factory.
        ArgumentNullException.ThrowIfNull(baglantiAc);
        // All three stores receive this same instance, so they share its connection handling.
        baglanti = new ConnectionCache(baglantiAc);
        hesapKodDeposu = new HesapKoduDeposu(baglanti);
        mukerrerDeposu = new ReceiptWriter(baglanti);
        fisDeposu = new ZirveFisDeposu(baglanti);
    }

    /// <summary>
    /// Bir ortam üzerinden firma/dönem/şifre ile bir Zirve hedef programı oluşturur.
    /// </summary>
    /// <param name="ortam">Bağlantı bilgilerini üreten Zirve ortamı.</param>
    /// <param name="firma">Firma numarası.</param>
    /// <param name="yil">Dönem yılı.</param>
    /// <param name="sifre">SQL bağlantı şifresi.</param>
    /// <exception cref="ArgumentNullException"><paramref name="ortam"/> <see langword="null"/> ise.</exception>
    public static ZirveHedefProgrami Olustur(ZirveOrtami ortam, string firma, int yil, string sifre)
    {
        ArgumentNullException.ThrowIfNull(ortam);
        // The connection string is built once here; each call of the factory below then creates a
        // new SqlConnection from that same string.
        string baglantiDizesi = ortam.BaglantiDizesi(firma, yil, sifre);
        return new ZirveHedefProgrami(() => new SqlConnection(baglantiDizesi));
    }

    /// <summary>
    /// Gives other code in the assembly the same cache the stores use.
    /// </summary>
    internal ConnectionCache GetDatabase() => baglanti;

    /// <summary>
    /// Zirve'nin hesap kodu ayarları deposu (bkz. <see cref="HesapKoduDeposu"/>).
    /// </summary>
    public HesapKoduDeposu HesapKodlari => hesapKodDeposu;

    /// <summary>
    /// Zirve'nin fiş deposu (bkz. <see cref="ZirveFisDeposu"/>).
    /// </summary>
    public ZirveFisDeposu Fisler => fisDeposu;

    /// <summary>
    /// Same ReceiptWriter instance that MukerrerMiAsync and FisYazAsync delegate to.
    /// </summary>
    internal ReceiptWriter GetDuplicateChecker() => mukerrerDeposu;

    /// <inheritdoc/>
    public Task<HesapKoduAyari> HesapKodlariniOkuAsync(Yon yon) => hesapKodDeposu.GetSettingsAsync(yon);

    /// <inheritdoc/>
    public async Task<CariAramaSonucu> CariBulAsync(Yon yon, string kimlikNo)
    {
        // A null number falls back to StringTable.GetString0() so the length checks below never
        // see null.
        string temiz = kimlikNo?.Trim() ?? StringTable.GetString0();
        // Empty or too long numbers count as "not found" and never reach the database; CariAcAsync
        // reports the same cases as errors instead.
        if (temiz.Length == 0 || temiz.Length > MaxTaxNoLength)
        {
            return new CariAramaSonucu(null, null, false);
        }

        return await baglanti.RunWithConnectionAsync(
                c => CariBulAsync(c, yon, temiz))
            .ConfigureAwait(false);
    }

    /// <inheritdoc/>
    public async Task<HesapAcmaSonucu> CariAcAsync(Yon yon, string kimlikNo, string ad)
    {
        // Null, empty and whitespace-only numbers are all rejected before trimming.
        if (string.IsNullOrWhiteSpace(kimlikNo))
        {
            return Hata(StringTable.GetString104());
        }

        string temizKimlik = kimlikNo.Trim();

        // The limit is checked after trimming, so surrounding spaces do not make a valid number
        // too long.
        if (temizKimlik.Length > MaxTaxNoLength)
        {
            return Hata(StringTable.GetString105());
        }

        CariKoduKalibi kalip;
        try
        {
            // The pattern comes from the CariKoduAyari property as it is now; an ArgumentException
            // from the settings becomes an error result.
            kalip = CariKodu.Kalip(yon, CariKoduAyari);
        }
        catch (ArgumentException)
        {
            return Hata(StringTable.GetString106());
        }

        // The name is passed through CariKodu.Ad before it goes to the insert.
        string cariAdi = CariKodu.Ad(ad);
        return await baglanti.RunWithConnectionAsync(
                c => CariAcAsync(c, yon, kalip, temizKimlik, cariAdi))
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Cari kodu kalıbının üretildiği ayar.
    /// </summary>
    public CariKoduAyari CariKoduAyari { get; set; } = CariKoduAyari.Varsayilan;

    private static async Task<CariAramaSonucu> CariBulAsync(SqlConnection c, Yon yon, string kimlikNo)
    {
        // Filters by the upper code for the direction and by the tax number; columns 0 and 1 are
        // read as the account code and its title.
        await using SqlCommand komut = ConnectionCache.CreateCommand(
            c,
            StringTable.GetString185(),
            new[]
            {
                ConnectionCache.CreateNVarCharParameter(StringTable.GetString186(), CariKodu.UstKod(yon), MaxCodeLength),
                ConnectionCache.CreateNVarCharParameter(StringTable.GetString187(), kimlikNo, MaxTaxNoLength),
            });
        await using SqlDataReader okuyucu = await komut.ExecuteReaderAsync().ConfigureAwait(false);
        // No row means no match, so code and title stay null and the multiple flag is false.
        if (!await okuyucu.ReadAsync().ConfigureAwait(false))
        {
            return new CariAramaSonucu(null, null, false);
        }

        string? kod = ConnectionCache.ReadNullableString(okuyucu, 0);
        string? unvan = ConnectionCache.ReadNullableString(okuyucu, 1);

        // İkinci bir satır varsa aynı kimlik numarası birden çok caride kayıtlıdır.
        bool birdenFazla = await okuyucu.ReadAsync().ConfigureAwait(false);
        return new CariAramaSonucu(kod, unvan, birdenFazla);
    }

    private async Task<HesapAcmaSonucu> CariAcAsync(
        SqlConnection c,
        Yon yon,
        CariKoduKalibi kalip,
        string kimlikNo,
        string ad)
    {
        string hesapKodu;
        // Sequential patterns number accounts; the other patterns use the tax number itself as the
        // suffix.
        if (kalip.Sirali)
        {
            // Only this local copy moves to later groups; the CariKoduAyari property itself is
            // never reassigned here.
            CariKoduAyari grupAyarlari = CariKoduAyari;
            for (;;)
            {
                // The next number is the largest existing suffix plus one, e.g. if 007 and 012
                // exist it tries 13.
                int sira = await EnBuyukSiraAsync(c, kalip).ConfigureAwait(false) + 1;
                // A null result means the number does not fit the pattern, which sends the loop to
                // the next group.
                string? sirali = CariKodu.Sirali(kalip, sira);
                if (sirali is not null)
                {
                    hesapKodu = sirali;
                    break;
                }

                // Grup dolduysa bir sonraki gruba geçilir.
                string? sonraki = kalip.AraHesap is null
                    ? null
                    : CariKodu.SonrakiGrup((yon == Yon.Alis ? grupAyarlari.AlisGrup : grupAyarlari.SatisGrup).Trim());
                // Without an intermediate account or a next group there is nowhere left to number,
                // so the error names the prefix and digit count.
                if (sonraki is null)
                {
                    return Hata(
                        $"{kalip.Onek.Trim()}{StringTable.GetString188()}{kalip.Hane}{StringTable.GetString189()}");
                }

                // The settings are rebuilt with the new group and the pattern is derived again, so
                // the next pass searches the new prefix.
                grupAyarlari = CariKodu.GrupIle(grupAyarlari, yon, sonraki);
                kalip = CariKodu.Kalip(yon, grupAyarlari);
            }
        }
        else
        {
            // E.g. prefix "120." and tax number "1234567890" give "120.1234567890".
            hesapKodu = kalip.Onek + kimlikNo;
        }

        // An account whose code is a shorter prefix of the new code blocks the new one.
        string? mevcutHesap = await CariDepoMukerrerBulAsync(c, hesapKodu).ConfigureAwait(false);
        if (mevcutHesap is not null)
        {
            return Hata(mevcutHesap + StringTable.GetString190());
        }

        // An existing tax-number code is reused as a success, but an existing sequential code is
        // an error because a fresh number was expected.
        if (await CariDepoMukerrerVarMiAsync(c, hesapKodu).ConfigureAwait(false))
        {
            return kalip.Sirali
                ? Hata(StringTable.GetString191())
                : new HesapAcmaSonucu(true, hesapKodu, null);
        }

        // Ara hesap tanımlı değilse önce o açılır.
        string? araHesap = kalip.AraHesap;
        // The intermediate account is only created when one is defined and not yet in the chart.
        bool araHesapAcilacak = araHesap is not null
            && !await CariDepoMukerrerVarMiAsync(c, araHesap).ConfigureAwait(false);
        // It is inserted as a non-customer row without a tax number, and it must exist before the
        // account under it is added.
        if (araHesapAcilacak
            && await HesapPlaniKaydiEkleAsync(c, araHesap!, CariKodu.AraHesapAdi(yon), null, false)
                .ConfigureAwait(false) == 0)
        {
            return Hata(StringTable.GetString192());
        }

        // Success requires at least one inserted row; zero rows becomes the generic save error.
        return await HesapPlaniKaydiEkleAsync(c, hesapKodu, ad, kimlikNo, true).ConfigureAwait(false) > 0
            ? new HesapAcmaSonucu(true, hesapKodu, null)
            : Hata(StringTable.GetString192());
    }

    /// <summary>
    /// <paramref name="kalip"/> önekiyle başlayan kodların sayısal son kısmının en büyüğünü bulur;
    /// hiç yoksa 0 döner.
    /// </summary>
    private static async Task<int> EnBuyukSiraAsync(SqlConnection c, CariKoduKalibi kalip)
    {
        // The search uses the escaped prefix and the full length, prefix plus digit count, as its
        // two parameters.
        await using SqlCommand komut = ConnectionCache.CreateCommand(
            c,
            StringTable.GetString121(),
            new[]
            {
                ConnectionCache.CreateNVarCharParameter(StringTable.GetString122(), LikeKacisi(kalip.Onek), MaxCodeLength),
                new SqlParameter(StringTable.GetString123(), SqlDbType.Int) { Value = kalip.Onek.Length + kalip.Hane },
            });
        await using SqlDataReader okuyucu = await komut.ExecuteReaderAsync().ConfigureAwait(false);
        int enBuyuk = 0;
        while (await okuyucu.ReadAsync().ConfigureAwait(false))
        {
            // The part after the prefix is examined; e.g. prefix "320.01." and "320.01.045" give
            // "045", parsed as 45.
            string kod = ConnectionCache.ReadNullableString(okuyucu, 0)!;
            string parca = kod.Substring(kalip.Onek.Length);
            // Suffixes that are empty, contain a non-digit or overflow int are skipped and do not
            // affect the maximum.
            if (parca.Length > 0
                && parca.All(char.IsAsciiDigit)
                && int.TryParse(parca, out int sayi)
                && sayi > enBuyuk)
            {
                enBuyuk = sayi;
            }
        }

        // Stays 0 when nothing qualifies, so the first sequential code gets number 1.
        return enBuyuk;
    }

    /// <summary>
    /// Three replacements run in order on the prefix, so each later one also sees the output of the
    /// earlier ones.
    /// </summary>
    private static string LikeKacisi(string deger) =>
        deger.Replace(StringTable.GetString9(), StringTable.GetString10())
            .Replace(StringTable.GetString11(), StringTable.GetString12())
            .Replace(StringTable.GetString13(), StringTable.GetString14());

    /// <inheritdoc/>
    public Task<IReadOnlyList<HesapPlaniSatiri>> HesapPlaniAsync(string? ustKod)
    {
        // A null upper code falls back to StringTable.GetString0().
        string kod = ustKod ?? StringTable.GetString0();
        return baglanti.RunWithConnectionAsync(c => HesapPlaniAsync(c, kod));
    }

    /// <inheritdoc/>
    public async Task<HesapAcmaSonucu> HesapAcAsync(string kod, string ad, string? vergiNo)
    {
        // Only the code is required; a null name is allowed and replaced when the row is written.
        if (string.IsNullOrEmpty(kod))
        {
            return Hata(StringTable.GetString109());
        }

        // Each limit matches the size of its column, so oversized values are refused before any
        // SQL runs.
        if (kod.Length > MaxCodeLength)
        {
            return Hata($"{StringTable.GetString110()}{MaxCodeLength}{StringTable.GetString111()}");
        }

        if (ad is not null && ad.Length > MaxNameLength)
        {
            return Hata($"{StringTable.GetString112()}{MaxNameLength}{StringTable.GetString111()}");
        }

        if (vergiNo is not null && vergiNo.Length > MaxTaxNoLength)
        {
            return Hata($"{StringTable.GetString113()}{MaxTaxNoLength}{StringTable.GetString111()}");
        }

        return await baglanti.RunWithConnectionAsync(c => HesapAcAsync(c, kod, ad, vergiNo))
            .ConfigureAwait(false);
    }

    /// <inheritdoc/>
    public Task<IReadOnlyList<(string Kod, string Isim)>> StokKartlariAsync() =>
        baglanti.RunWithConnectionAsync<IReadOnlyList<(string Kod, string Isim)>>(static async c =>
        {
            // Takes no parameters; column 0 is the stock code and column 1 its name.
            await using SqlCommand komut = ConnectionCache.CreateCommand(
                c,
                StringTable.GetString184(),
                Array.Empty<SqlParameter>());
            await using SqlDataReader okuyucu = await komut.ExecuteReaderAsync().ConfigureAwait(false);
            var stoklar = new List<(string Kod, string Isim)>();
            while (await okuyucu.ReadAsync().ConfigureAwait(false))
            {
                // Both columns go straight into the list with the null-forgiving operator, so a
                // DBNull comes through as a null string.
                stoklar.Add((ConnectionCache.ReadNullableString(okuyucu, 0)!, ConnectionCache.ReadNullableString(okuyucu, 1)!));
            }

            return stoklar;
        });

    /// <inheritdoc/>
    public async Task<(string StokKodu, string StokAdi)> HesabinStokuAsync(string hesapKodu)
    {
        // Codes that are empty or longer than the column give a pair of nulls without a query.
        if (string.IsNullOrEmpty(hesapKodu) || hesapKodu.Length > MaxCodeLength)
        {
            return (null!, null!);
        }

        return await baglanti.RunWithConnectionAsync(async c =>
        {
            await using SqlCommand komut = ConnectionCache.CreateCommand(
                c,
                StringTable.GetString195(),
                new[] { ConnectionCache.CreateNVarCharParameter(StringTable.GetString108(), hesapKodu, MaxCodeLength) });
            await using SqlDataReader okuyucu = await komut.ExecuteReaderAsync().ConfigureAwait(false);
            // Both a missing row and a DBNull column give null, so callers cannot tell those two
            // cases apart.
            return await okuyucu.ReadAsync().ConfigureAwait(false)
                ? (okuyucu.IsDBNull(0) ? null! : okuyucu.GetString(0), okuyucu.IsDBNull(1) ? null! : okuyucu.GetString(1))
                : (null!, null!);
        }).ConfigureAwait(false);
    }

    /// <inheritdoc/>
    public Task<bool> MukerrerMiAsync(string evrakNo, string karsiTarafKimlikNo) =>
        mukerrerDeposu.VoucherExistsAsync(evrakNo, karsiTarafKimlikNo);

    /// <inheritdoc/>
    public Task<FisYazmaSonucu> FisYazAsync(FisTaslagi taslak) => mukerrerDeposu.WriteReceiptAsync(taslak);

    /// <summary>
    /// <paramref name="kod"/>un 1'den başlayarak her öneki için hesap aranır; bulunan ilk kaydın
    /// değeri döner, hiçbiri yoksa <see langword="null"/>.
    /// </summary>
    private static async Task<string?> CariDepoMukerrerBulAsync(SqlConnection c, string kod)
    {
        // One command is built and only its parameter value changes on each pass of the loop.
        await using SqlCommand komut = ConnectionCache.CreateCommand(
            c,
            StringTable.GetString107(),
            new[] { ConnectionCache.CreateNVarCharParameter(StringTable.GetString108(), null, MaxCodeLength) });
        // Only proper prefixes are tried; e.g. "120001" checks "1", "12", "120", "1200" and
        // "12000", and the full code is left to CariDepoMukerrerVarMiAsync.
        for (int uzunluk = 1; uzunluk < kod.Length; uzunluk++)
        {
            komut.Parameters[0].Value = kod.Substring(0, uzunluk);
            object? sonuc = await komut.ExecuteScalarAsync().ConfigureAwait(false);
            // Both null and DBNull count as no match, so the loop goes on to the next longer
            // prefix.
            if (sonuc is not null && sonuc is not DBNull)
            {
                return sonuc.ToString();
            }
        }

        return null;
    }

    /// <summary>
    /// <paramref name="kod"/> hesap planında tanımlı mı.
    /// </summary>
    private static async Task<bool> CariDepoMukerrerVarMiAsync(SqlConnection c, string kod)
    {
        // Looks up the exact code; a scalar greater than zero means it is defined.
        await using SqlCommand komut = ConnectionCache.CreateCommand(
            c,
            StringTable.GetString120(),
            new[] { ConnectionCache.CreateNVarCharParameter(StringTable.GetString108(), kod, MaxCodeLength) });
        object? sonuc = await komut.ExecuteScalarAsync().ConfigureAwait(false);
        return (int)sonuc! > 0;
    }

    private static async Task<IReadOnlyList<HesapPlaniSatiri>> HesapPlaniAsync(SqlConnection c, string ustKod)
    {
        // The declared size is at least MaxCodeLength and grows to the length of ustKod, so a
        // longer upper code is not cut to the column limit.
        await using SqlCommand komut = ConnectionCache.CreateCommand(
            c,
            StringTable.GetString193(),
            new[]
            {
                ConnectionCache.CreateNVarCharParameter(
                    StringTable.GetString186(),
                    ustKod,
                    Math.Max(MaxCodeLength, ustKod.Length)),
            });
        await using SqlDataReader okuyucu = await komut.ExecuteReaderAsync().ConfigureAwait(false);
        var hesaplar = new List<HesapPlaniSatiri>();

        while (await okuyucu.ReadAsync().ConfigureAwait(false))
        {
            // Each row's four columns are read in order as nullable strings into HesapPlaniSatiri.
            hesaplar.Add(new HesapPlaniSatiri(
                ConnectionCache.ReadNullableString(okuyucu, 0),
                ConnectionCache.ReadNullableString(okuyucu, 1),
                ConnectionCache.ReadNullableString(okuyucu, 2),
                ConnectionCache.ReadNullableString(okuyucu, 3)));
        }

        return hesaplar;
    }

    private static async Task<HesapAcmaSonucu> HesapAcAsync(
        SqlConnection c,
        string kod,
        string ad,
        string? vergiNo)
    {
        // The prefix check runs first, and its error message includes the blocking value.
        string? mevcutHesap = await CariDepoMukerrerBulAsync(c, kod).ConfigureAwait(false);
        if (mevcutHesap is not null)
        {
            return Hata(mevcutHesap + StringTable.GetString194());
        }

        // Unlike customer opening, an exact match is always an error here and is never reused.
        if (await CariDepoMukerrerVarMiAsync(c, kod).ConfigureAwait(false))
        {
            return Hata(StringTable.GetString191());
        }

        // A null name is replaced with StringTable.GetString0() before insertion.
        return await HesapPlaniKaydiEkleAsync(c, kod, ad ?? StringTable.GetString0(), vergiNo, true)
                .ConfigureAwait(false) > 0
            ? new HesapAcmaSonucu(true, kod, null)
            : Hata(StringTable.GetString192());
    }

    /// <summary>
    /// Hesap planına bir kayıt ekler; eklenen satır sayısını döner.
    /// </summary>
    private static async Task<int> HesapPlaniKaydiEkleAsync(
        SqlConnection c,
        string hesapKodu,
        string aciklama,
        string? vergiNo,
        bool cariHesabi = true)
    {
        // The last parameter is a one-character flag that picks one of two values for customer and
        // non-customer rows.
        await using SqlCommand ekle = ConnectionCache.CreateCommand(
            c,
            StringTable.GetString114(),
            new[]
            {
                ConnectionCache.CreateNVarCharParameter(StringTable.GetString108(), hesapKodu, MaxCodeLength),
                ConnectionCache.CreateNVarCharParameter(StringTable.GetString115(), aciklama, MaxNameLength),
                ConnectionCache.CreateNVarCharParameter(StringTable.GetString116(), vergiNo, MaxTaxNoLength),
                ConnectionCache.CreateNVarCharParameter(
                    StringTable.GetString117(),
                    cariHesabi ? StringTable.GetString119() : StringTable.GetString118(),
                    1),
            });
        // The row count is returned as is; callers treat zero as failure.
        return await ekle.ExecuteNonQueryAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// A failure result always carries no account code and only the message.
    /// </summary>
    private static HesapAcmaSonucu Hata(string mesaj) => new(false, null, mesaj);
}
