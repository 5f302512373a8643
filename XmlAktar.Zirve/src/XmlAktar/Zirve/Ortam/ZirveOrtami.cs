/*
 * Derives everything about an installation's companies from its root folder: company folders under
 * a subfolder, each company's identity from its own INI, the SQL Server name from the main INI,
 * and per-year database names. Every public entry that takes a company name or year validates it
 * first and throws ArgumentException on bad input. BaglantiAyarlari is the single place the
 * connection string is assembled; the connection test and the year lookup both open through it,
 * turning any other failure into a failed result or an empty list while cancellation still
 * propagates.
 */
using System.Runtime.CompilerServices;
using App.Strings;
using Microsoft.Data.SqlClient;
using XmlAktar.Cekirdek.Faturalar;

namespace XmlAktar.Zirve.Ortam;

/// <summary>
/// zirveKlasoru is the installation root; paths and the server name are read from under it on every
/// call, and nothing is cached.
/// </summary>
public sealed class ZirveOrtami(string zirveKlasoru)
{
    public const string BaglantiHataMesaji = "Veri tabanı bağlantısı açılamıyor..! Seçili firma ile zirve programını açtıktan sonra tekrar deneyiniz..!";

    private string ZirveIni => Path.Combine(zirveKlasoru, StringTable.GetString49());

    public IReadOnlyList<string> Firmalar()
    {
        try
        {
            var kok = Path.Combine(zirveKlasoru, StringTable.GetString50());
            if (!Directory.Exists(kok))
            {
                return [];
            }
            // Only the last segment of each subfolder is kept, and names failing IsValidFolderName
            // are dropped, so every listed company later passes AdDogrula.
            var firmalar = Directory.GetDirectories(kok).Select(klasor => Path.GetFileName(klasor)).Where(IsValidFolderName).ToList();
            firmalar.Sort(StringComparer.OrdinalIgnoreCase);
            return firmalar;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A missing or inaccessible root yields an empty list instead of an error.
            return [];
        }
    }

    public FirmaKimligi FirmaKimligi(string firma)
    {
        AdDogrula(firma);
        var ini = Path.Combine(zirveKlasoru, StringTable.GetString50(), firma, StringTable.GetString51());
        // Both values come from the same section of the company's INI, and a missing or empty
        // entry becomes null through Bos.
        return new FirmaKimligi(Bos(IniOkuyucu.Oku(ini, StringTable.GetString52(), StringTable.GetString53())), Bos(IniOkuyucu.Oku(ini, StringTable.GetString52(), StringTable.GetString54())));
    }

    public string SunucuAdi()
    {
        var ana = IniOkuyucu.Oku(ZirveIni, StringTable.GetString52(), StringTable.GetString55());
        var ornek = IniOkuyucu.Oku(ZirveIni, StringTable.GetString52(), StringTable.GetString56());
        // If the second setting is blank the first is the whole server name; otherwise the two are
        // joined with a separator.
        return string.IsNullOrWhiteSpace(ornek) ? ana : ana + StringTable.GetString57() + ornek;
    }

    public string VeritabaniAdi(string firma, int yil)
    {
        YilDogrula(firma, yil);
        // Builds the same name BaglantiAyarlari sets as InitialCatalog, so the two formats must
        // change together.
        return $"{firma}{StringTable.GetString13()}{yil}";
    }

    public string GenelVeritabaniAdi(string firma)
    {
        AdDogrula(firma);
        return firma + StringTable.GetString58();
    }

    /// <summary>
    /// Passes no timeout override, so the builder's default connect timeout applies.
    /// </summary>
    public string BaglantiDizesi(string firma, int yil, string sifre) => BaglantiAyarlari(firma, yil, sifre).ConnectionString;

    /// <summary>
    /// Goes through VeritabaniAdi, so an invalid company or year throws before any path is built.
    /// </summary>
    public string YedekKlasoru(string firma, int yil) => Path.Combine(zirveKlasoru, StringTable.GetString59(), VeritabaniAdi(firma, yil));

    public Task<ZirveBaglantiSonucu> BaglantiyiDeneAsync(string firma, int yil, string sifre, CancellationToken ct = default)
        => ConnectionTestCore(firma, yil, sifre, null, ct);

    /// <summary>
    /// zamanAsimiSn, when given, overrides the connect timeout in seconds; the public wrapper passes
    /// null.
    /// </summary>
    internal async Task<ZirveBaglantiSonucu> ConnectionTestCore(string firma, int yil, string sifre, int? zamanAsimiSn, CancellationToken ct)
    {
        try
        {
            var dizi = BaglantiAyarlari(firma, yil, sifre, zamanAsimiSn).ConnectionString;
            await using var bag = new SqlConnection(dizi);
            await bag.OpenAsync(ct).ConfigureAwait(false);
            return ZirveBaglantiSonucu.Tamam;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex) when (ex is not ArgumentException)
        {
            // Validation errors (ArgumentException) reach the caller and cancellation is rethrown;
            // every other failure, including SQL and network errors, becomes a failed result
            // carrying only a generic message.
            return new ZirveBaglantiSonucu(false, StringTable.GetString138());
        }
    }

    public Task<IReadOnlyList<int>> YillarAsync(string firma, string sifre, CancellationToken ct = default)
        => ReadYears(firma, sifre, null, ct);

    /// <summary>
    /// Runs a query with one bound parameter and keeps the year captured from each returned name
    /// that matches a pattern built around the company name.
    /// </summary>
    internal async Task<IReadOnlyList<int>> ReadYears(string firma, string sifre, int? zamanAsimiSn, CancellationToken ct)
    {
        try
        {
            AdDogrula(firma);
            // 2000 only satisfies YilDogrula's range check; the catalog is replaced on the next
            // line, so no yearly database has to exist.
            var baglanti = BaglantiAyarlari(firma, 2000, sifre, zamanAsimiSn);
            baglanti.InitialCatalog = StringTable.GetString139();
            await using var bag = new SqlConnection(baglanti.ConnectionString);
            await bag.OpenAsync(ct).ConfigureAwait(false);
            await using var sorgu = new SqlCommand(StringTable.GetString140(), bag);
            // The company name goes through three ordinal replacements and is then bound as an
            // NVarChar(200) parameter rather than concatenated into the SQL text.
            var aranan = firma.Replace(StringTable.GetString9(), StringTable.GetString10(), StringComparison.Ordinal).Replace(StringTable.GetString11(), StringTable.GetString12(), StringComparison.Ordinal).Replace(StringTable.GetString13(), StringTable.GetString14(), StringComparison.Ordinal);
            sorgu.Parameters.Add(new SqlParameter(StringTable.GetString141(), System.Data.SqlDbType.NVarChar, 200) { Value = aranan });
            // Regex.Escape makes the company name match literally inside the pattern, and matching
            // ignores case under the invariant culture.
            var bicim = new System.Text.RegularExpressions.Regex(string.Concat(StringTable.GetString142(), System.Text.RegularExpressions.Regex.Escape(firma), StringTable.GetString143()), System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
            var yillar = new List<int>();
            await using var okuyucu = await sorgu.ExecuteReaderAsync(ct).ConfigureAwait(false);
            while (await okuyucu.ReadAsync(ct).ConfigureAwait(false))
            {
                var eslesme = bicim.Match(okuyucu.GetString(0));
                if (eslesme.Success)
                {
                    // Capture group 1 is parsed as the year with invariant digits; rows that do
                    // not match are skipped.
                    yillar.Add(int.Parse(eslesme.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture));
                }
            }
            // Descending order puts the newest year first, for example 2023, 2022, 2021.
            yillar.Sort(static (a, b) => b.CompareTo(a));
            return yillar;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex) when (ex is not ArgumentException)
        {
            // Any non-argument failure, such as a refused login, returns an empty list, so callers
            // cannot tell an error from a company with no databases.
            return [];
        }
    }

    /// <summary>
    /// Validates first; DataSource rereads the main INI on each call, the user ID comes from the
    /// string table and the password from the caller.
    /// </summary>
    private SqlConnectionStringBuilder BaglantiAyarlari(string firma, int yil, string sifre, int? zamanAsimiSn = null)
    {
        YilDogrula(firma, yil);
        var baglanti = new SqlConnectionStringBuilder
        {
            DataSource = SunucuAdi(),
            InitialCatalog = $"{firma}{StringTable.GetString13()}{yil}",
            UserID = StringTable.GetString60(),
            Password = sifre,
            Encrypt = SqlConnectionEncryptOption.Optional,
            TrustServerCertificate = true,
            ApplicationName = StringTable.GetString61(),
        };
        if (zamanAsimiSn is { } sinir)
        {
            baglanti.ConnectTimeout = sinir;
        }
        return baglanti;
    }

    internal static bool IsValidFolderName(string? ad)
    {
        // Accepts only a single non-empty path segment with no surrounding whitespace, no leading
        // or trailing dot, no invalid file name characters and none of backslash, slash, colon,
        // ']' or ';', so it stays one segment when combined into paths and carries none of those
        // characters into database names.
        return !string.IsNullOrEmpty(ad) && ad == ad.Trim() && ad[0] != '.' && ad[^1] != '.' && !ad.Contains(StringTable.GetString62(), StringComparison.Ordinal) && ad.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && ad.IndexOfAny(['\\', '/', ':', ']', ';']) < 0 && ad == Path.GetFileName(ad);
    }

    private static void AdDogrula(string firma)
    {
        if (!IsValidFolderName(firma))
        {
            // The catch filters in ConnectionTestCore and ReadYears let this ArgumentException
            // through to the caller.
            throw new ArgumentException(StringTable.GetString63(), StringTable.GetString17());
        }
    }

    private static void YilDogrula(string firma, int yil)
    {
        AdDogrula(firma);

        // Years outside 2000 to 2100, both ends included, are rejected.
        if (yil is < 2000 or > 2100)
        {
            throw new ArgumentException(StringTable.GetString64(), StringTable.GetString18());
        }
    }

    /// <summary>
    /// Turns an empty INI value into null; whitespace is kept as is.
    /// </summary>
    private static string? Bos(string? deger) => string.IsNullOrEmpty(deger) ? null : deger;
}
