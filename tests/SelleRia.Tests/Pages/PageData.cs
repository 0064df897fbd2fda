/*
 * AddTargetAsync returns the new target id, which callers pass to AddCheckAsync. Each check adds
 * one completed scheduled run with a connectivity, DNS and route row for that target. It returns
 * the run id so tests can edit the run or attach findings to it.
 */
namespace SelleRia.Tests.Pages;

/// <summary>
/// Targets and agent checks written straight into the tables the dashboard views read. An agent is a
/// ServerProfile named after it; its runs carry the name as AgentName and "{name} site" as location.
/// </summary>
internal static class PageData
{
    public static Task<int> AddTargetAsync(ConsoleFactory factory, string name, bool isActive = true) =>
        factory.ScalarAsync<int>(
            "INSERT INTO config.TargetEndpoint (TargetName, HostName, PortNumber, TargetRole, IsActive) VALUES (@name, @host, 446, N'Database', @isActive); SELECT CAST(SCOPE_IDENTITY() AS int);",
            new { name, host = $"{name.Replace(" ", "").ToLowerInvariant()}.example", isActive });

    public static async Task<long> AddCheckAsync(ConsoleFactory factory, int targetId, string agent, bool tcpSucceeded, string nextHop = "10.0.0.1")
    {
        // The profile is made only once per agent name, so repeated checks by one agent share its
        // ServerProfileId and AgentKey.
        await factory.ExecuteAsync(
            "IF NOT EXISTS (SELECT 1 FROM dbo.ServerProfile WHERE ServerName = @agent) INSERT INTO dbo.ServerProfile (ServerName, AgentKey) VALUES (@agent, NEWID());",
            new { agent });
        // INSERT…SELECT copies the profile's id and key into the run, which starts and completes
        // at the same instant.
        var runId = await factory.ScalarAsync<long>(
            "INSERT INTO dbo.SnapshotRun (ServerProfileId, AgentKey, AgentName, AgentLocation, RunType, OverallStatus, StartedUtc, CompletedUtc) SELECT ServerProfileId, AgentKey, @agent, CONCAT(@agent, N' site'), N'Scheduled', N'Completed', SYSUTCDATETIME(), SYSUTCDATETIME() FROM dbo.ServerProfile WHERE ServerName = @agent; SELECT CAST(SCOPE_IDENTITY() AS bigint);",
            new { agent });
        // Latency 12 ms and DNS Success are fixed; only TCP success and the next hop vary between
        // checks.
        await factory.ExecuteAsync(
            """
            INSERT INTO dbo.ConnectivityResult (SnapshotRunId, TargetEndpointId, TcpSucceeded, LatencyMs) VALUES (@runId, @targetId, @tcpSucceeded, 12);
            INSERT INTO dbo.DnsResult (SnapshotRunId, TargetEndpointId, DnsStatus) VALUES (@runId, @targetId, N'Success');
            INSERT INTO dbo.RouteResult (SnapshotRunId, TargetEndpointId, NextHop) VALUES (@runId, @targetId, @nextHop);
            """,
            new { runId, targetId, tcpSucceeded, nextHop });
        return runId;
    }
}
