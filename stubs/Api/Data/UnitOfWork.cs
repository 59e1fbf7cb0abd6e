// Stand-in for the maker's unit of work (Jalvavik.Api.Data, .Provider and .Dependency): one
// MySqlConnector or Npgsql connection per scope, with a transaction begun when first needed.
using System.Data;
using Jalvavik.Api.Data.Provider;
using Microsoft.Extensions.DependencyInjection;
using MySqlConnector;
using Npgsql;

namespace Jalvavik.Api.Data.Provider
{
    public enum UnitOfWorkDriverType
    {
        MySql,
        PostgreSql
    }
}

namespace Jalvavik.Api.Data
{
    public interface IUnitOfWork<T>
    {
        /// <summary>The scope's transaction, begun on the first call.</summary>
        T GetActiveTransaction();

        void CommitActiveTransaction();

        void RollbackActiveTransaction();

        Task<TResult> ReadAsync<TResult>(Func<T, Task<TResult>> read);

        /// <summary>
        /// Writes in the scope's transaction, or, when <paramref name="useTransaction"/> is false,
        /// in one of its own on another connection, committed at once.
        /// </summary>
        Task<TResult> WriteAsync<TResult>(Func<T, Task<TResult>> write, bool useTransaction);
    }

    /// <summary>What the scope leaves uncommitted is committed when the scope ends.</summary>
    internal sealed class DbUnitOfWork<T> : IUnitOfWork<T>, IDisposable where T : class, IDbTransaction
    {
        private readonly Dependency.ApiUnitOfWorkOptions _options;
        private IDbConnection? _connection;
        private T? _transaction;

        public DbUnitOfWork(Dependency.ApiUnitOfWorkOptions options)
        {
            _options = options;
        }

        public T GetActiveTransaction()
        {
            _connection ??= Open();
            return _transaction ??= (T)_connection.BeginTransaction();
        }

        public void CommitActiveTransaction()
        {
            _transaction?.Commit();
            EndTransaction();
        }

        public void RollbackActiveTransaction()
        {
            _transaction?.Rollback();
            EndTransaction();
        }

        public Task<TResult> ReadAsync<TResult>(Func<T, Task<TResult>> read) => read(GetActiveTransaction());

        public async Task<TResult> WriteAsync<TResult>(Func<T, Task<TResult>> write, bool useTransaction)
        {
            if (useTransaction) return await write(GetActiveTransaction());

            using var connection = Open();
            using var transaction = (T)connection.BeginTransaction();
            var result = await write(transaction);
            transaction.Commit();
            return result;
        }

        public void Dispose()
        {
            try
            {
                CommitActiveTransaction();
            }
            finally
            {
                _connection?.Dispose();
            }
        }

        private void EndTransaction()
        {
            _transaction?.Dispose();
            _transaction = null;
        }

        private IDbConnection Open()
        {
            IDbConnection connection = _options.DriverType switch
            {
                UnitOfWorkDriverType.MySql => new MySqlConnection(_options.ConnectionString),
                UnitOfWorkDriverType.PostgreSql => new NpgsqlConnection(_options.ConnectionString),
                _ => throw new NotSupportedException($"Unexpected driver type {_options.DriverType}")
            };
            connection.Open();
            return connection;
        }
    }
}

namespace Jalvavik.Api.Data.Dependency
{
    /// <summary>Driver options that a module registers for its repositories.</summary>
    public class ApiUnitOfWorkDbDriverOptions
    {
        public UnitOfWorkDriverType DriverType { get; set; }
    }

    /// <summary>A unit of work's key and connection, set by the module and the host's configurator.</summary>
    public class ApiUnitOfWorkOptions
    {
        public string Key { get; set; } = "";
        public UnitOfWorkDriverType DriverType { get; set; }
        public string? ConnectionString { get; set; }
    }

    public static class UnitOfWorkInjectorExtension
    {
        /// <summary>Adds a scoped unit of work under the key that <paramref name="configure"/> sets.</summary>
        public static IServiceCollection AddUnitOfWorkSupport<T>(this IServiceCollection services,
            Action<ApiUnitOfWorkOptions> configure) where T : class, IDbTransaction
        {
            var options = new ApiUnitOfWorkOptions();
            configure(options);
            return services.AddKeyedScoped<IUnitOfWork<T>>(options.Key, (_, _) => new DbUnitOfWork<T>(options));
        }
    }
}
