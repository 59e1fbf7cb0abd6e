/*
 * Starts the example program on the database driver it is given and keeps its log lines. It hands
 * out bearer tokens by writing them into the running host's settings, and runs service calls and
 * SQL each in a DI scope of its own. SQL runs in the scope's transaction of the alerts unit of
 * work, which is committed when that scope is disposed.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Net.Http.Headers;
using Dapper.Transaction;
using Jalvavik.Api.Alerts.Abstract;
using Jalvavik.Api.Alerts.Dto;
using Jalvavik.Api.Alerts.Services;
using Jalvavik.Api.Data;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Jalvavik.Api.Alerts.Tests;

/// <summary>The example host on one database, with its log kept and tokens added at run time.</summary>
public class AlertsHost(string driver) : WebApplicationFactory<Program>, IAsyncLifetime
{
    public ConcurrentQueue<string> Logs { get; } = new();

    /// <summary>
    /// As a test fixture, the host starts first and lets its cleanup job's purge at start pass, so
    /// that the purge cannot take what the tests write next.
    /// </summary>
    public async Task InitializeAsync()
    {
        // Reading Services builds and starts the host.
        _ = Services;
        // A fixed wait, not a signal that the purge has finished.
        await Task.Delay(TimeSpan.FromSeconds(2));
    }

    /// <summary>
    /// Explicit, so it does not clash with the factory's own DisposeAsync, which returns ValueTask.
    /// </summary>
    Task IAsyncLifetime.DisposeAsync() => Task.CompletedTask;

    public static string Id() => Guid.NewGuid().ToString();

    public static AlertContent Content(ApiAlertSeverity severity = ApiAlertSeverity.Warning, string category = "domain",
        string title = "Title", string message = "Message", string? payload = "{\"a\":1}", DateTime? expiresAt = null)
        => new() { Severity = severity, Category = category, Title = title, Message = message, Payload = payload, ExpiresAt = expiresAt };

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        // Must be set before the host is built, since ExampleAuthConfigurator reads Alerts:Driver
        // to choose both the driver and its connection string.
        builder.UseSetting("Alerts:Driver", driver);
        builder.ConfigureLogging(logging => logging.AddProvider(new LogCollector(Logs)));
    }

    /// <summary>Adds a token of the sign-in stand-in to the host's settings.</summary>
    public HttpClient Client(string projectId, string accountId, string[] workspaceIds, string permission = "Alerts")
    {
        // The "N" format gives 32 hex digits with no ':', so the token cannot split the
        // configuration key.
        string token = Guid.NewGuid().ToString("N");
        var settings = Services.GetRequiredService<IConfiguration>();
        // Each request looks the token up again, so tokens added after startup work.
        settings[$"Auth:Tokens:{token}:ProjectId"] = projectId;
        settings[$"Auth:Tokens:{token}:AccountId"] = accountId;
        // Keys 0, 1, and so on bind as list items of ApiTokenMetaData. "Alerts" matches
        // ExamplePermissions.Alerts.
        settings[$"Auth:Tokens:{token}:Permissions:0"] = permission;
        for (int i = 0; i < workspaceIds.Length; i++)
        {
            settings[$"Auth:Tokens:{token}:LinkedWorkspaces:{i}:WorkspaceId"] = workspaceIds[i];
        }
        var client = CreateClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return client;
    }

    /// <summary>Calls the alerts service in a scope of its own, as host code does.</summary>
    public async Task<T> CallAsync<T>(Func<IApiAlertsService, Task<T>> call)
    {
        // Disposing the scope disposes its scoped unit of work, which commits whatever the call
        // left uncommitted.
        await using var scope = Services.CreateAsyncScope();
        return await call(scope.ServiceProvider.GetRequiredService<IApiAlertsService>());
    }

    public Task<List<T>> QueryAsync<T>(string sql, object? param = null)
        => InUnitOfWorkAsync(async t => (await t.QueryAsync<T>(sql, param)).ToList());

    public Task<int> ExecuteAsync(string sql, object? param = null)
        => InUnitOfWorkAsync(t => t.ExecuteAsync(sql, param));

    private async Task<T> InUnitOfWorkAsync<T>(Func<IDbTransaction, Task<T>> work)
    {
        await using var scope = Services.CreateAsyncScope();
        // Reads go through WriteAsync as well. With useTransaction true, the work joins the
        // scope's transaction, which is committed when the scope ends.
        return await scope.ServiceProvider
            .GetRequiredKeyedService<IUnitOfWork<IDbTransaction>>(ApiAlertsConsts.UnitOfWorkName)
            .WriteAsync(work, useTransaction: true);
    }
}

/// <summary>Keeps each log line as "Level: message".</summary>
internal sealed class LogCollector(ConcurrentQueue<string> logs) : ILoggerProvider, ILogger
{
    public ILogger CreateLogger(string categoryName) => this;
    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
    public bool IsEnabled(LogLevel logLevel) => true;
    /// <summary>
    /// The message holds the exception's text only if the formatter includes it.
    /// </summary>
    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
        Func<TState, Exception?, string> formatter) => logs.Enqueue($"{logLevel}: {formatter(state, exception)}");
    public void Dispose()
    {
    }
}

public class MariaDbHost() : AlertsHost("MySql");

public class PostgreSqlHost() : AlertsHost("PostgreSql");
