/*
 * Seeds targets and incidents with parameterized SQL and exercises the incident pages as a Viewer.
 * It covers the open/resolved list and its Resolve post, the filtered and paged history, and the
 * details page with events, an assessment and related incidents. Each test resets the database,
 * builds rows through TargetAsync and IncidentAsync, and compares HTML-decoded page text. Times
 * are offsets from Now, so durations and the related-incident window come out exact.
 */
using System.Net;
using System.Text.RegularExpressions;

namespace SelleRia.Tests.Pages;

[Collection("Console")]
public sealed class IncidentPageTests(ConsoleFactory factory)
{
    /// <summary>
    /// UtcNow with its sub-second ticks removed, e.g. 12:00:05.734 becomes 12:00:05. Every offset
    /// built from it is a whole number of seconds. It is read once per test class.
    /// </summary>
    private static readonly DateTime Now = DateTime.UtcNow.AddTicks(-(DateTime.UtcNow.Ticks % TimeSpan.TicksPerSecond));

    /// <summary>
    /// LastDetectedUtc is always FirstUtc plus 30 minutes. A Resolved row gets ResolvedUtc at
    /// FirstUtc plus 90 minutes, which the resolved list shows as "1h 30m"; other statuses get
    /// NULL. The title doubles as the Fingerprint.
    /// </summary>
    private const string InsertIncident = """
        INSERT INTO dbo.Incident (TargetEndpointId, AgentName, Severity, Status, IncidentType, Title, FirstDetectedUtc, LastDetectedUtc, ResolvedUtc, Fingerprint)
        VALUES (@TargetId, @AgentName, @Severity, @Status, @IncidentType, @Title, @FirstUtc, DATEADD(minute, 30, @FirstUtc),
                CASE WHEN @Status = N'Resolved' THEN DATEADD(minute, 90, @FirstUtc) ELSE NULL END, @Title);
        SELECT CONVERT(bigint, SCOPE_IDENTITY());
        """;

    /// <summary>
    /// Each target gets host "{name}.example.com" on port 443, and the new int id is returned.
    /// </summary>
    private async Task<int> TargetAsync(string name) => await factory.ScalarAsync<int>(
        "INSERT INTO config.TargetEndpoint (TargetName, HostName, PortNumber) VALUES (@Name, @Host, 443); SELECT CONVERT(int, SCOPE_IDENTITY());",
        new { Name = name, Host = $"{name}.example.com" });

    /// <summary>
    /// By default this makes an open Critical RouteChange incident on agent-a, first detected two
    /// hours before Now. Callers override one field at a time and get the new bigint id.
    /// </summary>
    private async Task<long> IncidentAsync(int targetId, string title, string status = "Open", string severity = "Critical",
        string agentName = "agent-a", string incidentType = "RouteChange", DateTime? firstUtc = null) => await factory.ScalarAsync<long>(InsertIncident,
        new { TargetId = targetId, AgentName = agentName, Severity = severity, Status = status, IncidentType = incidentType, Title = title, FirstUtc = firstUtc ?? Now.AddHours(-2) });

    /// <summary>
    /// Decoding lets assertions use plain quotes and ampersands, which is why history links are
    /// matched with a bare &amp; rather than &amp;amp;.
    /// </summary>
    private static async Task<string> PageAsync(HttpClient client, string url) => WebUtility.HtmlDecode(await client.GetStringAsync(url));

    [Fact]
    public async Task Incidents_ListsOpenAndResolved_AndResolvingMovesTheOpenOne()
    {
        await factory.ResetAsync();
        var target = await TargetAsync("api");
        var open = await IncidentAsync(target, "Api route moved");
        await IncidentAsync(target, "Api dns rotated", status: "Resolved", incidentType: "DnsChange");
        var client = await factory.SignInAsync("Viewer");

        var page = await PageAsync(client, "/Incidents");
        // The page is split at the "Recently Resolved" heading so each title is checked in its own
        // section, with the open list before the heading.
        var (openPart, resolvedPart) = (page[..page.IndexOf("Recently Resolved")], page[page.IndexOf("Recently Resolved")..]);
        Assert.Contains($"<a href=\"/Incidents/Details?id={open}\">Api route moved</a>", openPart);
        // The open list shows "Route path changed" for the RouteChange incident.
        Assert.Contains("Route path changed", openPart);
        Assert.Contains("Api dns rotated", resolvedPart);
        Assert.Contains("1h 30m", resolvedPart);

        // The list page's Resolve handler takes the incident id as a form field and redirects.
        var response = await ConsoleFactory.PostFormAsync(client, "/Incidents", new() { ["id"] = open.ToString() }, "Resolve");

        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        page = await PageAsync(client, "/Incidents");
        Assert.Contains("No open incidents.", page);
        // The resolved incident now appears after the Recently Resolved heading.
        Assert.Contains("Api route moved", page[page.IndexOf("Recently Resolved")..]);
    }

    [Theory]
    [InlineData("Status=Resolved", "Resolved one")]
    [InlineData("Severity=Warning", "Warning one")]
    [InlineData("AgentName=agent-b", "Agent B one")]
    [InlineData("IncidentType=DnsChange", "Dns one")]
    public async Task History_FiltersByStatusSeverityAgentAndType(string query, string expectedTitle)
    {
        await factory.ResetAsync();
        // One base row plus four variants. Each variant differs from the base in one filtered
        // field only, so every query matches exactly one of the five rows.
        await SeedHistoryAsync(1);
        var client = await factory.SignInAsync("Viewer");

        var page = await PageAsync(client, $"/Incidents/History?{query}");

        Assert.Contains("Page 1 of 1 (1 incidents)", page);
        Assert.Contains(expectedTitle, page);
    }

    [Fact]
    public async Task History_Shows50APage_AndItsLinksKeepTheFilters()
    {
        await factory.ResetAsync();
        await SeedHistoryAsync(51);
        var client = await factory.SignInAsync("Viewer");

        var all = await PageAsync(client, "/Incidents/History");
        var first = await PageAsync(client, "/Incidents/History?Status=Open");
        var second = await PageAsync(client, "/Incidents/History?Status=Open&PageNumber=2");

        // 51 base rows plus 4 variants give 55. Status=Open drops only the resolved row, leaving
        // 54. At 50 a page that is two pages: 50 rows, then 4.
        Assert.Contains("Page 1 of 2 (55 incidents)", all);
        Assert.Contains("Page 1 of 2 (54 incidents)", first);
        Assert.Equal(50, Regex.Matches(first, "/Incidents/Details\\?id=").Count);
        // The Next link repeats Status=Open, so the filter survives paging.
        Assert.Contains("href=\"/Incidents/History?Status=Open&PageNumber=2\">Next", first);
        Assert.Contains("Page 2 of 2 (54 incidents)", second);
        Assert.Equal(4, Regex.Matches(second, "/Incidents/Details\\?id=").Count);
        Assert.Contains("href=\"/Incidents/History?Status=Open&PageNumber=1\">Previous", second);
        // The last page renders no Next link.
        Assert.DoesNotContain(">Next<", second);
    }

    /// <summary>
    /// baseRows open Critical RouteChange incidents on agent-a, then four that each differ in one
    /// filtered field.
    /// </summary>
    private async Task SeedHistoryAsync(int baseRows)
    {
        var target = await TargetAsync("api");
        // A sequence of parameter objects runs the insert once per item. FirstUtc steps back one
        // minute per row, so Route 1 is the newest.
        await factory.ExecuteAsync(InsertIncident, Enumerable.Range(1, baseRows).Select(n => new
        {
            TargetId = target, AgentName = "agent-a", Severity = "Critical", Status = "Open", IncidentType = "RouteChange",
            Title = $"Route {n}", FirstUtc = Now.AddMinutes(-n)
        }));
        await IncidentAsync(target, "Resolved one", status: "Resolved");
        await IncidentAsync(target, "Warning one", severity: "Warning");
        await IncidentAsync(target, "Agent B one", agentName: "agent-b");
        await IncidentAsync(target, "Dns one", incidentType: "DnsChange");
    }

    [Fact]
    public async Task Details_ShowsIncidentEventsAssessmentAndRelatedActivity_ResolvesIt_AndUnknownIdIs404()
    {
        await factory.ResetAsync();
        // Detection times are set for the related window. db's incident starts 3 minutes after
        // api's and is counted as related; old's starts hours earlier and is not.
        var id = await IncidentAsync(await TargetAsync("api"), "Api endpoint moved", incidentType: "DnsChange", firstUtc: Now.AddMinutes(-30));
        await IncidentAsync(await TargetAsync("db"), "Db route moved", agentName: "agent-b", firstUtc: Now.AddMinutes(-27));
        await IncidentAsync(await TargetAsync("old"), "Long ago", firstUtc: Now.AddHours(-5));
        // Two events for the incident, a DNS drift and a traceroute drift. The page shows the
        // second as "Traceroute / HopSummary", from its DiffCategory and FieldName.
        await factory.ExecuteAsync("""
            INSERT INTO dbo.IncidentEvent (IncidentId, EventType, DiffCategory, FieldName, EventSummary)
            VALUES (@Id, N'Drift', N'DNS', N'ResolvedAddresses', N'DNS changed. Baseline: 10.0.0.1 Current: 10.0.0.2');
            INSERT INTO dbo.IncidentEvent (IncidentId, EventType, DiffCategory, FieldName, EventSummary)
            VALUES (@Id, N'Drift', N'Traceroute', N'HopSummary', N'Route drift. Baseline: a > b > c Current: a > x > c');
            """, new { Id = id });
        var client = await factory.SignInAsync("Viewer");
        var url = $"/Incidents/Details?id={id}";

        var page = await PageAsync(client, url);

        Assert.Contains("Api endpoint moved", page);
        Assert.Contains("DNS changed. Baseline: 10.0.0.1 Current: 10.0.0.2", page);
        Assert.Contains("Traceroute / HopSummary", page);
        // The assessment text and "Medium (85%)" are asserted for this DnsChange incident with
        // both DNS and traceroute events.
        Assert.Contains("DNS endpoint rotation with route path change", page);
        Assert.Contains("Medium (85%)", page);
        Assert.Contains("1 related target detected within 3 minutes of this incident.", page);
        Assert.Contains("Db route moved", page);
        Assert.DoesNotContain("Long ago", page);

        // On the details page the id travels in the URL, so the Resolve post sends an empty form
        // and redirects back to the same URL.
        var response = await ConsoleFactory.PostFormAsync(client, url, new(), "Resolve");

        Assert.Equal(url, response.Headers.Location?.OriginalString);
        Assert.Equal("Resolved", await factory.ScalarAsync<string>("SELECT Status FROM dbo.Incident WHERE IncidentId = @Id", new { Id = id }));
        // Once resolved, the Resolve button is no longer rendered.
        Assert.DoesNotContain(">Resolve</button>", await PageAsync(client, url));
        // An id 100 past the last inserted one matches no incident and answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/Incidents/Details?id={id + 100}")).StatusCode);
    }
}
