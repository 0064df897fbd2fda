/*
 * Builds the dashboard's home page from the repository's current per-path target statuses,
 * optionally narrowed to one agent picked through the query string. OnGetAsync loads every status
 * row, derives the agent picker list from all rows, filters by Agent, then recomputes the summary
 * counts and per-target path rows from the filtered set only. Open incidents and license status
 * are loaded afterwards. A license lookup failure does not fail the page; it is reported through
 * LicenseError and a placeholder inactive license.
 */
using SelleRia.Console.Models;
using SelleRia.Console.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace SelleRia.Console.Pages;

public sealed class IndexModel(IDashboardRepository repository) : PageModel
{
    private readonly IDashboardRepository _repository = repository;

    /// <summary>
    /// Bound on GET so a link such as ?Agent=Lab filters the page; it is matched against AgentKey
    /// ignoring case, and blank means no filter.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public string? Agent { get; set; }

    public StatusSummary Summary { get; private set; } = new();

    public IReadOnlyList<CurrentTargetStatus> Targets { get; private set; } = [];

    public IReadOnlyList<string> AgentOptions { get; private set; } = [];

    public IReadOnlyList<PathSummaryRow> PathSummaries { get; private set; } = [];

    public LicenseStatus? License { get; private set; }

    public string? LicenseError { get; private set; }

    public IReadOnlyList<Incident> OpenIncidents { get; private set; } = [];

    public async Task OnGetAsync(CancellationToken cancellationToken)
    {
        var allTargets = (await _repository.GetCurrentTargetStatusAsync(cancellationToken)).ToList();

        // Built from every row before filtering, so the picker still offers other agents while one
        // is selected; case-only duplicates collapse to a single entry.
        AgentOptions = allTargets
            .Select(AgentKey)
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(value => value)
            .ToList();

        // With no agent chosen the full list is used as loaded; otherwise only rows whose AgentKey
        // equals Agent, ignoring case, remain.
        Targets = string.IsNullOrWhiteSpace(Agent)
            ? allTargets
            : allTargets
                .Where(target => string.Equals(AgentKey(target), Agent, StringComparison.OrdinalIgnoreCase))
                .ToList();

        // The repository summary is kept as the base object, but its four count fields are
        // overwritten with counts over the filtered Targets, so they match the selected agent; any
        // other values it carries stay as returned.
        Summary = await _repository.GetStatusSummaryAsync(cancellationToken);
        Summary.TotalTargets = Targets.Count;
        // Statuses are compared ignoring case; a row whose status is none of OK, Warning or
        // Critical counts only toward TotalTargets.
        Summary.Healthy = Targets.Count(t => string.Equals(t.DashboardStatus, "OK", StringComparison.OrdinalIgnoreCase));
        Summary.Warning = Targets.Count(t => string.Equals(t.DashboardStatus, "Warning", StringComparison.OrdinalIgnoreCase));
        Summary.Critical = Targets.Count(t => string.Equals(t.DashboardStatus, "Critical", StringComparison.OrdinalIgnoreCase));

        PathSummaries = BuildPathSummaries(Targets);

        OpenIncidents = await _repository.GetOpenIncidentsAsync(cancellationToken);

        try
        {
            License = await _repository.GetLicenseStatusAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            LicenseError = ex.Message;
            // Placeholder shown in place of the real license so the page can still render its
            // license area as inactive with zero days left.
            License = new LicenseStatus
            {
                IsActive = false,
                IsExpired = true,
                DaysRemaining = 0,
                StatusText = "License unavailable"
            };
        }
    }

    private static StatusSummary BuildSummary(IReadOnlyList<CurrentTargetStatus> targets) =>
        new()
        {
            TotalTargets = targets.Count,
            Healthy = targets.Count(t => string.Equals(t.DashboardStatus, "OK", StringComparison.OrdinalIgnoreCase)),
            Warning = targets.Count(t => string.Equals(t.DashboardStatus, "Warning", StringComparison.OrdinalIgnoreCase)),
            Critical = targets.Count(t => string.Equals(t.DashboardStatus, "Critical", StringComparison.OrdinalIgnoreCase))
        };

    /// <summary>
    /// Groups path rows by endpoint id, name (blank names become "Unknown Target"), host and role,
    /// so two rows differing in any of these give separate summary rows. Rows sort by critical
    /// count descending, then warning count descending, then by name.
    /// </summary>
    private static IReadOnlyList<PathSummaryRow> BuildPathSummaries(IReadOnlyList<CurrentTargetStatus> targets) =>
        targets
            .GroupBy(target => new { target.TargetEndpointId, TargetName = target.TargetName ?? "Unknown Target", target.HostName, target.TargetRole })
            .Select(group =>
            {
                // Each group has at least one row, so PickDrilldownPath always finds one to take
                // the agent link from.
                var drilldownPath = PickDrilldownPath(group);
                return new PathSummaryRow
                {
                    TargetEndpointId = group.Key.TargetEndpointId,
                    TargetName = group.Key.TargetName,
                    HostName = group.Key.HostName,
                    TargetRole = group.Key.TargetRole,
                    DrilldownAgentKey = AgentKey(drilldownPath),
                    DrilldownAgentDisplay = AgentDisplay(drilldownPath),
                    TotalPaths = group.Count(),
                    HealthyPaths = group.Count(t => string.Equals(t.DashboardStatus, "OK", StringComparison.OrdinalIgnoreCase)),
                    WarningPaths = group.Count(t => string.Equals(t.DashboardStatus, "Warning", StringComparison.OrdinalIgnoreCase)),
                    CriticalPaths = group.Count(t => string.Equals(t.DashboardStatus, "Critical", StringComparison.OrdinalIgnoreCase)),
                    LastCheckUtc = group.Max(t => t.LastCheckUtc),
                    LastFailureUtc = group.Where(t => t.LastFailureUtc.HasValue).Max(t => t.LastFailureUtc)
                };
            })
            .OrderByDescending(row => row.CriticalPaths)
            .ThenByDescending(row => row.WarningPaths)
            .ThenBy(row => row.TargetName)
            .ToList();

    /// <summary>
    /// Picks the worst path: Critical ranks 1, Warning 2, OK 3, anything else or null 4, and among
    /// equal ranks the most recent check wins. For example, one Warning checked at 10:00 and one
    /// Warning at 10:05 beside an OK row yields the 10:05 row.
    /// </summary>
    private static CurrentTargetStatus PickDrilldownPath(IEnumerable<CurrentTargetStatus> rows) =>
        rows
            .OrderBy(t => t.DashboardStatus?.ToUpperInvariant() switch
            {
                "CRITICAL" => 1,
                "WARNING" => 2,
                "OK" => 3,
                _ => 4
            })
            .ThenByDescending(t => t.LastCheckUtc)
            .First();

    /// <summary>
    /// Prefers the location for display, while AgentKey prefers the agent name, so the label shown
    /// and the key used for filtering can differ for the same row.
    /// </summary>
    private static string AgentDisplay(CurrentTargetStatus target)
    {
        return Clean(target.AgentLocation) ?? Clean(target.AgentName) ?? Clean(target.ServerName) ?? Clean(target.AgentHost) ?? "Unknown Agent";
    }

    private static string AgentKey(CurrentTargetStatus target)
    {
        // The empty string marks a row with no usable agent field; such values are dropped from
        // AgentOptions. Example: AgentName " " and AgentLocation "Lab" give the key "Lab".
        return Clean(target.AgentName) ?? Clean(target.AgentLocation) ?? Clean(target.ServerName) ?? Clean(target.AgentHost) ?? string.Empty;
    }

    private static string? Clean(string? value)
    {
        // Whitespace-only input becomes null so the ?? chains above fall through to the next
        // field; otherwise those two characters are replaced with a hyphen and the result trimmed.
        return string.IsNullOrWhiteSpace(value)
            ? null
            : value.Replace("\uFFFE", "-").Replace("�", "-").Trim();
    }
}
