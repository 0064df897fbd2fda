/*
 * Shows one target's current status, its route and traceroute details, and the first page of check
 * and drift history, optionally narrowed to one agent chosen through the "agent" query value.
 * OnGetAsync loads every current status row, keeps those for the requested id and builds the agent
 * list from them. It then picks one row, whose SnapshotRunId drives the route and traceroute
 * lookups. History counts and pages are filtered by the selected agent key, or by none for all
 * agents.
 */
using SelleRia.Console.Models;
using SelleRia.Console.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;


namespace SelleRia.Console.Pages;


public sealed class TargetDetailsModel : PageModel
{
    private readonly IDashboardRepository _repository;
    public TargetDetailsModel(IDashboardRepository repository)
    {
        _repository = repository;
        History = Array.Empty<TargetCheckHistory>();
        DriftHistory = Array.Empty<TargetDriftHistory>();
        AgentOptions = Array.Empty<AgentOption>();
    }
    public CurrentTargetStatus Target { get; private set; } = default!;
    public IReadOnlyList<TargetCheckHistory> History { get; private set; }
    public IReadOnlyList<TargetDriftHistory> DriftHistory { get; private set; }
    public TargetRouteInformation? RouteInformation { get; private set; }
    public TargetTracerouteInformation? TracerouteInformation { get; private set; }
    public IReadOnlyList<AgentOption> AgentOptions { get; private set; }
    public int TotalHistoryCount { get; private set; }
    public int TotalDriftHistoryCount { get; private set; }

    /// <summary>
    /// Bound from the query string on GET under the name "agent"; a blank value means all agents.
    /// </summary>
    [BindProperty(SupportsGet = true, Name = "agent")]
    public string? SelectedAgent { get; set; }
    public bool IsAllAgents => string.IsNullOrWhiteSpace(SelectedAgent);

    public async Task<IActionResult> OnGetAsync(int id, CancellationToken cancellationToken)
    {
        var allTargets = await _repository.GetCurrentTargetStatusAsync(cancellationToken);
        var rows = allTargets.Where(t => t.TargetEndpointId == id).ToList();
        // An id with no current status rows returns 404, which also keeps PickCurrentTargetRow
        // from calling First on an empty list.
        if (rows.Count == 0) return NotFound();

        // Rows with all four agent fields blank give key "" and are dropped. DistinctBy keeps the
        // first row for each key, so its display name is the one shown.
        AgentOptions = rows
            .Select(t => new AgentOption(AgentKey(t), AgentDisplay(t)))
            .Where(a => !string.IsNullOrWhiteSpace(a.Key))
            .DistinctBy(a => a.Key)
            .OrderBy(a => a.DisplayName)
            .ToList();

        // Current posture: pick the row to render. With no agent selected, use the worst posture across agents.
        Target = PickCurrentTargetRow(rows);

        RouteInformation = await _repository.GetTargetRouteInformationAsync(id, Target.SnapshotRunId, cancellationToken);
        TracerouteInformation = await _repository.GetTargetTracerouteInformationAsync(id, Target.SnapshotRunId, cancellationToken);

        var historyAgentKey = IsAllAgents ? null : SelectedAgent;
        TotalHistoryCount = await _repository.GetTargetHistoryCountAsync(id, historyAgentKey, cancellationToken);
        TotalDriftHistoryCount = await _repository.GetTargetDriftHistoryCountAsync(id, historyAgentKey, cancellationToken);
        // Always page 1 with 10 rows; the totals are counted separately so the view can tell how
        // many more exist.
        History = await _repository.GetTargetHistoryPageAsync(id, 1, 10, historyAgentKey, cancellationToken);
        DriftHistory = await _repository.GetTargetDriftHistoryPageAsync(id, 1, 10, historyAgentKey, cancellationToken);
        return Page();
    }

    /// <summary>
    /// A selected agent is matched case-insensitively, and a selection with no row falls back to
    /// the worst posture. Example: WARNING at 10:00 and CRITICAL at 09:00 gives the CRITICAL row;
    /// two CRITICAL rows give the newer LastCheckUtc. A null or unknown status ranks last (4).
    /// </summary>
    private CurrentTargetStatus PickCurrentTargetRow(List<CurrentTargetStatus> rows)
    {
        if (!IsAllAgents)
        {
            var match = rows.FirstOrDefault(t => string.Equals(AgentKey(t), SelectedAgent, StringComparison.OrdinalIgnoreCase));
            if (match is not null) return match;
        }

        // All Agents (or selected agent has no row): return worst posture across agents.
        return rows
            .OrderBy(t => t.DashboardStatus?.ToUpperInvariant() switch
            {
                "CRITICAL" => 1,
                "WARNING" => 2,
                "OK" => 3,
                _ => 4
            })
            .ThenByDescending(t => t.LastCheckUtc)
            .First();
    }

    /// <summary>
    /// The display name prefers location while the key prefers agent name. With AgentName "a1" and
    /// AgentLocation "East", the label is "East" and the filter value is "a1".
    /// </summary>
    public static string AgentDisplay(CurrentTargetStatus item)
        => FirstNonBlank(item.AgentLocation, item.AgentName, item.ServerName, item.AgentHost) ?? "Unknown Agent";

    public static string AgentDisplay(TargetCheckHistory item)
        => FirstNonBlank(item.AgentLocation, item.AgentName, item.ServerName, item.AgentHost) ?? "Unknown Agent";

    public static string AgentDisplay(TargetDriftHistory item)
        => FirstNonBlank(item.AgentLocation, item.AgentName, item.ServerName, item.AgentHost) ?? "Unknown Agent";

    private static string AgentKey(CurrentTargetStatus item)
        => FirstNonBlank(item.AgentName, item.AgentLocation, item.ServerName, item.AgentHost) ?? "";

    private static string AgentKey(TargetCheckHistory item)
        => FirstNonBlank(item.AgentName, item.AgentLocation, item.ServerName, item.AgentHost) ?? "";

    private static string AgentKey(TargetDriftHistory item)
        => FirstNonBlank(item.AgentName, item.AgentLocation, item.ServerName, item.AgentHost) ?? "";

    /// <summary>
    /// Whitespace-only values count as blank; returns null when every value is blank.
    /// </summary>
    private static string? FirstNonBlank(params string?[] values)
        => values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));
}

/// <summary>
/// Key is the value sent back as the "agent" query value; DisplayName is the label shown for it.
/// </summary>
public sealed record AgentOption(string Key, string DisplayName);
