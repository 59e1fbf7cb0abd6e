/*
 * Runs the alerts controller's HTTP actions against seeded alerts. SeedAsync publishes eight
 * alerts through the service via the host, backdates them with SQL to fix their order, and makes
 * one client per account. Each test then checks titles, counts and status codes from list,
 * unreadCount, markRead, markAllRead and dismiss. IClassFixture gives the tests of one concrete
 * class a single shared host, and each test seeds its own scenario first.
 */
using System.Net;
using System.Text.Json.Nodes;
using Jalvavik.Api.Alerts.Abstract;
using static Jalvavik.Api.Alerts.Tests.AlertsHost;

namespace Jalvavik.Api.Alerts.Tests;

/// <summary>The controller's actions over HTTP, for accounts of one project.</summary>
public abstract class ApiTests<THost>(THost host) : IClassFixture<THost> where THost : AlertsHost, new()
{
    /// <summary>
    /// A project with workspaces W1 and W2 linked to account A1, W1 alone linked to account A2 and
    /// W3 to none; alerts titled by audience, created in this order, one minute apart.
    /// </summary>
    private sealed class Scenario
    {
        public string Project = Id(), W1 = Id(), W2 = Id(), W3 = Id(), A1 = Id(), A2 = Id();
        public Dictionary<string, string> Alerts = new();
        public HttpClient Account1 = null!, Account2 = null!;
    }

    private async Task<Scenario> SeedAsync()
    {
        var s = new Scenario();
        // Order matters, since the loop dates each alert by its index. The tests expect the last
        // two never to show: one goes to a separate project id, one expired a minute ago.
        var publications = new (string Title, Func<Services.IApiAlertsService, Task<Core.Response.IApiResponse<Dto.AlertResponse>>> Publish)[]
        {
            ("project", a => a.PublishToProjectAsync(s.Project, Content(ApiAlertSeverity.Info, title: "project"))),
            ("w1", a => a.PublishToWorkspaceAsync(s.Project, s.W1, Content(ApiAlertSeverity.Warning, title: "w1"))),
            ("w2", a => a.PublishToWorkspaceAsync(s.Project, s.W2, Content(ApiAlertSeverity.Critical, title: "w2"))),
            ("a1", a => a.PublishToAccountAsync(s.Project, s.A1, Content(ApiAlertSeverity.Info, title: "a1"), s.W1)),
            ("a2", a => a.PublishToAccountAsync(s.Project, s.A2, Content(title: "a2"))),
            ("w3", a => a.PublishToWorkspaceAsync(s.Project, s.W3, Content(title: "w3"))),
            ("other project", a => a.PublishToProjectAsync(Id(), Content(title: "other project"))),
            ("expired", a => a.PublishToProjectAsync(s.Project, Content(title: "expired", expiresAt: DateTime.UtcNow.AddMinutes(-1)))),
        };
        for (int i = 0; i < publications.Length; i++)
        {
            string id = (await host.CallAsync(publications[i].Publish)).Response.Id;
            s.Alerts[publications[i].Title] = id;
            // CreatedAt becomes now plus (i − 60) minutes: project −60, w1 −59, w2 −58, a1 −57, up
            // to expired −53, so newest-first lists reverse publication order whatever the publish
            // timing.
            await host.ExecuteAsync("UPDATE Alert SET CreatedAt = @CreatedAt WHERE Id = @Id",
                new { Id = id, CreatedAt = DateTime.UtcNow.AddMinutes(i - 60) });
        }
        // A1's token links W1 and W2, A2's only W1, and none links W3; the tests take A1's visible
        // alerts to be a1, w2, w1 and project.
        s.Account1 = host.Client(s.Project, s.A1, [s.W1, s.W2]);
        s.Account2 = host.Client(s.Project, s.A2, [s.W1]);
        return s;
    }

    private static async Task<JsonNode> GetAsync(HttpClient client, string url)
    {
        var response = await client.GetAsync(url);
        // Fails on any status but 200 before the body is parsed.
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return JsonNode.Parse(await response.Content.ReadAsStringAsync())!;
    }

    private static string[] Titles(JsonNode list) => list["items"]!.AsArray().Select(a => (string)a!["title"]!).ToArray();

    private static async Task<string[]> TitlesAsync(HttpClient client, string query = "")
        => Titles(await GetAsync(client, "/api/alerts/list" + query));

    /// <summary>
    /// The count sits under the single-value "response", unlike a list's top-level items and
    /// totalCount.
    /// </summary>
    private static async Task<int> UnreadCountAsync(HttpClient client)
        => (int)(await GetAsync(client, "/api/alerts/unreadCount"))["response"]!["unreadCount"]!;

    private static async Task<HttpStatusCode> SendAsync(HttpClient client, HttpMethod method, string url)
        => (await client.SendAsync(new HttpRequestMessage(method, url))).StatusCode;

    [Fact]
    public async Task ListShowsTheAlertsVisibleToTheAccountNewestFirst()
    {
        var s = await SeedAsync();

        var list = await GetAsync(s.Account1, "/api/alerts/list");

        // Newest first: a1 (−57 min), w2, w1, project (−60).
        Assert.Equal(["a1", "w2", "w1", "project"], Titles(list));
        Assert.Equal(4, (int)list["totalCount"]!);
        Assert.Equal(("Account", "Info", s.W1), ((string)list["items"]![0]!["audience"]!, (string)list["items"]![0]!["severity"]!,
            (string)list["items"]![0]!["workspaceId"]!));
        Assert.Equal(["a2", "w1", "project"], await TitlesAsync(s.Account2));
    }

    [Fact]
    public async Task UnreadCountCountsTheVisibleUnreadAlerts()
    {
        var s = await SeedAsync();

        Assert.Equal(4, await UnreadCountAsync(s.Account1));
        Assert.Equal(3, await UnreadCountAsync(s.Account2));
    }

    [Fact]
    public async Task MarkReadMarksOneAlertForThisAccountOnly()
    {
        var s = await SeedAsync();

        Assert.Equal(HttpStatusCode.OK, await SendAsync(s.Account1, HttpMethod.Patch, $"/api/alerts/markRead?alertId={s.Alerts["w1"]}"));

        var w1 = (await GetAsync(s.Account1, "/api/alerts/list"))["items"]!.AsArray().Single(a => (string)a!["title"]! == "w1")!;
        Assert.True((bool)w1["isRead"]!);
        Assert.NotNull((DateTime?)w1["readAt"]);
        // Read state is per account: A1 drops from 4 to 3 while A2, who also sees w1, stays at 3.
        Assert.Equal(3, await UnreadCountAsync(s.Account1));
        Assert.Equal(3, await UnreadCountAsync(s.Account2));
    }

    [Fact]
    public async Task MarkAllReadMarksTheWorkspaceScopeThenEverything()
    {
        var s = await SeedAsync();

        Assert.Equal(HttpStatusCode.OK, await SendAsync(s.Account1, HttpMethod.Patch, $"/api/alerts/markAllRead?workspaceId={s.W1}"));
        // W1's scope also covered a1, published with W1, and the project alert, leaving only w2
        // unread.
        Assert.Equal(["w2"], await TitlesAsync(s.Account1, "?unreadOnly=true"));

        Assert.Equal(HttpStatusCode.OK, await SendAsync(s.Account1, HttpMethod.Patch, "/api/alerts/markAllRead"));
        Assert.Equal(0, await UnreadCountAsync(s.Account1));
        Assert.Equal(3, await UnreadCountAsync(s.Account2));
    }

    [Fact]
    public async Task DismissHidesTheAlertFromThisAccountOnly()
    {
        var s = await SeedAsync();
        string url = $"/api/alerts/dismiss?alertId={s.Alerts["project"]}";

        Assert.Equal(HttpStatusCode.OK, await SendAsync(s.Account1, HttpMethod.Delete, url));

        Assert.Equal(["a1", "w2", "w1"], await TitlesAsync(s.Account1));
        Assert.Equal(["a2", "w1", "project"], await TitlesAsync(s.Account2));
        // A second dismiss still answers 200, but markRead on the dismissed alert answers 404.
        Assert.Equal(HttpStatusCode.OK, await SendAsync(s.Account1, HttpMethod.Delete, url));
        Assert.Equal(HttpStatusCode.NotFound, await SendAsync(s.Account1, HttpMethod.Patch, $"/api/alerts/markRead?alertId={s.Alerts["project"]}"));
    }

    [Fact]
    public async Task ListFiltersByWorkspaceUnreadAndSeverityAndPages()
    {
        var s = await SeedAsync();
        await SendAsync(s.Account1, HttpMethod.Patch, $"/api/alerts/markRead?alertId={s.Alerts["a1"]}");

        // A workspace filter keeps that workspace's and project alerts; a1, tied to W1, drops out
        // with w1.
        Assert.Equal(["w2", "project"], await TitlesAsync(s.Account1, $"?workspaceId={s.W2}"));
        Assert.Equal(["w2", "w1", "project"], await TitlesAsync(s.Account1, "?unreadOnly=true"));
        Assert.Equal(["a1", "project"], await TitlesAsync(s.Account1, "?severity=Info"));

        // begin=1 skips the newest alert and count=2 takes two, while totalCount stays at all four
        // matches.
        var page = await GetAsync(s.Account1, "/api/alerts/list?begin=1&count=2");
        Assert.Equal(["w2", "w1"], Titles(page));
        Assert.Equal(4, (int)page["totalCount"]!);
        // Expected clamping: count=0 returns one item, count=1000 is reported as 100, begin=-3 as
        // 0.
        Assert.Equal(["a1"], await TitlesAsync(s.Account1, "?count=0"));
        Assert.Equal(100, (int)(await GetAsync(s.Account1, "/api/alerts/list?count=1000"))["count"]!);
        Assert.Equal(0, (int)(await GetAsync(s.Account1, "/api/alerts/list?begin=-3"))["begin"]!);
    }

    [Fact]
    public async Task AlertsTheAccountCannotSeeAreNotFound()
    {
        var s = await SeedAsync();

        // Each must answer 404 for both actions: a fresh Id() value, another account's alert, an
        // unlinked workspace's, another project's and an expired one.
        foreach (string alertId in new[] { Id(), s.Alerts["a2"], s.Alerts["w3"], s.Alerts["other project"], s.Alerts["expired"] })
        {
            Assert.Equal(HttpStatusCode.NotFound, await SendAsync(s.Account1, HttpMethod.Patch, $"/api/alerts/markRead?alertId={alertId}"));
            Assert.Equal(HttpStatusCode.NotFound, await SendAsync(s.Account1, HttpMethod.Delete, $"/api/alerts/dismiss?alertId={alertId}"));
        }
        // A2's count stays at 3, so A1's refused calls on a2 changed nothing for its owner.
        Assert.Equal(3, await UnreadCountAsync(s.Account2));
    }

    [Fact]
    public async Task RefusesMissingTokensPermissionsAndIds()
    {
        var s = await SeedAsync();
        var anonymous = host.CreateClient();
        var unknown = host.CreateClient();
        unknown.DefaultRequestHeaders.Add("Authorization", "Bearer unknown");
        var withoutPermission = host.Client(s.Project, s.A1, [s.W1], permission: "Other");

        Assert.Equal(HttpStatusCode.Unauthorized, await SendAsync(anonymous, HttpMethod.Get, "/api/alerts/list"));
        Assert.Equal(HttpStatusCode.Unauthorized, await SendAsync(unknown, HttpMethod.Get, "/api/alerts/unreadCount"));
        Assert.Equal(HttpStatusCode.Forbidden, await SendAsync(withoutPermission, HttpMethod.Get, "/api/alerts/list"));
        // Malformed ids answer 400 (12 and w1 are not UUIDs, dismiss lacks alertId); W3 is well
        // formed but unlinked, so 404.
        Assert.Equal(HttpStatusCode.BadRequest, await SendAsync(s.Account1, HttpMethod.Patch, "/api/alerts/markRead?alertId=12"));
        Assert.Equal(HttpStatusCode.BadRequest, await SendAsync(s.Account1, HttpMethod.Delete, "/api/alerts/dismiss"));
        Assert.Equal(HttpStatusCode.BadRequest, await SendAsync(s.Account1, HttpMethod.Get, "/api/alerts/list?workspaceId=w1"));
        Assert.Equal(HttpStatusCode.NotFound, await SendAsync(s.Account1, HttpMethod.Get, $"/api/alerts/unreadCount?workspaceId={s.W3}"));
        Assert.Equal(HttpStatusCode.NotFound, await SendAsync(s.Account1, HttpMethod.Patch, $"/api/alerts/markAllRead?workspaceId={s.W3}"));
        // A1 is still at 4, so none of the refused calls marked anything read.
        Assert.Equal(4, await UnreadCountAsync(s.Account1));
    }
}

/// <summary>
/// Each concrete class binds the shared tests to one database host, which xUnit creates once per
/// class and passes to the constructor.
/// </summary>
public class MariaDbApiTests(MariaDbHost host) : ApiTests<MariaDbHost>(host);

public class PostgreSqlApiTests(PostgreSqlHost host) : ApiTests<PostgreSqlHost>(host);
