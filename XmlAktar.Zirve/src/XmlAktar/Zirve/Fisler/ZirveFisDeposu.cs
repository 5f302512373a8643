/*
 * Lists stock vouchers for a year and optional month, and deletes vouchers with their movement
 * lines, both through ConnectionCache.RunWithConnectionAsync. Deletion opens an ambient
 * TransactionScope before the connection work, so each per-voucher delete runs in it, and the
 * scope is completed only after every delete has succeeded.
 */
using System.Data;
using System.Transactions;

using Microsoft.Data.SqlClient;

using ReceiptExport;
using XmlAktar.Cekirdek;
using XmlAktar.Zirve.Sql;

namespace XmlAktar.Zirve.Fisler;

/// <summary>
/// Fiş tablolarına erişim: listele ve çoklu-fiş silme (tek transaction içinde).
/// </summary>
public sealed class ZirveFisDeposu
{
    private readonly ConnectionCache _baglan;

    internal ZirveFisDeposu(Func<SqlConnection> acici)
        : this(new ConnectionCache(acici))
    {
    }

    internal ZirveFisDeposu(ConnectionCache baglan) => _baglan = baglan;

    public Task<IReadOnlyList<FisListeSatiri>> ListeleAsync(int yil, int? ay)
    {
        // A null month lists the whole year; values such as 0 or 13 are rejected before any
        // database access.
        if (ay.HasValue && (ay.Value is < 1 or > 12))
            throw new ArgumentOutOfRangeException(nameof(ay), "Ay 1..12 aralığında olmalı.");

        return _baglan.RunWithConnectionAsync(async con =>
        {
            await using var cmd = ConnectionCache.CreateCommand(con, Sorgular.FisListele,
                new SqlParameter("@Yil", SqlDbType.Int) { Value = yil },
                new SqlParameter("@Ay", SqlDbType.Int) { Value = (object?)ay ?? DBNull.Value });
            await using var reader = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
            var liste = new List<FisListeSatiri>();
            while (await reader.ReadAsync().ConfigureAwait(false))
                liste.Add(new FisListeSatiri(
                    reader.GetInt32(0),
                    reader.IsDBNull(1) ? null : reader.GetDateTime(1),
                    ConnectionCache.ReadNullableString(reader, 2),
                    ConnectionCache.ReadNullableString(reader, 3),
                    reader.IsDBNull(4) ? null : (decimal)reader.GetDouble(4),
                    reader.IsDBNull(5) ? null : (decimal)reader.GetDouble(5),
                    ConnectionCache.ReadNullableString(reader, 6),
                    reader.IsDBNull(7) ? null : reader.GetDateTime(7)));
            return (IReadOnlyList<FisListeSatiri>)liste;
        });
    }

    /// <summary>
    /// Verilen referans numaralı fişleri ve içindeki hareket satırlarını birlikte siler.
    /// Tek transaction: ya hepsi silinir ya hiçbiri. Silinen hareket satırı sayısını döner.
    /// </summary>
    public async Task<int> SilAsync(IReadOnlyList<int> refnolar)
    {
        ArgumentNullException.ThrowIfNull(refnolar);
        // An empty list returns 0 without opening a transaction or a connection.
        if (refnolar.Count == 0)
            return 0;

        // The async flow option keeps the ambient transaction across awaits, so the deletes run
        // within it; the whole batch is limited to five minutes.
        using var scope = new TransactionScope(
            TransactionScopeOption.Required,
            new TransactionOptions { IsolationLevel = System.Transactions.IsolationLevel.ReadCommitted, Timeout = TimeSpan.FromMinutes(5) },
            TransactionScopeAsyncFlowOption.Enabled);
        var toplam = await _baglan.RunWithConnectionAsync(async con =>
        {
            var silinen = 0;
            // One command is reused for every refno, and only the @Refno value changes between
            // runs.
            await using var cmd = ConnectionCache.CreateCommand(con, Sorgular.FisSilHarIleTopluca,
                new SqlParameter("@Refno", SqlDbType.Int),
                new SqlParameter("@SilinenHarSayisi", SqlDbType.Int) { Direction = ParameterDirection.Output });
            foreach (var refno in refnolar)
            {
                cmd.Parameters["@Refno"].Value = refno;
                await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
                // The output count is added after each run; for example, refnos 7 and 9 removing 3
                // and 2 lines give 5.
                silinen += (int)cmd.Parameters["@SilinenHarSayisi"].Value;
            }
            return silinen;
        }).ConfigureAwait(false);
        // This is reached only if no delete threw; otherwise disposing the uncompleted scope rolls
        // back every delete.
        scope.Complete();
        return toplam;
    }
}
