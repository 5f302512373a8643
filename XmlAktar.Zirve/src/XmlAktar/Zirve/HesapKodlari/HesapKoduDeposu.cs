/*
 * Loads, validates and saves one set of eleven account codes per invoice direction. It also lists
 * account-code pairs. Each public method borrows a connection through the shared ConnectionCache
 * and runs SQL built from string-table fragments. The _alanlar table drives that SQL in three
 * places: the column list, the parameter names and the validation loop. Reading, saving and
 * listing are independent and need no particular call order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using App.Strings;
using Microsoft.Data.SqlClient;
using ReceiptExport;
using XmlAktar.Cekirdek.Faturalar;
using XmlAktar.Cekirdek.Hesaplar;

namespace XmlAktar.Zirve.HesapKodlari;

public sealed class HesapKoduDeposu
{
    /// <summary>
    /// Serves both as the validation limit in KaydetAsync and as the declared size of every
    /// NVarChar parameter, so a value of up to 50 characters passes and 51 throws.
    /// </summary>
    private const int MaksimumAlanUzunlugu = 50;

    private readonly ConnectionCache _baglantiSaglayici;

    /// <summary>
    /// Wraps the connection factory in a new ConnectionCache so both constructors share one code
    /// path.
    /// </summary>
    internal HesapKoduDeposu(Func<SqlConnection> baglantiAc)
        : this(new ConnectionCache(baglantiAc))
    {
    }

    internal HesapKoduDeposu(ConnectionCache baglantiSaglayici)
    {
        _baglantiSaglayici = baglantiSaglayici;
    }

    /// <summary>
    /// Position matters here. GetSettingsAsync reads columns by index in this order, and
    /// KaydetAsync names each parameter with the prefix plus this index. For example, Kdv20 is
    /// entry 1, so its column is read at ordinal 1 and its value is bound to the prefix followed by
    /// "1". Reordering entries without updating both uses would mix up fields.
    /// </summary>
    private static readonly (string Ayar, Func<HesapKoduAyari, string> AlanOku)[] _alanlar =
    {
        (StringTable.GetString70(), h => h.Matrah20),
        (StringTable.GetString71(), h => h.Kdv20),
        (StringTable.GetString72(), h => h.Matrah10),
        (StringTable.GetString73(), h => h.Kdv10),
        (StringTable.GetString74(), h => h.Matrah1),
        (StringTable.GetString75(), h => h.Kdv1),
        (StringTable.GetString76(), h => h.KdvsizMatrah),
        (StringTable.GetString77(), h => h.Oiv),
        (StringTable.GetString78(), h => h.Yuvarlama),
        (StringTable.GetString79(), h => h.Kapatilacak),
        (StringTable.GetString80(), h => h.Tevkifat)
    };

    /// <summary>
    /// Maps the enum's zero value to one code and every other value to the other, so any
    /// non-default Yon shares a code.
    /// </summary>
    internal static string ToDirectionCode(Yon yon)
    {
        if (yon != default(Yon))
            return StringTable.GetString65();
        return StringTable.GetString66();
    }

    internal Task<HesapKoduAyari> GetSettingsAsync(Yon yon)
    {
        return _baglantiSaglayici.RunWithConnectionAsync<HesapKoduAyari>(async baglanti =>
        {
            // The column list comes from _alanlar, so the eleven selected columns follow the same
            // order as the ordinals read below.
            var selectSql = StringTable.GetString215() +
                            string.Join(StringTable.GetString216(), _alanlar.Select(a => a.Ayar)) +
                            StringTable.GetString217();

            await using var cmd = ConnectionCache.CreateCommand(baglanti, selectSql,
                ConnectionCache.CreateNVarCharParameter(StringTable.GetString198(), ToDirectionCode(yon), MaksimumAlanUzunlugu));
            await using var reader = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
            // If no row matches, the method returns HesapKoduAyari.Bos. If several match, each
            // overwrites the previous one and the last row read is returned.
            var ayar = HesapKoduAyari.Bos;
            while (await reader.ReadAsync().ConfigureAwait(false))
            {
                ayar = new HesapKoduAyari
                {
                    Matrah20 = ConnectionCache.ReadNullableString(reader, 0),
                    Kdv20 = ConnectionCache.ReadNullableString(reader, 1),
                    Matrah10 = ConnectionCache.ReadNullableString(reader, 2),
                    Kdv10 = ConnectionCache.ReadNullableString(reader, 3),
                    Matrah1 = ConnectionCache.ReadNullableString(reader, 4),
                    Kdv1 = ConnectionCache.ReadNullableString(reader, 5),
                    KdvsizMatrah = ConnectionCache.ReadNullableString(reader, 6),
                    Oiv = ConnectionCache.ReadNullableString(reader, 7),
                    Yuvarlama = ConnectionCache.ReadNullableString(reader, 8),
                    Kapatilacak = ConnectionCache.ReadNullableString(reader, 9),
                    Tevkifat = ConnectionCache.ReadNullableString(reader, 10)
                };
            }

            return ayar;
        });
    }

    public Task KaydetAsync(Yon yon, HesapKoduAyari ayar)
    {
        // All fields are checked before any connection is opened, so one oversized value aborts
        // the save and nothing is written.
        ArgumentNullException.ThrowIfNull(ayar, StringTable.GetString67());

        foreach (var (ayarAdi, alanOku) in _alanlar)
        {
            // A null field is measured and later stored as the string-table default, not as null.
            var deger = alanOku(ayar) ?? StringTable.GetString0();
            if (deger.Length > MaksimumAlanUzunlugu)
                throw new ArgumentException(
                    $"{ayarAdi}{StringTable.GetString68()}{MaksimumAlanUzunlugu}{StringTable.GetString69()}",
                    StringTable.GetString67());
        }

        return _baglantiSaglayici.RunWithConnectionAsync(async baglanti =>
        {
            int mevcutSatir;
            // Counts existing rows for this direction to decide between inserting and updating.
            await using (var sayacCmd = ConnectionCache.CreateCommand(baglanti, StringTable.GetString218(),
                             ConnectionCache.CreateNVarCharParameter(StringTable.GetString198(), ToDirectionCode(yon), MaksimumAlanUzunlugu)))
                mevcutSatir = (int)await sayacCmd.ExecuteScalarAsync().ConfigureAwait(false);

            // Both branches refer to the same indexed parameter names, which lets one parameter
            // list below serve either statement.
            var upsertSql = mevcutSatir == 0
                ? string.Concat(
                    StringTable.GetString220(),
                    string.Join(StringTable.GetString216(), _alanlar.Select(a => a.Ayar)),
                    StringTable.GetString221(),
                    string.Join(StringTable.GetString216(), _alanlar.Select((a, i) => StringTable.GetString144() + i)),
                    StringTable.GetString222())
                : string.Concat(
                    StringTable.GetString219(),
                    string.Join(StringTable.GetString216(), _alanlar.Select((a, i) => a.Ayar + StringTable.GetString145() + i)),
                    StringTable.GetString197());

            var parametreler = new List<SqlParameter>
            {
                ConnectionCache.CreateNVarCharParameter(StringTable.GetString198(), ToDirectionCode(yon), MaksimumAlanUzunlugu)
            };
            // Values are bound in _alanlar order with index suffixes matching the SQL text, and
            // nulls get the same substitution as in validation.
            parametreler.AddRange(_alanlar.Select((a, i) =>
                ConnectionCache.CreateNVarCharParameter(StringTable.GetString144() + i, a.AlanOku(ayar) ?? StringTable.GetString0(), MaksimumAlanUzunlugu)));

            await using var cmd = ConnectionCache.CreateCommand(baglanti, upsertSql, parametreler.ToArray());

            await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
        });
    }

    /// <summary>
    /// Returns each row's two columns in the order the query yields them. Either value may be null
    /// because of the nullable reads.
    /// </summary>
    public Task<IReadOnlyList<(string Ad, string Deger)>> DetayHesaplarAsync()
    {
        return _baglantiSaglayici.RunWithConnectionAsync<IReadOnlyList<(string Ad, string Deger)>>(async baglanti =>
        {
            await using var cmd = ConnectionCache.CreateCommand(baglanti, StringTable.GetString214());
            await using var reader = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
            var sonuclar = new List<(string, string)>();
            while (await reader.ReadAsync().ConfigureAwait(false))
                sonuclar.Add((ConnectionCache.ReadNullableString(reader, 0),
                              ConnectionCache.ReadNullableString(reader, 1)));
            return sonuclar;
        });
    }
}
