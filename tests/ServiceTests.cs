/*
 * Runs the alerts service's publish, validation, retract, purge and startup cleanup calls through
 * a host fixture that every test in a class shares, then reads the database rows back with SQL.
 * The abstract class is run once per backend through the MariaDb and PostgreSql subclasses at the
 * end. Each test filters its queries by a project id from Id(), so rows left by other tests in the
 * same database do not affect its asserts. The purge test is the exception and first clears old
 * rows itself.
 */
using System.Text.Json.Nodes;
using Jalvavik.Api.Alerts.Abstract;
using Jalvavik.Api.Alerts.Dto;
using Jalvavik.Api.Alerts.Services;
using Jalvavik.Api.Core.Enums;
using Jalvavik.Api.Core.Response;

using static Jalvavik.Api.Alerts.Tests.AlertsHost;

namespace Jalvavik.Api.Alerts.Tests;

/// <summary>Host code's calls: publish, retract, purge, and the cleanup job.</summary>
public abstract class ServiceTests<THost>(THost host) : IClassFixture<THost> where THost : AlertsHost, new()
{
    /// <summary>
    /// Row shape for reading Alert columns back by name. Audience and Severity are read as strings,
    /// so the asserts compare the stored text names such as "Account" and "Critical".
    /// </summary>
    public class StoredAlert
    {
        public string Audience { get; set; } = "";
        public string? WorkspaceId { get; set; }
        public string? AccountId { get; set; }
        public string Severity { get; set; } = "";
        public string Title { get; set; } = "";
        public string Payload { get; set; } = "";
        public DateTime ExpiresAt { get; set; }
    }

    [Fact]
    public async Task PublishStoresTheAlertForItsAudience()
    {
        string project = Id(), workspace = Id(), account = Id();
        // A fixed UTC expiry lets the test check that an explicit value is stored and returned
        // unchanged.
        var expiresAt = new DateTime(2030, 1, 2, 3, 4, 5, DateTimeKind.Utc);

        var toWorkspace = await host.CallAsync(s => s.PublishToWorkspaceAsync(project, workspace, Content(title: "w")));
        var toAccount = await host.CallAsync(s => s.PublishToAccountAsync(project, account,
            Content(ApiAlertSeverity.Critical, title: "a", expiresAt: expiresAt)));

        Assert.True(toWorkspace.IsApiSuccess);
        Assert.Equal(ApiAlertAudience.Workspace, toWorkspace.Response.Audience);
        Assert.Equal(ApiAlertSeverity.Warning, toWorkspace.Response.Severity);
        Assert.Equal("{\"a\":1}", toWorkspace.Response.Payload);
        // Without an explicit expiry, the alert expires about 90 days after publishing. Both
        // bounds are taken after the call returns, so the returned value must fall within the
        // minute before that moment.
        Assert.InRange(toWorkspace.Response.ExpiresAt, DateTime.UtcNow.AddDays(90).AddMinutes(-1), DateTime.UtcNow.AddDays(90));
        Assert.Equal(expiresAt, toAccount.Response.ExpiresAt);

        // ORDER BY Title puts "a" before "w", so stored[0] is the account alert and stored[1] is
        // the workspace alert.
        var stored = await host.QueryAsync<StoredAlert>(
            "SELECT Audience, WorkspaceId, AccountId, Severity, Title, Payload, ExpiresAt FROM Alert WHERE ProjectId = @project ORDER BY Title",
            new { project });
        Assert.Equal(2, stored.Count);
        // Each audience fills only its own target column. Account alerts leave WorkspaceId null,
        // and workspace alerts leave AccountId null.
        Assert.Equal(("Account", null, account, "Critical", expiresAt),
            (stored[0].Audience, stored[0].WorkspaceId, stored[0].AccountId, stored[0].Severity, stored[0].ExpiresAt));
        Assert.Equal(("Workspace", workspace, null, "Warning"),
            (stored[1].Audience, stored[1].WorkspaceId, stored[1].AccountId, stored[1].Severity));
        // The payload is parsed instead of compared as text, so reformatting by the store does not
        // fail the check.
        Assert.Equal(1, (int)JsonNode.Parse(stored[1].Payload)!["a"]!);
    }

    [Fact]
    public async Task PublishRefusesEachInvalidInputAndStoresNothing()
    {
        string project = Id(), bad = "not-a-uuid";
        // Each case pairs one call with the exact validation message it must return. The length
        // cases are one over each limit: 101 for Category and 256 for Title. A blank " " category
        // is also refused.
        var cases = new (Func<IApiAlertsService, Task<IApiResponse<AlertResponse>>> Publish, string Message)[]
        {
            (s => s.PublishToProjectAsync(bad, Content()), "ProjectId must be a valid UUID"),
            (s => s.PublishToWorkspaceAsync(project, bad, Content()), "WorkspaceId must be a valid UUID"),
            (s => s.PublishToAccountAsync(project, bad, Content()), "AccountId must be a valid UUID"),
            (s => s.PublishToAccountAsync(project, Id(), Content(), bad), "WorkspaceId must be a valid UUID"),
            (s => s.PublishToProjectAsync(project, Content((ApiAlertSeverity)9)), "Severity is not valid"),
            (s => s.PublishToProjectAsync(project, Content(category: " ")), "Category is required and must not exceed 100 characters"),
            (s => s.PublishToProjectAsync(project, Content(category: new string('c', 101))), "Category is required and must not exceed 100 characters"),
            (s => s.PublishToProjectAsync(project, Content(title: "")), "Title is required and must not exceed 255 characters"),
            (s => s.PublishToProjectAsync(project, Content(title: new string('t', 256))), "Title is required and must not exceed 255 characters"),
            (s => s.PublishToProjectAsync(project, Content(message: "")), "Message is required"),
            (s => s.PublishToProjectAsync(project, Content(payload: "{\"a\":")), "Payload must be a valid JSON document"),
        };

        foreach (var (publish, message) in cases)
        {
            var result = await host.CallAsync(publish);
            Assert.Equal((ResponseErrorCode.ValidationError, message), (result.ErrorCode, result.Message));
        }
        // None of the refused calls may leave a row, including those that passed a valid project
        // id.
        Assert.Empty(await host.QueryAsync<string>("SELECT Id FROM Alert WHERE ProjectId = @project", new { project }));
    }

    [Fact]
    public async Task RetractExpiresTheAlert()
    {
        string project = Id();
        var alert = (await host.CallAsync(s => s.PublishToProjectAsync(project, Content()))).Response;

        // "1" is not a UUID, so it fails validation. A well-formed but unknown id returns NotFound
        // instead.
        Assert.Equal(ResponseErrorCode.ValidationError, (await host.CallAsync(s => s.RetractAlertAsync("1"))).ErrorCode);
        Assert.Equal(ResponseErrorCode.NotFound, (await host.CallAsync(s => s.RetractAlertAsync(Id()))).ErrorCode);
        Assert.True((await host.CallAsync(s => s.RetractAlertAsync(alert.Id))).IsApiSuccess);

        // Retracting keeps the row and sets its ExpiresAt to now or earlier.
        Assert.True((await host.QueryAsync<DateTime>("SELECT ExpiresAt FROM Alert WHERE Id = @Id", new { alert.Id })).Single() <= DateTime.UtcNow);
        var viewer = new AlertViewer { ProjectId = project, AccountId = Id(), LinkedWorkspaceIds = [] };
        // A retracted alert no longer counts toward what a viewer of the project sees.
        Assert.Equal(0, (await host.CallAsync(s => s.GetAlertsAsync(viewer, false, null, 0, 20))).TotalCount);
    }

    [Fact]
    public async Task PurgeDeletesAlertsExpiredMoreThanSevenDaysAgoWithTheirState()
    {
        string project = Id(), account = Id();
        // Purge is not scoped to a project, so this first call clears old rows from other tests.
        // After it, DeletedCount can only count this test's row.
        await host.CallAsync(s => s.PurgeExpiredAlertsAsync());
        var old = (await host.CallAsync(s => s.PublishToAccountAsync(project, account, Content()))).Response;
        var recent = (await host.CallAsync(s => s.PublishToProjectAsync(project, Content(expiresAt: DateTime.UtcNow.AddDays(-6))))).Response;
        var viewer = new AlertViewer { ProjectId = project, AccountId = account, LinkedWorkspaceIds = [] };
        // Marking the alert read creates an AlertState row for the account, which the purge must
        // delete along with the alert.
        Assert.True((await host.CallAsync(s => s.MarkReadAsync(viewer, old.Id))).IsApiSuccess);
        // Moving the expiry back 8 days puts this alert past the 7-day cutoff. The recent alert
        // expired only 6 days ago, so it stays.
        await host.ExecuteAsync("UPDATE Alert SET ExpiresAt = @ExpiresAt WHERE Id = @Id", new { old.Id, ExpiresAt = DateTime.UtcNow.AddDays(-8) });

        var purged = await host.CallAsync(s => s.PurgeExpiredAlertsAsync());

        Assert.Equal(1, purged.Response.DeletedCount);
        Assert.Equal([recent.Id], await host.QueryAsync<string>("SELECT Id FROM Alert WHERE ProjectId = @project", new { project }));
        Assert.Empty(await host.QueryAsync<string>("SELECT AlertId FROM AlertState WHERE AccountId = @account", new { account }));
    }

    [Fact]
    public async Task CleanupJobPurgesWhenTheHostStarts()
    {
        string project = Id();
        await host.CallAsync(s => s.PublishToProjectAsync(project, Content(expiresAt: DateTime.UtcNow.AddDays(-8))));

        // A second host is built so that its startup runs the cleanup job. Reading Services is
        // what starts it.
        using var started = new THost();
        _ = started.Services;
        // The job runs in the background, so the test polls up to 100 times at 100 ms, about 10
        // seconds, for its log line.
        for (int i = 0; i < 100 && !started.Logs.Any(l => l.Contains("expired more than 7 days ago")); i++)
        {
            await Task.Delay(100);
        }

        Assert.Contains(started.Logs, l => l.StartsWith("Information: Deleted ") && l.EndsWith(" alert(s) that expired more than 7 days ago."));
        // The check uses the fixture's host, which reads the same database the started host
        // cleaned.
        Assert.Empty(await host.QueryAsync<string>("SELECT Id FROM Alert WHERE ProjectId = @project", new { project }));
    }
}

/// <summary>
/// Binds the shared tests to the MariaDB fixture.
/// </summary>
public class MariaDbServiceTests(MariaDbHost host) : ServiceTests<MariaDbHost>(host);

/// <summary>
/// Binds the shared tests to the PostgreSQL fixture.
/// </summary>
public class PostgreSqlServiceTests(PostgreSqlHost host) : ServiceTests<PostgreSqlHost>(host);
