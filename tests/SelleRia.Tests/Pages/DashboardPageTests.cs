/*
 * Seeds targets, agent checks, an incident, a service heartbeat and an alert event straight into
 * the database. It then reads the dashboard as a Viewer, with and without the Agent query filter,
 * and checks the rendered counts, option lists, row order and links. A third test checks
 * PathSummaryRow's Status and SummaryText directly, with no HTTP involved.
 */
using SelleRia.Console.Pages;

namespace SelleRia.Tests.Pages;

[Collection("Console")]
public sealed class DashboardPageTests(ConsoleFactory factory)
{
    [Fact]
    public async Task TheDashboardShowsTheTargetsAndTheAgentFilterNarrowsThem()
    {
        await factory.ResetAsync();
        var payroll = await PageData.AddTargetAsync(factory, "Payroll DB");
        var orders = await PageData.AddTargetAsync(factory, "Orders DB");
        await PageData.AddCheckAsync(factory, payroll, "edge-a", tcpSucceeded: true);
        await PageData.AddCheckAsync(factory, payroll, "edge-b", tcpSucceeded: false);
        await PageData.AddCheckAsync(factory, orders, "edge-a", tcpSucceeded: true);
        // The incident belongs to Payroll DB; its id is read back with SCOPE_IDENTITY so the
        // incident link can be matched exactly.
        var incidentId = await factory.ScalarAsync<long>(
            "INSERT INTO dbo.Incident (TargetEndpointId, Severity, Status, IncidentType, Title, FirstDetectedUtc, LastDetectedUtc, Fingerprint) VALUES (@payroll, N'Critical', N'Open', N'ConnectivityFailure', N'Payroll DB unreachable', SYSUTCDATETIME(), SYSUTCDATETIME(), N'fp'); SELECT CAST(SCOPE_IDENTITY() AS bigint);",
            new { payroll });
        // One Running heartbeat under the alert service name and one successful alert sent now
        // feed the Alert Service Status and Alerts Sent Today cells.
        await factory.ExecuteAsync("INSERT INTO dbo.ServiceHeartbeat (ServiceName, LastHeartbeatUtc, Status) VALUES (N'SelleRia.AlertService', SYSUTCDATETIME(), N'Running'); INSERT INTO dbo.AlertEvent (IsSuccess, EmailSentUtc) VALUES (1, SYSUTCDATETIME());");
        var client = await factory.SignInAsync("Viewer");

        var all = await client.GetStringAsync("/");
        var edgeB = await client.GetStringAsync("/?Agent=edge-b");

        // Counts are per target and agent pair. Payroll DB is checked by edge-a and edge-b and
        // Orders DB by edge-a, giving 3 rows. Two of those rows succeeded on TCP, hence Healthy 2.
        Assert.Contains("<th>Total Targets</th><td>3</td>", all);
        Assert.Contains("<th>Healthy</th><td>2</td>", all);
        Assert.Contains("<th>Alerts Sent Today</th><td>1</td>", all);
        Assert.Contains("<th>Alert Service Status</th><td>Running</td>", all);
        Assert.Contains("<option>edge-a</option>", all);
        // One path-summary row per target, the worst first, drilling down to its worst agent.
        Assert.Contains($"<a href=\"/TargetDetails?id={payroll}&amp;agent=edge-b\">Payroll DB</a>", all);
        Assert.Matches(@"<td>Critical</td>\s*<td>1 OK / 1 Failed</td>", all);
        // Payroll DB has a failed path, so its row must come before Orders DB's; comparing the two
        // link positions checks that order.
        Assert.True(all.IndexOf($"id={payroll}&amp;agent", StringComparison.Ordinal) < all.IndexOf($"id={orders}&amp;agent", StringComparison.Ordinal));
        Assert.Contains($"<a href=\"/Incidents/Details?id={incidentId}\">Payroll DB unreachable</a>", all);
        // Two active targets are shown against a limit of 5.
        Assert.Contains("<th>Active Targets</th><td>2 of 5</td>", all);

        // With Agent=edge-b only the failing Payroll DB check remains: one row, counted Critical,
        // and Orders DB disappears.
        Assert.Contains("<th>Total Targets</th><td>1</td>", edgeB);
        Assert.Contains("<th>Critical</th><td>1</td>", edgeB);
        Assert.Contains("<option selected=\"selected\">edge-b</option>", edgeB);
        Assert.DoesNotContain("Orders DB", edgeB);
    }

    [Fact]
    public async Task AnAgentWithABlankNameIsFilteredByItsLocation()
    {
        await factory.ResetAsync();
        var payroll = await PageData.AddTargetAsync(factory, "Payroll DB");
        var runId = await PageData.AddCheckAsync(factory, payroll, "edge-c", tcpSucceeded: true);
        // Setting AgentName to a single space leaves only the AgentLocation that PageData wrote,
        // "edge-c site", to name the agent. The option text, the drill-down link and the filter
        // value therefore all use the location.
        await factory.ExecuteAsync("UPDATE dbo.SnapshotRun SET AgentName = N' ' WHERE SnapshotRunId = @runId;", new { runId });
        var client = await factory.SignInAsync("Viewer");

        var all = await client.GetStringAsync("/");
        var edgeC = await client.GetStringAsync("/?Agent=edge-c%20site");

        Assert.Contains("<option>edge-c site</option>", all);
        Assert.Contains($"<a href=\"/TargetDetails?id={payroll}&amp;agent=edge-c%20site\">Payroll DB</a>", all);
        Assert.Contains("<th>Total Targets</th><td>1</td>", edgeC);
    }

    [Theory]
    [InlineData(2, 0, 0, "OK", "2 OK / 0 Failed")]
    [InlineData(1, 2, 0, "Warning", "1 OK / 2 Warning / 0 Failed")]
    [InlineData(0, 1, 1, "Critical", "0 OK / 1 Warning / 1 Failed")]
    public void APathSummaryTakesItsWorstPath(int healthy, int warning, int critical, string status, string text)
    {
        // The worst non-zero count sets Status: 0/1/1 gives Critical. The Warning part appears in
        // SummaryText only when WarningPaths is non-zero, as in the 2/0/0 case.
        var row = new PathSummaryRow { HealthyPaths = healthy, WarningPaths = warning, CriticalPaths = critical };

        Assert.Equal(status, row.Status);
        Assert.Equal(text, row.SummaryText);
    }
}
