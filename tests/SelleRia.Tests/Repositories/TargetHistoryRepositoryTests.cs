/*
 * Tests the dashboard's per-target status and history queries against one seed of three targets,
 * two agents and five runs. Current status gives one row per target and agent, taken from that
 * agent's latest run; the summary and single-target lookups are built from those rows. The history
 * and drift queries page and count the same rows and can filter by an agent key. The run-level
 * queries return a run's drifts, the targets it checked and its incident path keys. Timestamps use
 * whole seconds so they round-trip through the database unchanged.
 */
using SelleRia.Console.Services;

namespace SelleRia.Tests.Repositories;

[Collection("Console")]
public sealed class TargetHistoryRepositoryTests(ConsoleFactory factory)
{
    // Whole seconds, as datetime2(0) keeps them.
    private static readonly DateTime Now = new(DateTime.UtcNow.Ticks / TimeSpan.TicksPerSecond * TimeSpan.TicksPerSecond, DateTimeKind.Utc);

    /// <summary>
    /// Ids of the seeded targets and runs, so assertions can name them.
    /// </summary>
    private sealed record Seed(int Api, int Db, int None, long Edge1Old, long Edge1Last, long ParisOld, long ParisDrift, long ParisLast);

    /// <summary>
    /// Target Api is checked by Edge1 (two runs, drift in both) and by an agent known only by its
    /// location Paris (a failure two days ago, an OK run with drift, a failure an hour ago); Db only
    /// by Edge1's last run; None by nobody.
    /// </summary>
    private async Task<Seed> SeedAsync()
    {
        await factory.ResetAsync();
        var api = await TargetAsync("api");
        var db = await TargetAsync("db");
        var none = await TargetAsync("none");
        var edge1 = await AgentAsync("srv-1");
        var paris = await AgentAsync("srv-2");

        // Each run completes one minute after it starts; the Paris failure two days back lies
        // outside any 24-hour count.
        var edge1Old = await RunAsync(edge1, "Edge1", "London", Now.AddHours(-3));
        var edge1Last = await RunAsync(edge1, "Edge1", "London", Now.AddHours(-2));
        var parisOld = await RunAsync(paris, null, "Paris", Now.AddDays(-2));
        var parisDrift = await RunAsync(paris, null, "Paris", Now.AddMinutes(-90));
        var parisLast = await RunAsync(paris, null, "Paris", Now.AddHours(-1));

        await CheckAsync(edge1Old, api, true, Now.AddHours(-3));
        await CheckAsync(edge1Last, api, true, Now.AddHours(-2));
        await CheckAsync(edge1Last, db, true, Now.AddHours(-2));
        await CheckAsync(parisOld, api, false, Now.AddDays(-2));
        await CheckAsync(parisDrift, api, true, Now.AddMinutes(-90));
        await CheckAsync(parisLast, api, false, Now.AddHours(-1));

        await DriftAsync(edge1Old, api, Now.AddHours(-3), "NextHop");
        await DriftAsync(edge1Last, api, Now.AddHours(-2), "HopCount");
        await DriftAsync(parisDrift, api, Now.AddMinutes(-90), "ResolvedAddresses");
        return new Seed(api, db, none, edge1Old, edge1Last, parisOld, parisDrift, parisLast);
    }

    [Fact]
    public async Task CurrentStatus_GivesOneRowPerAgentFromItsLatestRun_AndTheSummaryCountsThem()
    {
        var s = await SeedAsync();
        var repository = factory.Get<IDashboardRepository>();

        var rows = await repository.GetCurrentTargetStatusAsync();

        // Four rows: the api target once for each agent, db once for Edge1, and one row for the
        // unchecked target.
        Assert.Equal(4, rows.Count);
        var edge1 = Assert.Single(rows, r => r.TargetEndpointId == s.Api && r.AgentName == "Edge1");
        Assert.Equal(s.Edge1Last, edge1.SnapshotRunId);
        // TCP succeeded but there was drift, so Warning; DriftCount 2 counts drifts from both
        // Edge1 runs, while DriftDetected reflects only the latest.
        Assert.Equal(("Warning", true, 2, 0), (edge1.DashboardStatus, edge1.DriftDetected, edge1.DriftCount, edge1.FailureCount24h));
        // The last check is the run's completion time, start plus one minute.
        Assert.Equal(Now.AddHours(-2).AddMinutes(1), edge1.LastCheckUtc);
        Assert.Equal(("srv-1", "Success", "10.0.0.1", 12), (edge1.ServerName, edge1.DnsStatus, edge1.NextHop, edge1.LatencyMs ?? 0));
        var paris = Assert.Single(rows, r => r.TargetEndpointId == s.Api && r.AgentLocation == "Paris");
        Assert.Equal(s.ParisLast, paris.SnapshotRunId);
        // The latest TCP check failed, so Critical; there is no drift in that run, but one earlier
        // Paris drift is counted; only the failure an hour ago falls within 24 hours.
        Assert.Equal(("Critical", false, 1, 1), (paris.DashboardStatus, paris.DriftDetected, paris.DriftCount, paris.FailureCount24h));
        Assert.Equal(Now.AddHours(-1), paris.LastFailureUtc);
        Assert.Equal(Now.AddMinutes(-90), paris.LastDriftUtc);
        Assert.Equal("OK", Assert.Single(rows, r => r.TargetEndpointId == s.Db).DashboardStatus);
        // A target nobody checked still gets a row, with Unknown status and no run.
        var unknown = Assert.Single(rows, r => r.TargetEndpointId == s.None);
        Assert.Equal("Unknown", unknown.DashboardStatus);
        Assert.Null(unknown.SnapshotRunId);

        var summary = await repository.GetStatusSummaryAsync();
        // The total counts status rows, not targets, and the Unknown row adds to the total only.
        Assert.Equal((4, 1, 1, 1), (summary.TotalTargets, summary.Healthy, summary.Warning, summary.Critical));
        // Counts distinct targets, three here.
        Assert.Equal(3, await repository.GetActiveTargetCountAsync());

        // The worst row, as the pages pick it; an unchecked target still opens, an unknown id does not.
        Assert.Equal(s.ParisLast, (await repository.GetTargetAsync(s.Api))!.SnapshotRunId);
        // An unchecked target still returns a row.
        Assert.Equal("Unknown", (await repository.GetTargetAsync(s.None))!.DashboardStatus);
        Assert.Null(await repository.GetTargetAsync(-1));
    }

    [Fact]
    public async Task HistoryAndDriftPages_AgreeWithTheirCounts_UnderTheAgentKeyFilter()
    {
        var s = await SeedAsync();
        var repository = factory.Get<IDashboardRepository>();

        var all = await repository.GetTargetHistoryAsync(s.Api);
        // Every agent's runs for the target, newest start first: 1 hour, 90 minutes, 2 hours, 3
        // hours and 2 days ago.
        Assert.Equal([s.ParisLast, s.ParisDrift, s.Edge1Last, s.Edge1Old, s.ParisOld], all.Select(h => h.SnapshotRunId!.Value));
        // A successful run with drift is Warning and a failed run is Critical.
        Assert.Equal(["Critical", "Warning", "Warning", "Warning", "Critical"], all.Select(h => h.DashboardStatus));
        Assert.Equal(5, await repository.GetTargetHistoryCountAsync(s.Api));
        async Task<long[]> RunsOnPage(int page) => (await repository.GetTargetHistoryPageAsync(s.Api, page, 2)).Select(h => h.SnapshotRunId!.Value).ToArray();
        // Page 0 returns the same rows as page 1; page 3 with size 2 holds only the fifth run.
        Assert.Equal([s.ParisLast, s.ParisDrift], await RunsOnPage(0));
        Assert.Equal([s.Edge1Last, s.Edge1Old], await RunsOnPage(2));
        Assert.Equal([s.ParisOld], await RunsOnPage(3));

        // The key is the first non-blank of agent name, location, server name and host, matched
        // case-insensitively; Paris has no agent name.
        foreach (var (key, runs) in new[] { ("EDGE1", new[] { s.Edge1Last, s.Edge1Old }), ("paris", new[] { s.ParisLast, s.ParisDrift, s.ParisOld }), ("London", Array.Empty<long>()) })
        {
            // "London" finds nothing because Edge1 has an agent name, so its location is never
            // used as the key.
            Assert.Equal(runs.Length, await repository.GetTargetHistoryCountAsync(s.Api, key));
            Assert.Equal(runs, (await repository.GetTargetHistoryPageAsync(s.Api, 1, 10, key)).Select(h => h.SnapshotRunId!.Value));
        }

        var drifts = await repository.GetTargetDriftHistoryAsync(s.Api);
        // Drifts come newest first.
        Assert.Equal(["ResolvedAddresses", "HopCount", "NextHop"], drifts.Select(d => d.FieldName));
        Assert.Equal(3, await repository.GetTargetDriftHistoryCountAsync(s.Api));
        // Page 2 with size 2 holds only the third and oldest drift.
        Assert.Equal(["NextHop"], (await repository.GetTargetDriftHistoryPageAsync(s.Api, 2, 2)).Select(d => d.FieldName));
        Assert.Equal(2, await repository.GetTargetDriftHistoryCountAsync(s.Api, "edge1"));
        Assert.Equal(["HopCount", "NextHop"], (await repository.GetTargetDriftHistoryPageAsync(s.Api, 1, 10, "edge1")).Select(d => d.FieldName));
        Assert.Equal(1, await repository.GetTargetDriftHistoryCountAsync(s.Api, "Paris"));
        Assert.Equal(s.ParisDrift, Assert.Single(await repository.GetTargetDriftHistoryPageAsync(s.Api, 1, 10, "Paris")).SnapshotRunId);
    }

    [Fact]
    public async Task RunQueries_GiveItsDrifts_CheckedTargets_AndPathKeys()
    {
        var s = await SeedAsync();
        var repository = factory.Get<IDashboardRepository>();

        // One drift for this run, returned with the target name, the agent name and the drift
        // time.
        var drift = Assert.Single(await repository.GetDriftsForSnapshotRunAsync(s.Edge1Last));
        Assert.Equal((s.Api, "api", "Edge1", "HopCount", Now.AddHours(-2)), (drift.TargetEndpointId, drift.TargetName, drift.AgentName, drift.FieldName, drift.DriftUtc));
        // The limit keeps the two newest drifts across all runs.
        Assert.Equal(["ResolvedAddresses", "HopCount"], (await repository.GetRecentDriftsAsync(2)).Select(d => d.FieldName));

        Assert.Equal([s.Api, s.Db], await repository.GetCheckedTargetIdsForSnapshotRunAsync(s.Edge1Last));
        // Each key is the target id and the run's agent key joined by "|"; the Paris run has no
        // agent name, so its location is used.
        Assert.Equal([$"{s.Api}|Edge1", $"{s.Db}|Edge1"], await repository.GetCheckedIncidentPathKeysForSnapshotRunAsync(s.Edge1Last));
        Assert.Equal([$"{s.Api}|Paris"], await repository.GetCheckedIncidentPathKeysForSnapshotRunAsync(s.ParisLast));
    }

    /// <summary>
    /// The host name is built from the target name.
    /// </summary>
    private async Task<int> TargetAsync(string name) => await factory.ScalarAsync<int>(
        "INSERT INTO config.TargetEndpoint (TargetName, HostName, PortNumber) VALUES (@Name, @Host, 443); SELECT CONVERT(int, SCOPE_IDENTITY());",
        new { Name = name, Host = $"{name}.example.com" });

    /// <summary>
    /// Returns both the id and the agent key, because each run row needs both.
    /// </summary>
    private async Task<(int Id, Guid Key)> AgentAsync(string serverName)
    {
        var key = Guid.NewGuid();
        var id = await factory.ScalarAsync<int>(
            "INSERT INTO dbo.ServerProfile (ServerName, AgentKey) VALUES (@ServerName, @AgentKey); SELECT CONVERT(int, SCOPE_IDENTITY());",
            new { ServerName = serverName, AgentKey = key });
        return (id, key);
    }

    /// <summary>
    /// Completion is fixed at one minute after the start, which is what the last-check assertions
    /// expect.
    /// </summary>
    private async Task<long> RunAsync((int Id, Guid Key) agent, string? agentName, string location, DateTime startedUtc) => await factory.ScalarAsync<long>(
        """
        INSERT INTO dbo.SnapshotRun (ServerProfileId, AgentKey, AgentName, AgentHost, AgentLocation, RunType, OverallStatus, StartedUtc, CompletedUtc)
        VALUES (@ServerProfileId, @AgentKey, @AgentName, N'host-1', @Location, N'Scheduled', N'Completed', @StartedUtc, DATEADD(minute, 1, @StartedUtc));
        SELECT CONVERT(bigint, SCOPE_IDENTITY());
        """,
        new { ServerProfileId = agent.Id, AgentKey = agent.Key, AgentName = agentName, Location = location, StartedUtc = startedUtc });

    /// <summary>
    /// Writes the connectivity, DNS and route rows for one run and target with fixed values; only
    /// the TCP result changes, and that decides between Critical and the other statuses.
    /// </summary>
    private Task CheckAsync(long runId, int targetId, bool tcpSucceeded, DateTime atUtc) => factory.ExecuteAsync(
        """
        INSERT INTO dbo.ConnectivityResult (SnapshotRunId, TargetEndpointId, TcpSucceeded, LatencyMs, CreatedUtc) VALUES (@RunId, @TargetId, @TcpSucceeded, 12, @AtUtc);
        INSERT INTO dbo.DnsResult (SnapshotRunId, TargetEndpointId, DnsStatus, CreatedUtc) VALUES (@RunId, @TargetId, N'Success', @AtUtc);
        INSERT INTO dbo.RouteResult (SnapshotRunId, TargetEndpointId, NextHop, CreatedUtc) VALUES (@RunId, @TargetId, N'10.0.0.1', @AtUtc);
        """,
        new { RunId = runId, TargetId = targetId, TcpSucceeded = tcpSucceeded, AtUtc = atUtc });

    /// <summary>
    /// Writes a single Warning route drift for the given field.
    /// </summary>
    private Task DriftAsync(long runId, int targetId, DateTime atUtc, string fieldName) => factory.ExecuteAsync(
        """
        INSERT INTO dbo.DriftFinding (SnapshotRunId, TargetEndpointId, DiffCategory, Severity, FieldName, DiffMessage, CreatedUtc)
        VALUES (@RunId, @TargetId, N'Route', N'Warning', @FieldName, N'Changed', @AtUtc);
        """,
        new { RunId = runId, TargetId = targetId, FieldName = fieldName, AtUtc = atUtc });
}
