/*
 * Checks that a yearly database name is valid, builds a timestamped .bak path inside the given
 * folder, and runs a full BACKUP DATABASE over a connection from the injected factory. It returns
 * the backup file's path. Both the name and folder checks run before any connection is opened, so
 * bad input fails without reaching the server.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;
using XmlAktar.Zirve.Ortam;
using System.Transactions;

namespace XmlAktar.Zirve.Yedek;

public sealed class ZirveYedek
{
    public const string TamamlandiMesaji = "Yedek alma işlemi tamamlandı.";
    public const string HataMesaji = "Yedek alma işlemi sırasında hata oluştu.";

    /// <summary>
    /// Accepts "zirve" or "ws", then exactly four digits captured as yil, then an optional
    /// underscore-and-digits suffix; for example ws2023_2 matches with yil 2023.
    /// </summary>
    private static readonly Regex VeritabaniAdiDeseni = new(@"^(zirve|ws)(?<yil>\d{4})(_\d+)?$", RegexOptions.CultureInvariant);

    private Func<SqlConnection> baglantiFabrikasi;
    public ZirveYedek(Func<SqlConnection> baglantiAc)
    {
        baglantiFabrikasi = baglantiAc;
    }

    /// <summary>
    /// Invariant culture keeps the stamp in digit-only yyyyMMdd_HHmmss form on any machine culture.
    /// </summary>
    public static string DosyaAdi(string veritabani, System.DateTime yerelSaat)
        => $"{veritabani}_{yerelSaat.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture)}.bak";

    public async Task<string> AlAsync(string veritabani, string yedekKlasoru)
    {
        VeritabaniAdiniDogrula(veritabani);
        if (string.IsNullOrWhiteSpace(yedekKlasoru))
        {
            throw new ArgumentException(PaylasilanMesajlar.YedekKlasoruGerekli, nameof(yedekKlasoru));
        }

        var hedef = Path.Combine(yedekKlasoru, DosyaAdi(veritabani, DateTime.Now));
        // Suppresses any ambient transaction, because SQL Server rejects BACKUP inside a user
        // transaction; async flow keeps the scope valid across the awaits.
        using var islem = new TransactionScope(TransactionScopeOption.Suppress, TransactionScopeAsyncFlowOption.Enabled);
        await using var baglanti = baglantiFabrikasi();
        await baglanti.OpenAsync().ConfigureAwait(false);
        // WITH INIT overwrites any backup sets already in the target file.
        await using var komut = new SqlCommand(
            "BACKUP DATABASE " + veritabani.Replace("]", "]]", StringComparison.Ordinal) + " TO DISK = @hedef WITH INIT",
            baglanti);
        // Zero removes the client-side timeout, since large backups can run long.
        komut.CommandTimeout = 0;
        komut.Parameters.Add(new SqlParameter("@hedef", System.Data.SqlDbType.NVarChar, 4000) { Value = hedef });
        await komut.ExecuteNonQueryAsync().ConfigureAwait(false);
        return hedef;
    }

    private static void VeritabaniAdiniDogrula(string veritabani)
    {
        var eslesme = VeritabaniAdiDeseni.Match(veritabani ?? string.Empty);
        // The captured year must fall between 2000 and 2100 inclusive.
        if (!eslesme.Success || !ZirveOrtami.IsValidFolderName(eslesme.Groups["yil"].Value) ||
            int.Parse(eslesme.Groups["yil"].Value, CultureInfo.InvariantCulture) is < 2000 or > 2100)
        {
            throw new ArgumentException(PaylasilanMesajlar.SqlTanimlayiciGecersiz, nameof(veritabani));
        }
    }
}
