/*
 * Caches one opened SqlConnection per System.Transactions Transaction in a concurrent dictionary.
 * The first request for a transaction creates the connection through the factory, and later
 * requests reuse it. A handler on the transaction's completion event removes and disposes the
 * connection, so the dictionary only holds connections for transactions still running. Static
 * helpers build NVarChar parameters and commands bound to a connection, and read string columns
 * that may be NULL.
 */
#region

using System.Collections.Concurrent;
using System.Data;
using System.Runtime.ExceptionServices;
using System.Transactions;
using Microsoft.Data.SqlClient;

#endregion

namespace ReceiptExport;

/// <summary>
/// İşlem ilişkilendirmesiyle aynı bağlantıyı kullanan bağlantı havuzu.
/// </summary>
internal sealed partial class ConnectionCache
{
    /// <summary>
    /// Yeni havuzlanmış bağlantılar için geri çağırım fonksiyonu.
    /// </summary>
    private Func<SqlConnection> connectionFactory;

    /// <summary>
    /// İşlem içerisinde kullanılan bağlantılar.
    /// </summary>
    private readonly ConcurrentDictionary<Transaction, SqlConnection> connections;

    /// <summary>
    /// ConnectionCache yapıcı metodu.
    /// </summary>
    /// <param name="connectionFunction">Yeni havuzlanmış bağlantılar için geri çağırım fonksiyonu.</param>
    public ConnectionCache(Func<SqlConnection> connectionFunction)
    {
        // GetConnectionAsync opens every connection it gets and disposes it on failure or on a
        // lost race, so the factory should return a new, unopened connection on each call.
        connectionFactory = connectionFunction;

        connections = new ConcurrentDictionary<Transaction, SqlConnection>();
    }

    /// <summary>
    /// Toplam bağlantı sayısını döndürür.
    /// </summary>
    internal int ConnectionCount => connections.Count;

    /// <summary>
    /// Belirtilen geri çağırım fonksiyonunda kullanılacak geçerli bağlantı
    /// örneğini alırve fonksiyonu çalıştırır.
    /// </summary>
    /// <param name="callback">Geri çağırım fonksiyonu.</param>
    public Task RunWithConnectionAsync(Func<SqlConnection, Task> callback)
    {
        // Wraps the Task-returning callback as a Task<bool> so the generic overload can run it;
        // the true result is only a placeholder that callers of this overload never see.
        return RunWithConnectionAsync<bool>(CallbackAsync);

        async Task<bool> CallbackAsync(SqlConnection connection)
        {
            await callback(connection).ConfigureAwait(false);
            return true;
        }
    }

    /// <summary>
    /// Bir bağlantıyı açar.
    /// </summary>
    /// <param name="key">Bağlantının ilişkilendirileceği işlem nesnesi.</param>
    private async Task<SqlConnection> GetConnectionAsync(Transaction key)
    {
        // Fast path: the transaction already has an open connection, so it is reused and no new
        // one is opened.
        if (connections.TryGetValue(key, out var connection))
            return connection;

        connection = connectionFactory();

        try
        {
            // If opening fails, the connection is disposed and the original exception is rethrown
            // with its stack trace kept, and nothing is cached.
            await connection.OpenAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            await connection.DisposeAsync().ConfigureAwait(false);
            ExceptionDispatchInfo.Capture(ex).Throw();
        }

        // Two callers in the same transaction can both miss the lookup above; the one that loses
        // TryAdd disposes its own connection and returns the cached one, so each transaction keeps
        // exactly one connection.
        if (!connections.TryAdd(key, connection))
        {
            await connection.DisposeAsync().ConfigureAwait(false);
            return connections[key];
        }

        // Only the caller that added the connection subscribes, so it is disposed once; TryRemove
        // also makes a repeated event harmless.
        key.TransactionCompleted += (_, _) =>
        {
            if (connections.TryRemove(key, out SqlConnection? connection))
                connection.Dispose();
        };

        return connection;
    }

    /// <summary>
    /// SQL komutu için parametre oluşturur.
    /// </summary>
    /// <param name="deger">Parametre değeri.</param>
    /// <param name="name">Parametre adı.</param>
    /// <param name="size">Parametre uzunluğu.</param>
    internal static SqlParameter CreateNVarCharParameter(string name, string deger, int size)
    {
        // A null value is sent as SQL NULL through DBNull, and size sets the NVarChar length.
        return new SqlParameter(name, SqlDbType.NVarChar, size)
        {
            Value = deger ?? (object)DBNull.Value
        };
    }

    /// <summary>
    /// SQL sorgusu hazırlar.
    /// </summary>
    /// <param name="connection">İlgili bağlantı örneği.</param>
    /// <param name="cmdText">SQL sorgusu.</param>
    /// <param name="parametreler">SQL sorgu parametreleri.</param>
    internal static SqlCommand CreateCommand(SqlConnection connection, string cmdText, params SqlParameter[] parametreler)
    {
        var cmd = new SqlCommand(cmdText, connection);

        // Parameters are added in the order given; an empty array adds none.
        cmd.Parameters.AddRange(parametreler);

        return cmd;
    }

    internal static string ReadNullableString(SqlDataReader sqlDataReader, int ordinal)
    {
        // NULL becomes an empty string, so callers can't tell NULL from an empty value.
        return !sqlDataReader.IsDBNull(ordinal) ? sqlDataReader.GetString(ordinal) : string.Empty;
    }
}
