// Stand-in for Dapper.Transaction: Dapper's calls on a transaction, handed on to Dapper on the
// transaction's connection.
using System.Data;

namespace Dapper.Transaction;

public static class TransactionExtensions
{
    /// <summary>Runs a statement once, or once per row when <paramref name="param"/> is a list.</summary>
    public static int Execute(this IDbTransaction transaction, string sql, object? param = null)
        => transaction.Connection!.Execute(sql, param, transaction);

    /// <summary>Runs a statement once, or once per row when <paramref name="param"/> is a list.</summary>
    public static Task<int> ExecuteAsync(this IDbTransaction transaction, string sql, object? param = null)
        => transaction.Connection!.ExecuteAsync(sql, param, transaction);

    public static Task<IEnumerable<T>> QueryAsync<T>(this IDbTransaction transaction, string sql, object? param = null)
        => transaction.Connection!.QueryAsync<T>(sql, param, transaction);

    public static Task<T?> ExecuteScalarAsync<T>(this IDbTransaction transaction, string sql, object? param = null)
        => transaction.Connection!.ExecuteScalarAsync<T>(sql, param, transaction);
}
