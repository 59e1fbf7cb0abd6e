// Stand-in for the maker's data migrators (Jalvavik.Api.Data.Migration): the table named by
// MigrationTableName records that the init script ran, so it runs once per database.
using System.Data;
using Dapper;
using Dapper.Transaction;
using Jalvavik.Monitoring.Abstract;

namespace Jalvavik.Api.Data.Migration;

public interface IApiDataMigrator<T>
{
    void ApplyMigrations(IServiceProvider serviceProvider, T transaction);
}

public abstract class BaseDapperDataMigrator : IApiDataMigrator<IDbTransaction>
{
    private const string InitScriptName = "Init";

    protected BaseDapperDataMigrator(IMonitoringService monitoring)
    {
        Monitoring = monitoring;
    }

    protected IMonitoringService Monitoring { get; }

    public abstract string MigrationTableName { get; }

    /// <summary>Column type of the history table's date, in the driver's dialect.</summary>
    protected abstract string DateTimeType { get; }

    protected abstract void ApplyInitScript(IDbTransaction transaction);

    public void ApplyMigrations(IServiceProvider serviceProvider, IDbTransaction transaction)
    {
        transaction.Execute($"CREATE TABLE IF NOT EXISTS {MigrationTableName} (Name VARCHAR(100) PRIMARY KEY, AppliedAt {DateTimeType} NOT NULL)");
        if (transaction.Connection!.ExecuteScalar<int>($"SELECT COUNT(*) FROM {MigrationTableName} WHERE Name = @Name",
                new { Name = InitScriptName }, transaction) > 0)
        {
            return;
        }

        ApplyInitScript(transaction);
        transaction.Execute($"INSERT INTO {MigrationTableName} (Name, AppliedAt) VALUES (@Name, @AppliedAt)",
            new { Name = InitScriptName, AppliedAt = DateTime.UtcNow });
        Monitoring.LogInformation($"Applied the init script, recorded in {MigrationTableName}");
    }
}

public abstract class BaseDapperMySqlDataMigrator : BaseDapperDataMigrator
{
    protected BaseDapperMySqlDataMigrator(IMonitoringService monitoring) : base(monitoring)
    {
    }

    protected override string DateTimeType => "DATETIME";
}

public abstract class BaseDapperPostgreSqlDataMigrator : BaseDapperDataMigrator
{
    protected BaseDapperPostgreSqlDataMigrator(IMonitoringService monitoring) : base(monitoring)
    {
    }

    protected override string DateTimeType => "TIMESTAMP";
}
