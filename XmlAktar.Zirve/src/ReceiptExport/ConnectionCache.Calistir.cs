/*
 * The generic half of ConnectionCache: inside an ambient transaction the callback gets that
 * transaction's one cached connection; outside, a fresh connection from the factory, opened, used
 * and disposed.
 */
using System.Transactions;
using Microsoft.Data.SqlClient;

namespace ReceiptExport;

internal sealed partial class ConnectionCache
{
    /// <summary>
    /// Geçerli bağlantıyı alır, geri çağırım fonksiyonunu çalıştırır ve sonucunu döndürür.
    /// </summary>
    /// <param name="callback">Geri çağırım fonksiyonu.</param>
    public async Task<T> RunWithConnectionAsync<T>(Func<SqlConnection, Task<T>> callback)
    {
        // The cached connection stays open until its transaction completes.
        if (Transaction.Current is { } islem)
            return await callback(await GetConnectionAsync(islem).ConfigureAwait(false)).ConfigureAwait(false);

        await using var connection = connectionFactory();
        await connection.OpenAsync().ConfigureAwait(false);
        return await callback(connection).ConfigureAwait(false);
    }
}
