/*
 * Writes an accounting receipt and its lines into the database inside one ambient transaction, and
 * separately answers whether a document and tax number pair already exists. WriteReceiptAsync
 * first validates field lengths without touching the database, then opens a transaction scope and
 * hands a pooled connection to FisYazmaIcAsync. That method runs in a fixed order: lock command,
 * duplicate check, next receipt number, header insert, then one insert per line. The header's
 * output row number and its generated GUID tie every line to that header. Any failure result or
 * SqlException leaves the scope uncompleted, so nothing from that attempt is committed.
 */
using App.Strings;
using Microsoft.Data.SqlClient;
using XmlAktar.Cekirdek.Fisler;
using XmlAktar.Cekirdek.Hedef;

namespace ReceiptExport;

/// <summary>
/// Veritabanına fiş yazan çıkış hedefi.
/// </summary>
internal sealed class ReceiptWriter
{
    /// <summary>
    /// Maximum lengths used both by DogrulaFis and as NVarChar parameter sizes, so validation and
    /// parameter sizes stay in step.
    /// </summary>
    internal const int DocumentNoMaxLength = 9;
    internal const int HeaderDescriptionMaxLength = 500;
    internal const int NoteMaxLength = 50;
    internal const int DocumentRefMaxLength = 16;
    internal const int TaxNoMaxLength = 11;
    internal const int ItemCodeMaxLength = 20;
    internal const int AccountCodeMaxLength = 20;
    internal const int LineDescriptionMaxLength = 50;
    public const string ReceiptNumberTimeoutMessage = "Fiş numarası alınamadı (kilit zaman aşımı).";
    public const string NoLinesMessage = "Fişte yazılacak satır yok.";
    internal const string ReceiptNumberLockResource = "XmlAktar_Fisno";

    /// <summary>Kilit bekleme süresi (ms).</summary>
    internal int FisNoKilitZamanAsimiMs { get; set; } = 30000;

    /// <summary>
    /// Supplies the open connection to each database callback through RunWithConnectionAsync.
    /// </summary>
    private readonly ConnectionCache _baglantiSaglayici;

    public ReceiptWriter(ConnectionCache baglantiSaglayici) => _baglantiSaglayici = baglantiSaglayici;

    public async Task<bool> VoucherExistsAsync(string belgeNo, string vergiNo)
    {
        // Null or over-long keys return false without a query, since such values could never have
        // been stored within the column limits.
        if (belgeNo is null || vergiNo is null)
            return false;

        if (belgeNo.Length > DocumentRefMaxLength || vergiNo.Length > TaxNoMaxLength)
            return false;

        return await _baglantiSaglayici.RunWithConnectionAsync(async baglanti =>
        {
            await using var komut = ConnectionCache.CreateCommand(baglanti,
                StringTable.GetString154(),
                ConnectionCache.CreateNVarCharParameter(StringTable.GetString155(), belgeNo, DocumentRefMaxLength),
                ConnectionCache.CreateNVarCharParameter(StringTable.GetString156(), vergiNo, TaxNoMaxLength));

            // The scalar is read as a count; any value above zero means the pair already exists.
            return (int)(await komut.ExecuteScalarAsync().ConfigureAwait(false))! > 0;
        }).ConfigureAwait(false);
    }

    /// <summary>Fişi ve satırlarını tek bir transaction içinde yazar.</summary>
    public async Task<FisYazmaSonucu> WriteReceiptAsync(FisTaslagi fis)
    {
        // Length validation runs before the transaction scope is created, so an invalid receipt
        // costs no database work.
        ArgumentNullException.ThrowIfNull(fis);

        if (DogrulaFis(fis) is { } dogrulamaHatasi)
            return BasarisizYaz(dogrulamaHatasi);

        // Async flow is enabled so the ambient transaction follows the awaits below; ReadCommitted
        // with a five minute limit covers the lock wait plus all inserts.
        using var kapsam = new System.Transactions.TransactionScope(
            System.Transactions.TransactionScopeOption.Required,
            new System.Transactions.TransactionOptions
            {
                IsolationLevel = System.Transactions.IsolationLevel.ReadCommitted,
                Timeout = TimeSpan.FromMinutes(5)
            },
            System.Transactions.TransactionScopeAsyncFlowOption.Enabled);

        FisYazmaSonucu sonuc;
        try
        {
            // Every command in FisYazmaIcAsync runs on this one connection inside the scope.
            sonuc = await _baglantiSaglayici.RunWithConnectionAsync(baglanti =>
                FisYazmaIcAsync(baglanti, fis)).ConfigureAwait(false);
        }
        catch (SqlException sqlHatasi)
        {
            // Returning here disposes the scope without Complete, so partial writes are rolled
            // back and the caller gets the server message as an error.
            return BasarisizYaz(sqlHatasi.Message);
        }

        // Only a successful result commits; failure results from the lock or duplicate check also
        // end in rollback.
        if (sonuc.Basarili)
            kapsam.Complete();

        return sonuc;
    }

    private async Task<FisYazmaSonucu> FisYazmaIcAsync(SqlConnection baglanti, FisTaslagi fis)
    {
        // The lock comes first so that the duplicate check and number fetch that follow run only
        // after the lock is granted.
        await using (var kilitKomutu = ConnectionCache.CreateCommand(baglanti,
                         StringTable.GetString148(),
                         ConnectionCache.CreateNVarCharParameter(StringTable.GetString149(), StringTable.GetString150(), 255),
                         new SqlParameter(StringTable.GetString151(), System.Data.SqlDbType.Int) { Value = FisNoKilitZamanAsimiMs },
                         new SqlParameter(StringTable.GetString152(), System.Data.SqlDbType.Int) { Direction = System.Data.ParameterDirection.Output }))
        {
            // Gives the server the full lock wait plus 30 seconds, never less than 30 seconds:
            // 30000 ms gives 30 + 30 = 60, and 0 ms gives max(30, 30) = 30.
            kilitKomutu.CommandTimeout = Math.Max(30, FisNoKilitZamanAsimiMs / 1000 + 30);
            await kilitKomutu.ExecuteNonQueryAsync().ConfigureAwait(false);

            // A missing, non-integer or negative status is treated as failure to get the lock and
            // returns the timeout message.
            if (kilitKomutu.Parameters[StringTable.GetString152()].Value is not int kilitSonucu || kilitSonucu < 0)
                return BasarisizYaz(StringTable.GetString153());
        }

        // Both parameters are created empty once and refilled for each key, so one command serves
        // every check.
        await using (var mukerrerKomutu = ConnectionCache.CreateCommand(baglanti,
                         StringTable.GetString154(),
                         ConnectionCache.CreateNVarCharParameter(StringTable.GetString155(), null, DocumentRefMaxLength),
                         ConnectionCache.CreateNVarCharParameter(StringTable.GetString156(), null, TaxNoMaxLength)))
        {
            // Lines with no tax number are keyed with the string table default, and Distinct means
            // two lines carrying the same pair are checked only once.
            var anahtarlar = fis.Satirlar
                .Select(satir => (satir.EvrakNo, satir.VergiNo ?? StringTable.GetString0()))
                .Distinct();

            foreach (var (evrakNo, vergiNo) in anahtarlar)
            {
                // Lines without a document number take no part in the duplicate check.
                if (evrakNo is null)
                    continue;

                mukerrerKomutu.Parameters[StringTable.GetString155()].Value = evrakNo;
                mukerrerKomutu.Parameters[StringTable.GetString156()].Value = vergiNo;

                // The first existing pair stops the write; the caller sees one duplicate message,
                // not a list.
                if ((int)(await mukerrerKomutu.ExecuteScalarAsync().ConfigureAwait(false))! > 0)
                    return BasarisizYaz(StringTable.GetString157());
            }
        }

        string? fisNo;
        await using (var numaraKomutu = ConnectionCache.CreateCommand(baglanti, StringTable.GetString158()))
        {
            // The receipt number is fetched after the duplicate check, so a rejected receipt
            // consumes no number.
            fisNo = (string?)await numaraKomutu.ExecuteScalarAsync().ConfigureAwait(false);
        }

        // The same GUID is stored on the header and passed as text to every line, linking them;
        // its 36 characters fit the 50 character parameter.
        var guid = Guid.NewGuid();
        int fisSiraNo;
        await using (var fisKomutu = ConnectionCache.CreateCommand(baglanti,
                         StringTable.GetString159(),
                         new SqlParameter(StringTable.GetString160(), System.Data.SqlDbType.SmallDateTime) { Value = TarihSaat(fis.Tarih) },
                         ConnectionCache.CreateNVarCharParameter(StringTable.GetString161(), fisNo, DocumentNoMaxLength),
                         OndalikParametre(StringTable.GetString162(), fis.BorcToplami),
                         OndalikParametre(StringTable.GetString163(), fis.AlacakToplami),
                         ConnectionCache.CreateNVarCharParameter(StringTable.GetString164(), fis.Aciklama, HeaderDescriptionMaxLength),
                         new SqlParameter(StringTable.GetString165(), System.Data.SqlDbType.UniqueIdentifier) { Value = guid },
                         new SqlParameter(StringTable.GetString166(), System.Data.SqlDbType.Int) { Direction = System.Data.ParameterDirection.Output }))
        {
            await fisKomutu.ExecuteNonQueryAsync().ConfigureAwait(false);
            // The header's output row number becomes the parent key for every line insert below.
            fisSiraNo = (int)fisKomutu.Parameters[StringTable.GetString166()].Value;
        }

        // Parameters are declared once with types and sizes; the loop overwrites every per-line
        // value each pass, so nothing carries over from the previous line.
        await using (var satirKomutu = ConnectionCache.CreateCommand(baglanti,
                         StringTable.GetString167(),
                         new SqlParameter(StringTable.GetString168(), System.Data.SqlDbType.Int) { Value = fisSiraNo },
                         new SqlParameter(StringTable.GetString169(), System.Data.SqlDbType.Int),
                         ConnectionCache.CreateNVarCharParameter(StringTable.GetString170(), null, 1),
                         ConnectionCache.CreateNVarCharParameter(StringTable.GetString171(), null, AccountCodeMaxLength),
                         new SqlParameter(StringTable.GetString160(), System.Data.SqlDbType.SmallDateTime),
                         ConnectionCache.CreateNVarCharParameter(StringTable.GetString161(), fisNo, DocumentNoMaxLength),
                         ConnectionCache.CreateNVarCharParameter(StringTable.GetString172(), null, LineDescriptionMaxLength),
                         new SqlParameter(StringTable.GetString173(), System.Data.SqlDbType.Float),
                         ConnectionCache.CreateNVarCharParameter(StringTable.GetString174(), null, AccountCodeMaxLength),
                         new SqlParameter(StringTable.GetString175(), System.Data.SqlDbType.Float),
                         new SqlParameter(StringTable.GetString176(), System.Data.SqlDbType.Float),
                         new SqlParameter(StringTable.GetString177(), System.Data.SqlDbType.SmallDateTime),
                         ConnectionCache.CreateNVarCharParameter(StringTable.GetString178(), null, DocumentRefMaxLength),
                         ConnectionCache.CreateNVarCharParameter(StringTable.GetString179(), null, TaxNoMaxLength),
                         new SqlParameter(StringTable.GetString180(), System.Data.SqlDbType.SmallInt)
                         {
                             Value = fis.Tur == FisTuru.Acilis ? (object)(short)0 : DBNull.Value
                         },
                         ConnectionCache.CreateNVarCharParameter(StringTable.GetString181(), guid.ToString(), LineDescriptionMaxLength)))
        {
            // Line numbers start at 1 and rise in list order because of the pre-increment below.
            var sira = 0;
            foreach (var satir in fis.Satirlar)
            {
                var tarih = TarihSaat(satir.EvrakTarihi);
                var borc = satir.Taraf == FisTarafi.Borc;
                // A line counts as stocked only with a non-empty stock code and a non-null,
                // non-zero quantity; a quantity of 0 leaves both quantity and stock code null.
                bool stokluMu = !string.IsNullOrEmpty(satir.StokKodu) && satir.Miktar is not null and not 0m;

                var parametreler = satirKomutu.Parameters;
                parametreler[StringTable.GetString169()].Value = ++sira;
                // The one-character side flag is chosen from two string table values by the line's
                // debit or credit side.
                parametreler[StringTable.GetString170()].Value = borc ? StringTable.GetString183() : StringTable.GetString182();
                parametreler[StringTable.GetString171()].Value = satir.HesapKodu;
                parametreler[StringTable.GetString160()].Value = tarih;
                parametreler[StringTable.GetString172()].Value = satir.Aciklama ?? (object)DBNull.Value;
                parametreler[StringTable.GetString173()].Value = stokluMu ? (object)(double)satir.Miktar!.Value : DBNull.Value;
                parametreler[StringTable.GetString174()].Value = stokluMu ? satir.StokKodu! : DBNull.Value;
                // The amount goes into exactly one of the two amount columns: a debit line fills
                // the first and nulls the second, a credit line the reverse.
                parametreler[StringTable.GetString175()].Value = borc ? (object)(double)satir.Tutar : DBNull.Value;
                parametreler[StringTable.GetString176()].Value = borc ? DBNull.Value : (object)(double)satir.Tutar;
                // The line date is written to both date parameters.
                parametreler[StringTable.GetString177()].Value = tarih;
                parametreler[StringTable.GetString178()].Value = satir.EvrakNo ?? (object)DBNull.Value;
                parametreler[StringTable.GetString179()].Value = satir.VergiNo ?? (object)DBNull.Value;

                await satirKomutu.ExecuteNonQueryAsync().ConfigureAwait(false);
            }

            // Reached only after every line insert succeeds; the row number and receipt number go
            // back to the caller.
            return new FisYazmaSonucu(true, fisSiraNo, fisNo, null);
        }
    }

    /// <summary>
    /// Returns the first problem found as a readable message, or null when the receipt is
    /// acceptable. Only a missing account code is an error among nullable fields; other line fields
    /// may be null and are checked only for length.
    /// </summary>
    private static string? DogrulaFis(FisTaslagi fis)
    {
        if (fis.Satirlar is null || fis.Satirlar.Count == 0)
            return StringTable.GetString91();

        if (fis.Aciklama is { Length: > HeaderDescriptionMaxLength })
            return DegerTasiyorHata(StringTable.GetString92(), HeaderDescriptionMaxLength);

        for (var i = 0; i < fis.Satirlar.Count; i++)
        {
            var satir = fis.Satirlar[i];
            // Line positions in messages are one-based: a 21 character account code on the third
            // line yields the overflow message with limit 20 and position 3.
            var sira = i + 1;

            if (satir.HesapKodu is null)
                return $"{StringTable.GetString93()}{sira}{StringTable.GetString94()}";

            if (satir.HesapKodu.Length > AccountCodeMaxLength)
                return DegerTasiyorHata(StringTable.GetString95(), AccountCodeMaxLength, sira);

            if (satir.Aciklama is { Length: > LineDescriptionMaxLength })
                return DegerTasiyorHata(StringTable.GetString96(), LineDescriptionMaxLength, sira);

            if (satir.EvrakNo is { Length: > DocumentRefMaxLength })
                return DegerTasiyorHata(StringTable.GetString97(), DocumentRefMaxLength, sira);

            if (satir.VergiNo is { Length: > TaxNoMaxLength })
                return DegerTasiyorHata(StringTable.GetString98(), TaxNoMaxLength, sira);

            // Stock codes share the account code limit of 20 characters.
            if (satir.StokKodu is { Length: > AccountCodeMaxLength })
                return DegerTasiyorHata(StringTable.GetString99(), AccountCodeMaxLength, sira);
        }

        return null;
    }

    private static string DegerTasiyorHata(string ad, int en, int? sira = null)
    {
        // Builds the field name, the limit and a location suffix; a null position gives the
        // header-level suffix, otherwise the line suffix with its number.
        var mesaj = $"{ad}{StringTable.GetString100()}{en}{StringTable.GetString101()}";
        var konum = sira is null
            ? StringTable.GetString102()
            : $"{StringTable.GetString103()}{sira}{StringTable.GetString94()}";
        return mesaj + konum;
    }

    private static FisYazmaSonucu BasarisizYaz(string hata) =>
        new(false, null, null, hata);

    /// <summary>
    /// Dates are stored at midnight, since the source has no time part.
    /// </summary>
    private static DateTime TarihSaat(DateOnly tarih) =>
        tarih.ToDateTime(TimeOnly.MinValue);

    /// <summary>
    /// Header totals are sent as Float, so the decimal value is converted to double first.
    /// </summary>
    private static SqlParameter OndalikParametre(string ad, decimal deger) =>
        new(ad, System.Data.SqlDbType.Float) { Value = (double)deger };
}
