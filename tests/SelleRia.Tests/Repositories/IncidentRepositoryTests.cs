/*
 * Tests incident storage in the dashboard repository: fingerprint lookup of open incidents,
 * events, details with related incidents, resolving, the queue of snapshot runs awaiting incident
 * processing, and the filtered history with its count. Incidents and runs are placed at minute
 * offsets from a fixed base time, so order and nearness are known in advance. Each test resets the
 * shared database first.
 */
using SelleRia.Console.Models;
using SelleRia.Console.Services;

namespace SelleRia.Tests.Repositories;

[Collection("Console")]
public sealed class IncidentRepositoryTests(ConsoleFactory factory)
{
    /// <summary>
    /// A fixed UTC base, so minute offsets give predictable order and spacing.
    /// </summary>
    private static readonly DateTime T0 = new(2025, 1, 1, 12, 0, 0, DateTimeKind.Utc);

    private IDashboardRepository Repository => factory.Get<IDashboardRepository>();

    /// <summary>
    /// The fingerprint is the lookup key for open incidents; both detection times get the same
    /// offset, and the defaults make an open critical DNS change from agent-a.
    /// </summary>
    private Task<long> CreateAsync(int targetId, string fingerprint, int minutes, string status = "Open", string severity = "Critical", string agent = "agent-a", string type = "DnsChange") =>
        Repository.CreateIncidentAsync(new Incident
        {
            TargetEndpointId = targetId, AgentName = agent, Severity = severity, Status = status, IncidentType = type,
            Title = $"{type} on {targetId}", Summary = "Baseline: 1.1.1.1 Current: 2.2.2.2", Fingerprint = fingerprint,
            FirstDetectedUtc = T0.AddMinutes(minutes), LastDetectedUtc = T0.AddMinutes(minutes)
        });

    private Task<int> AddTargetAsync(string name) => factory.ScalarAsync<int>(
        "INSERT INTO config.TargetEndpoint (TargetName, HostName, PortNumber) VALUES (@Name, @Name, 443); SELECT CAST(SCOPE_IDENTITY() AS int);",
        new { Name = name });

    /// <summary>
    /// Adds a run for server profile 1; a processed run gets IncidentProcessedUtc set to the base
    /// time, otherwise it stays null and the run counts as awaiting processing.
    /// </summary>
    private Task<long> AddRunAsync(int minutes, bool processed = false) => factory.ScalarAsync<long>("""
        INSERT INTO dbo.SnapshotRun (ServerProfileId, AgentKey, RunType, StartedUtc, IncidentProcessedUtc)
        VALUES (1, NEWID(), N'Scheduled', @StartedUtc, @ProcessedUtc);
        SELECT CAST(SCOPE_IDENTITY() AS bigint);
        """, new { StartedUtc = T0.AddMinutes(minutes), ProcessedUtc = processed ? T0 : (DateTime?)null });

    [Fact]
    public async Task IncidentRecording_FingerprintUpdateEventsDetailsAndResolve()
    {
        await factory.ResetAsync();
        var targetId = await AddTargetAsync("api.example.com");
        var runId = await AddRunAsync(5);
        var id = await CreateAsync(targetId, "fp-a", 0);
        var nearId = await CreateAsync(targetId, "fp-b", 10);
        // The offsets 0, 10 and 16 minutes matter: the details below list the 10-minute incident
        // as related to the first one but not the 16-minute one.
        await CreateAsync(targetId, "fp-c", 16);

        var open = await Repository.GetOpenIncidentByFingerprintAsync("fp-a");
        Assert.Equal(id, open!.IncidentId);
        // The open-incident lookup also returns the name of the incident's target.
        Assert.Equal("api.example.com", open.TargetName);
        Assert.Null(await Repository.GetOpenIncidentByFingerprintAsync("fp-unknown"));

        // Moves the last-detected time past the base time and links the incident to this run.
        await Repository.UpdateOpenIncidentLastDetectedAsync(id, runId);
        await Repository.CreateIncidentEventAsync(id, runId, "Drift", "DNS", "ResolvedAddresses", "Baseline: 1.1.1.1 Current: 2.2.2.2");
        // Run, category and field are all optional on an event.
        await Repository.CreateIncidentEventAsync(id, null, "Drift", null, null, "Seen again");

        var details = await Repository.GetIncidentDetailsAsync(id);
        Assert.Equal(runId, details.Incident.SnapshotRunId);
        Assert.True(details.Incident.LastDetectedUtc > T0);
        // Events come back in the order they were written.
        Assert.Equal(new[] { "ResolvedAddresses", null }, details.Events.Select(e => e.FieldName));
        Assert.Equal(new[] { nearId }, details.RelatedIncidents.Select(i => i.IncidentId));
        // An unknown id gives null details.
        Assert.Null(await Repository.GetIncidentDetailsAsync(-1));

        await Repository.ResolveIncidentAsync(id);
        await Repository.ResolveIncidentAsync(nearId);
        Assert.Null(await Repository.GetOpenIncidentByFingerprintAsync("fp-a"));
        Assert.DoesNotContain(await Repository.GetOpenIncidentsAsync(), i => i.IncidentId == id || i.IncidentId == nearId);
        // The argument limits the count; the incident resolved last is returned first.
        var resolved = await Repository.GetRecentResolvedIncidentsAsync(1);
        Assert.Equal(nearId, Assert.Single(resolved).IncidentId);
        Assert.Equal("Resolved", resolved[0].Status);
        Assert.NotNull(resolved[0].ResolvedUtc);
    }

    [Fact]
    public async Task UnprocessedRuns_OldestFirstUpToTake_UntilMarked()
    {
        await factory.ResetAsync();
        // The newer run is inserted first, so ids run against time and the order below has to come
        // from StartedUtc.
        var newer = await AddRunAsync(20);
        var older = await AddRunAsync(10);
        await AddRunAsync(0, processed: true);

        // Oldest first, cut to the requested number; the processed run never appears.
        Assert.Equal(new[] { older }, await Repository.GetUnprocessedIncidentSnapshotRunIdsAsync(1));
        Assert.Equal(new[] { older, newer }, await Repository.GetUnprocessedIncidentSnapshotRunIdsAsync());

        await Repository.MarkSnapshotRunIncidentProcessedAsync(older);

        // Marking a run removes it from the queue.
        Assert.Equal(new[] { newer }, await Repository.GetUnprocessedIncidentSnapshotRunIdsAsync());
    }

    [Fact]
    public async Task History_PagesAndCountAgreeUnderEachFilter()
    {
        await factory.ResetAsync();
        var a = await AddTargetAsync("a.example.com");
        var b = await AddTargetAsync("b.example.com");
        await CreateAsync(a, "1", 0);
        await CreateAsync(a, "2", 1, status: "Resolved", severity: "Warning");
        await CreateAsync(b, "3", 2, agent: "agent-b");
        await CreateAsync(b, "4", 3, type: "TracerouteChange");
        // Five incidents that differ in status, severity, target, agent and type, giving each
        // filter a different match count.
        var newest = await CreateAsync(b, "5", 4, severity: "Warning", agent: "agent-b", type: "TracerouteChange");

        // For each filter set, the count and the unpaged rows must agree and every row must match
        // each filter given; a null filter is treated as matching anything through the ??
        // fallback.
        async Task AssertAgree(string? status, string? severity, int? target, string? agent, string? type, int expected)
        {
            Assert.Equal(expected, await Repository.GetIncidentHistoryCountAsync(status, severity, target, agent, type));
            var rows = await Repository.GetIncidentHistoryPageAsync(status, severity, target, agent, type);
            Assert.Equal(expected, rows.Count);
            Assert.All(rows, i => Assert.True(
                (status ?? i.Status) == i.Status && (severity ?? i.Severity) == i.Severity && (target ?? i.TargetEndpointId) == i.TargetEndpointId
                && (agent ?? i.AgentName) == i.AgentName && (type ?? i.IncidentType) == i.IncidentType));
        }

        await AssertAgree(null, null, null, null, null, 5);
        await AssertAgree("Open", null, null, null, null, 4);
        await AssertAgree(null, "Warning", null, null, null, 2);
        await AssertAgree(null, null, b, null, null, 3);
        await AssertAgree(null, null, null, "agent-b", null, 2);
        // Only the incident with fingerprint "4" matches all five filters at once.
        await AssertAgree("Open", "Critical", b, "agent-a", "TracerouteChange", 1);

        var pages = new List<Incident>();
        // Pages are numbered from 1; with a page size of 2, the five incidents come as 2, 2 and 1.
        for (var page = 1; page <= 3; page++)
        {
            pages.AddRange(await Repository.GetIncidentHistoryPageAsync(null, null, null, null, null, page, 2));
        }

        Assert.Equal(newest, pages[0].IncidentId);
        Assert.Equal(5, pages.Select(i => i.IncidentId).Distinct().Count());
        // Across pages the newest first-detected incident comes first, with no repeats and no
        // gaps.
        Assert.Equal(pages.OrderByDescending(i => i.FirstDetectedUtc).Select(i => i.IncidentId), pages.Select(i => i.IncidentId));
    }
}
