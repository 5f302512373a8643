/*
 * Stores per-company mappings from an invoice line's direction, counterparty tax number, key type
 * and key to an account code and a stock code and name, in a single table inside a named general
 * database. Every database operation first calls VarlikDurumuAsync on the same connection to check
 * that the database and table exist. Reads, updates and deletes then return an empty result, false
 * or zero when either is missing. KaydetAsync instead fails when the database is missing and
 * creates the table when it is missing. All object names are built by TabloTamAdi, and every written
 * text is trimmed and cut by AlKisalt to the same lengths that TabloyuOlusturAsync uses for the
 * columns.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using ReceiptExport;

namespace XmlAktar.Zirve.StokEslesme;

/// <summary>
/// Gelen/giden faturalardaki kalemlerin (karsi VKN + anahtar) hesap kodu ile stok kodu/adi
/// eslesmelerini genel veritabanindaki eslesme tablosunda tutan depo. VT ya da tablo yoksa
/// okuma islemleri bos sonuc doner.
/// </summary>
public sealed class StokEslesmeDeposu
{
    /// <summary>Genel veritabanindaki eslesme tablosunun adi.</summary>
    public const string Tablo = "XMLAKTAR_STOK_HESAP_ESLESME";

    /// <summary>
    /// Column lengths shared by the CREATE TABLE text and the write parameters, so AlKisalt always
    /// cuts a value to fit its column; changing one here changes both, but an existing table keeps
    /// its old sizes.
    /// </summary>
    internal const int KarsiVknMaxLength = 11;
    internal const int AnahtarMaxLength = 400;
    internal const int OrijinalAdMaxLength = 500;
    internal const int AccountCodeMaxLength = 50;
    internal const int StokAdiMaxLength = 200;
    internal const int KaydedenMaxLength = 100;

    private readonly ConnectionCache _db;
    private readonly string? _genelVt;

    /// <summary>
    /// A null factory throws here, before the internal constructor runs.
    /// </summary>
    public StokEslesmeDeposu(Func<SqlConnection> baglantiAc, string? genelVeritabani)
        : this(new ConnectionCache(baglantiAc ?? throw new ArgumentNullException(nameof(baglantiAc))), genelVeritabani)
    {
    }

    /// <summary>
    /// Rejects a null, empty or whitespace database name, which is why later code can use _genelVt
    /// with the null-forgiving operator.
    /// </summary>
    internal StokEslesmeDeposu(ConnectionCache db, string? genelVeritabani)
    {
        if (string.IsNullOrWhiteSpace(genelVeritabani))
        {
            throw new ArgumentException("Firma için genele veritabani bilgisi yok.", nameof(genelVeritabani));
        }

        this._db = db;
        this._genelVt = genelVeritabani;
    }

    /// <summary>Eslesme tablosunun bulundugu genel veritabaninin adi.</summary>
    public string? Veritabani => _genelVt;

    /// <summary>
    /// Builds the three-part table name with the database name bracket-quoted and any closing
    /// bracket doubled. For example, a database named a]b gives
    /// [a]]b].[dbo].[XMLAKTAR_STOK_HESAP_ESLESME].
    /// </summary>
    private string TabloTamAdi()
    {
        return $"[{_genelVt!.Replace("]", "]]")}].[dbo].[{Tablo}]";
    }

    /// <summary>
    /// Genel VT'nin ve icindeki eslesme tablosunun var olup olmadigini ayri ayri ogrenir.
    /// </summary>
    private static async Task<(bool Var, bool TabloVar)> VarlikDurumuAsync(SqlConnection baglanti, string vt, string tabloTam)
    {
        // When DB_ID finds no database, both columns are NULL and the result is (false, false).
        // Otherwise the first column is 1, and the second is 1 only if OBJECT_ID resolves the full
        // three-part table name.
        const string sql =
            "IF DB_ID(@vt) IS NULL SELECT NULL, NULL "
            + "ELSE SELECT 1, "
            + "CASE WHEN OBJECT_ID(@tabloTam) IS NULL THEN NULL ELSE 1 END";
        await using SqlCommand komut = ConnectionCache.CreateCommand(baglanti, sql, new[]
        {
            ConnectionCache.CreateNVarCharParameter("@vt", vt, 128),
            ConnectionCache.CreateNVarCharParameter("@tabloTam", tabloTam, 400),
        });
        await using SqlDataReader okuyucu = await komut.ExecuteReaderAsync().ConfigureAwait(false);
        // The batch always returns exactly one row, so the single ReadAsync is enough before
        // reading both columns.
        await okuyucu.ReadAsync().ConfigureAwait(false);
        return (!okuyucu.IsDBNull(0), !okuyucu.IsDBNull(1));
    }

    /// <summary>
    /// Verilen yondeki (gelen/giden) eslesmeleri okur; VT ya da tablo yoksa bos liste doner.
    /// </summary>
    public Task<IReadOnlyList<StokEslesmeKaydi>> OkuAsync(string gelenGiden)
    {
        return _db.RunWithConnectionAsync<IReadOnlyList<StokEslesmeKaydi>>(async baglanti =>
        {
            (bool vtVar, bool tabloVar) = await VarlikDurumuAsync(baglanti, _genelVt!, TabloTamAdi()).ConfigureAwait(false);
            if (!vtVar || !tabloVar)
            {
                // A missing database or table is treated as having no mappings, so callers need no
                // separate existence check.
                return Array.Empty<StokEslesmeKaydi>();
            }

            // Filters by direction only and orders by key type, key and then id, so rows with the
            // same key come out in insertion order.
            const string sql = "SELECT gelen_giden, karsi_vkn, anahtar_turu, anahtar, orijinal_ad, "
                + "[hesap_kodu], [stok_kodu], [stok_adi] "
                + "FROM *TABLO* WHERE [gelen_giden] = @gg ORDER BY [anahtar_turu], [anahtar], [id]";
            await using SqlCommand komut = ConnectionCache.CreateCommand(baglanti, sql.Replace("*TABLO*", TabloTamAdi()), new[]
            {
                ConnectionCache.CreateNVarCharParameter("@gg", gelenGiden, 10),
            });
            await using SqlDataReader okuyucu = await komut.ExecuteReaderAsync().ConfigureAwait(false);
            var liste = new List<StokEslesmeKaydi>();
            while (await okuyucu.ReadAsync().ConfigureAwait(false))
            {
                // Columns 4, 6 and 7 (original name, stock code, stock name) pass through
                // BosIseNull, so empty stored text reaches the record as null, while the
                // account code in column 5 stays as read.
                liste.Add(new StokEslesmeKaydi(
                    ConnectionCache.ReadNullableString(okuyucu, 0),
                    ConnectionCache.ReadNullableString(okuyucu, 1),
                    ConnectionCache.ReadNullableString(okuyucu, 2),
                    ConnectionCache.ReadNullableString(okuyucu, 3),
                    BosIseNull(ConnectionCache.ReadNullableString(okuyucu, 4)),
                    ConnectionCache.ReadNullableString(okuyucu, 5),
                    BosIseNull(ConnectionCache.ReadNullableString(okuyucu, 6)),
                    BosIseNull(ConnectionCache.ReadNullableString(okuyucu, 7))));
            }

            return liste;
        });
    }

    /// <summary>
    /// Verilen kayitlari eslesme tablosuna tek tek MERGE ile ekler ya da gunceller.
    /// Genel VT yoksa hata verir; tablo yoksa once olusturulur.
    /// </summary>
    public Task KaydetAsync(IReadOnlyList<StokEslesmeKaydi> kayitlar, string kaydeden)
    {
        ArgumentNullException.ThrowIfNull(kayitlar);
        // An empty list returns at once without opening a connection or checking the database.
        if (kayitlar.Count == 0)
        {
            return Task.CompletedTask;
        }

        return _db.RunWithConnectionAsync(async baglanti =>
        {
            (bool vtVar, bool tabloVar) = await VarlikDurumuAsync(baglanti, _genelVt!, TabloTamAdi()).ConfigureAwait(false);
            // Unlike the read methods, saving refuses to run against a missing database, because
            // the table cannot be created there.
            if (!vtVar)
            {
                throw new InvalidOperationException(_genelVt + " veritabani yok.");
            }

            if (!tabloVar)
            {
                // Creates the table on the first save into a database that lacks it; the MERGE
                // below relies on the table existing.
                await TabloyuOlusturAsync(baglanti).ConfigureAwait(false);
            }

            // Each record is sent as its own MERGE. Its match key is direction, counterparty tax
            // number, key type and key, so saving the same key twice updates that row instead of
            // adding a second one.
            foreach (StokEslesmeKaydi kayit in kayitlar)
            {
                // On a match the codes, names, saver and update time are overwritten, but the
                // creation time and kdv_orani stay unchanged. A new row takes both dates and
                // kdv_orani from the column defaults.
                await using SqlCommand komut = ConnectionCache.CreateCommand(baglanti,
                    $"MERGE {TabloTamAdi()} AS h "
                    + "USING (VALUES (@gg, @karsi, @tur, @anahtar, @orijinal, @hk, @sk, @sa, @kaydeden)) "
                    + "AS k (gelen_giden, karsi_vkn, anahtar_turu, anahtar, orijinal_ad, hesap_kodu, stok_kodu, stok_adi, kaydeden) "
                    + "ON h.[gelen_giden] = k.[gelen_giden] AND h.[karsi_vkn] = k.[karsi_vkn] AND h.[anahtar_turu] = k.[anahtar_turu] "
                    + "AND h.[anahtar] = k.[anahtar] "
                    + "WHEN MATCHED THEN UPDATE SET h.[hesap_kodu] = k.[hesap_kodu], h.[stok_kodu] = k.[stok_kodu], h.[stok_adi] = k.[stok_adi], "
                    + "h.[orijinal_ad] = k.[orijinal_ad], h.[kaydeden] = k.[kaydeden], h.[guncellenme_tarihi] = SYSDATETIME() "
                    + "WHEN NOT MATCHED THEN INSERT ([gelen_giden], [karsi_vkn], [anahtar_turu], [anahtar], [orijinal_ad], "
                    + "[hesap_kodu], [stok_kodu], [stok_adi], [kaydeden]) "
                    + "VALUES (k.gelen_giden, k.karsi_vkn, k.anahtar_turu, k.anahtar, k.orijinal_ad, k.hesap_kodu, k.stok_kodu, k.stok_adi, k.kaydeden);",
                    new[]
                    {
                        ConnectionCache.CreateNVarCharParameter("@gg", kayit.GelenGiden, 10),
                        ConnectionCache.CreateNVarCharParameter("@karsi", AlKisalt(kayit.KarsiVkn, KarsiVknMaxLength), KarsiVknMaxLength),
                        ConnectionCache.CreateNVarCharParameter("@tur", kayit.AnahtarTuru, 10),
                        ConnectionCache.CreateNVarCharParameter("@anahtar", AlKisalt(kayit.Anahtar, AnahtarMaxLength), AnahtarMaxLength),
                        ConnectionCache.CreateNVarCharParameter("@orijinal", AlKisalt(kayit.OrijinalAd, OrijinalAdMaxLength), OrijinalAdMaxLength),
                        ConnectionCache.CreateNVarCharParameter("@hk", AlKisalt(kayit.HesapKodu, AccountCodeMaxLength), AccountCodeMaxLength),
                        ConnectionCache.CreateNVarCharParameter("@sk", AlKisalt(kayit.StokKodu, AccountCodeMaxLength), AccountCodeMaxLength),
                        ConnectionCache.CreateNVarCharParameter("@sa", AlKisalt(kayit.StokAdi, StokAdiMaxLength), StokAdiMaxLength),
                        ConnectionCache.CreateNVarCharParameter("@kaydeden", AlKisalt(kaydeden, KaydedenMaxLength), KaydedenMaxLength),
                    });
                await komut.ExecuteNonQueryAsync().ConfigureAwait(false);
            }
        });
    }

    /// <summary>Tum kayitlari listeler; VT/tablo eksikse bos liste doner.</summary>
    public Task<IReadOnlyList<StokEslesmeSatiri>> ListeleAsync()
    {
        // Lists every direction, ordered by direction, counterparty and key, and includes id,
        // kdv_orani and the audit columns that OkuAsync leaves out.
        return _db.RunWithConnectionAsync<IReadOnlyList<StokEslesmeSatiri>>(async baglanti =>
        {
            (bool vtVar, bool tabloVar) = await VarlikDurumuAsync(baglanti, _genelVt!, TabloTamAdi()).ConfigureAwait(false);
            if (!vtVar || !tabloVar)
            {
                return Array.Empty<StokEslesmeSatiri>();
            }

            const string sql = "SELECT id, gelen_giden, karsi_vkn, anahtar_turu, anahtar, orijinal_ad, "
                + "[hesap_kodu], [stok_kodu], [stok_adi], [kdv_orani], yaratilma_tarihi, kaydeden, guncellenme_tarihi "
                + "FROM *TABLO* ORDER BY [gelen_giden], [karsi_vkn], [anahtar]";
            await using SqlCommand komut = ConnectionCache.CreateCommand(baglanti, sql.Replace("*TABLO*", TabloTamAdi()), Array.Empty<SqlParameter>());
            await using SqlDataReader okuyucu = await komut.ExecuteReaderAsync().ConfigureAwait(false);
            var liste = new List<StokEslesmeSatiri>();
            while (await okuyucu.ReadAsync().ConfigureAwait(false))
            {
                // The id, kdv_orani and both date columns are declared NOT NULL in the table, so
                // they are read directly without null handling. The text columns 5, 7, 8 and 11 go
                // through BosIseNull.
                liste.Add(new StokEslesmeSatiri(
                    okuyucu.GetInt32(0),
                    ConnectionCache.ReadNullableString(okuyucu, 1),
                    ConnectionCache.ReadNullableString(okuyucu, 2),
                    ConnectionCache.ReadNullableString(okuyucu, 3),
                    ConnectionCache.ReadNullableString(okuyucu, 4),
                    BosIseNull(ConnectionCache.ReadNullableString(okuyucu, 5)),
                    ConnectionCache.ReadNullableString(okuyucu, 6),
                    BosIseNull(ConnectionCache.ReadNullableString(okuyucu, 7)),
                    BosIseNull(ConnectionCache.ReadNullableString(okuyucu, 8)),
                    okuyucu.GetInt32(9),
                    okuyucu.GetDateTime(10),
                    BosIseNull(ConnectionCache.ReadNullableString(okuyucu, 11)),
                    okuyucu.GetDateTime(12)));
            }

            return liste;
        });
    }

    /// <summary>
    /// Verilen id'li kaydin hesap kodu, stok kodu ve stok adini gunceller; VT/tablo yoksa
    /// ya da kayit bulunamazsa false doner.
    /// </summary>
    public Task<bool> GuncelleAsync(int id, string? hesapKodu, string? stokKodu, string? stokAdi, string kaydeden)
    {
        // Updates only the account code, stock code, stock name, saver and update time. Direction,
        // counterparty and key are not changed, so the row's match key used by KaydetAsync stays
        // the same.
        return _db.RunWithConnectionAsync<bool>(async baglanti =>
        {
            (bool vtVar, bool tabloVar) = await VarlikDurumuAsync(baglanti, _genelVt!, TabloTamAdi()).ConfigureAwait(false);
            if (!vtVar || !tabloVar)
            {
                return false;
            }

            const string sql = "UPDATE *TABLO* SET [hesap_kodu] = @hk, [stok_kodu] = @sk, [stok_adi] = @sa, "
                + "[kaydeden] = @kaydeden, [guncellenme_tarihi] = SYSDATETIME() WHERE [id] = @id";
            await using SqlCommand komut = ConnectionCache.CreateCommand(baglanti, sql.Replace("*TABLO*", TabloTamAdi()), new[]
            {
                ConnectionCache.CreateNVarCharParameter("@hk", AlKisalt(hesapKodu, AccountCodeMaxLength), AccountCodeMaxLength),
                ConnectionCache.CreateNVarCharParameter("@sk", AlKisalt(stokKodu, AccountCodeMaxLength), AccountCodeMaxLength),
                ConnectionCache.CreateNVarCharParameter("@sa", AlKisalt(stokAdi, StokAdiMaxLength), StokAdiMaxLength),
                ConnectionCache.CreateNVarCharParameter("@kaydeden", AlKisalt(kaydeden, KaydedenMaxLength), KaydedenMaxLength),
                new SqlParameter("@id", SqlDbType.Int) { Value = id },
            });
            // Because id is the identity primary key, at most one row matches. The method returns
            // true when that row existed and false when it did not.
            return await komut.ExecuteNonQueryAsync().ConfigureAwait(false) > 0;
        });
    }

    /// <summary>Verilen id listesindeki kayıtları siler; silinen satır sayısı.</summary>
    public Task<int> SilAsync(IReadOnlyList<int> idler)
    {
        ArgumentNullException.ThrowIfNull(idler);
        // An empty id list returns zero without touching the database.
        if (idler.Count == 0)
        {
            return Task.FromResult(0);
        }

        return _db.RunWithConnectionAsync<int>(async baglanti =>
        {
            (bool vtVar, bool tabloVar) = await VarlikDurumuAsync(baglanti, _genelVt!, TabloTamAdi()).ConfigureAwait(false);
            if (!vtVar || !tabloVar)
            {
                return 0;
            }

            int toplam = 0;
            // Distinct removes repeated ids, so [3, 3, 5] runs two DELETEs and returns at most 2.
            foreach (int id in idler.Distinct())
            {
                const string sql = "DELETE FROM *TABLO* WHERE [id] = @id";
                await using SqlCommand komut = ConnectionCache.CreateCommand(baglanti, sql.Replace("*TABLO*", TabloTamAdi()), new[]
                {
                    new SqlParameter("@id", SqlDbType.Int) { Value = id },
                });
                // Adds up the rows each DELETE reports, so ids that no longer exist add nothing to
                // the total.
                toplam += await komut.ExecuteNonQueryAsync().ConfigureAwait(false);
            }

            return toplam;
        });
    }

    private async Task TabloyuOlusturAsync(SqlConnection baglanti)
    {
        // The IF OBJECT_ID guard leaves an existing table untouched. The column sizes come from
        // the length constants, and kdv_orani and both dates have defaults so MERGE inserts can
        // omit them.
        string ddl = $"IF OBJECT_ID(N'[dbo].[{Tablo}]', N'U') IS NULL "
            + $"CREATE TABLE [dbo].[{Tablo}] ([id] INT IDENTITY(1,1) NOT NULL CONSTRAINT [PK_{Tablo}] PRIMARY KEY, "
            + $"[gelen_giden] NVARCHAR(10) NOT NULL, [karsi_vkn] NVARCHAR({KarsiVknMaxLength}) NOT NULL, [anahtar_turu] NVARCHAR(10) NOT NULL, [anahtar] NVARCHAR({AnahtarMaxLength}) NOT NULL, "
            + $"[orijinal_ad] NVARCHAR({OrijinalAdMaxLength}) NOT NULL, [hesap_kodu] NVARCHAR({AccountCodeMaxLength}) NULL, "
            + $"[stok_kodu] NVARCHAR({AccountCodeMaxLength}) NULL, [stok_adi] NVARCHAR({StokAdiMaxLength}) NULL, [kdv_orani] INT NOT NULL DEFAULT(0), "
            + "[yaratilma_tarihi] DATETIME2(0) NOT NULL DEFAULT (SYSDATETIME()), "
            + $"[kaydeden] NVARCHAR({KaydedenMaxLength}) NOT NULL, [guncellenme_tarihi] DATETIME2(0) NOT NULL DEFAULT (SYSDATETIME())); ";
        // Running the DDL through the target database's own sys.sp_executesql makes the [dbo]
        // names in it resolve inside the general database, whatever database the connection is
        // using.
        string sql = $"EXEC [{_genelVt!.Replace("]", "]]")}].sys.sp_executesql @ddl";
        await using SqlCommand komut = ConnectionCache.CreateCommand(baglanti, sql, new[]
        {
            ConnectionCache.CreateNVarCharParameter("@ddl", ddl, -1),
        });
        await komut.ExecuteNonQueryAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Trims the value, then cuts it to the first enCok characters. A null value becomes an
    /// empty string, never null. For example, "  ABCDE  " with a limit of 3 gives "ABC".
    /// </summary>
    private static string? AlKisalt(string? deger, int enCok)
    {
        var s = (deger ?? "").Trim();
        return s.Length <= enCok ? s : s[..enCok];
    }

    /// <summary>
    /// Maps empty text to null and returns any other text unchanged. The argument must not be null,
    /// since its Length is read directly.
    /// </summary>
    private static string? BosIseNull(string deger)
    {
        return deger.Length == 0 ? null : deger;
    }
}
