/*
 * Checks how the alerts host starts. On each backend, the first start creates the tables and
 * records the init script once. Startup throws ApiFatalException for an unknown driver or when the
 * jobs are registered without the alerts services. UseApiAlerts logs a warning when the cleanup
 * job is absent.
 */
using System.Collections.Concurrent;
using AlertsExample;
using Jalvavik.Api.Alerts.Dependency;
using Jalvavik.Api.Core.Exceptions;
using Jalvavik.Monitoring;
using Jalvavik.Monitoring.Abstract;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Jalvavik.Api.Alerts.Tests;

public abstract class MigrationTests<THost>(THost host) : IClassFixture<THost> where THost : AlertsHost, new()
{
    [Fact]
    public async Task FirstStartCreatesTablesAndSecondStartDoesNotRunInitScriptAgain()
    {
        // Dropping both alert tables and the history table makes the next host start as it would
        // on an empty database.
        await host.ExecuteAsync("DROP TABLE IF EXISTS AlertState");
        await host.ExecuteAsync("DROP TABLE IF EXISTS Alert");
        await host.ExecuteAsync("DROP TABLE IF EXISTS AlertsMigrationHistory");

        // The first host is disposed before the second is built, so the second start sees the
        // tables the first one created.
        using (var first = new THost())
        {
            _ = first.Services;
            Assert.Contains("Information: Applied the init script, recorded in AlertsMigrationHistory", first.Logs);
            Assert.DoesNotContain(first.Logs, l => l.StartsWith("Error"));
        }
        using var second = new THost();
        _ = second.Services;

        Assert.DoesNotContain(second.Logs, l => l.Contains("init script") || l.StartsWith("Error"));
        // Only one history row, Init, shows the second start recorded nothing new.
        Assert.Equal(["Init"], await second.QueryAsync<string>("SELECT Name FROM AlertsMigrationHistory"));
        // Both alerts tables exist.
        Assert.Equal([0], await second.QueryAsync<int>("SELECT COUNT(*) FROM Alert a JOIN AlertState s ON s.AlertId = a.Id"));
    }
}

public class MariaDbMigrationTests(MariaDbHost host) : MigrationTests<MariaDbHost>(host);

public class PostgreSqlMigrationTests(PostgreSqlHost host) : MigrationTests<PostgreSqlHost>(host);

public class StartupTests
{
    [Fact]
    public void UnknownDriverStopsTheHost()
    {
        using var host = new AlertsHost("42");
        // The failure surfaces when Services is first read, which is when the host builds.
        Assert.Throws<ApiFatalException>(() => host.Services);
    }

    [Fact]
    public void JobsNeedTheAlertsServices()
    {
        // Registering the jobs on an empty collection, without AddApiAlerts, throws right away.
        Assert.Throws<ApiFatalException>(() => new ServiceCollection().AddApiAlertsJobs());
    }

    [Fact]
    public void UseApiAlertsWarnsWhenTheJobsAreNotRegistered()
    {
        var logs = new ConcurrentQueue<string>();
        var builder = WebApplication.CreateBuilder();
        builder.Logging.AddProvider(new LogCollector(logs));
        builder.Configuration["Alerts:Driver"] = "MySql";
        ExampleAuthConfigurator.Settings = builder.Configuration;
        builder.Services.AddSingleton<IMonitoringService, MonitoringService>();
        builder.Services.AddApiAlerts<ExampleAuthConfigurator, ExamplePermissions>();

        // The migration check is skipped, so no database is needed. Only AddApiAlerts was called,
        // not AddApiAlertsJobs, so the warning is expected.
        builder.Build().UseApiAlerts(skipMigrationCheck: true);

        Assert.Contains(logs, l => l.StartsWith("Warning: ApiAlertsCleanupBackgroundService is not registered"));
    }
}
