/*
 * Turns an incident's diff events into yes/no evidence flags and plain-English reasoning, and
 * backs two Razor pages that list incidents. IncidentEvidenceSummary.From reads each event's
 * category, field name and summary text using case-insensitive text matching. It pulls "Baseline:
 * … Current: …" value pairs out of the summaries and compares traceroute hop lists position by
 * position. BuildReasoning then reads only the finished flags. HistoryModel returns one filtered
 * page of history along with a total count, and IndexModel shows open and recently resolved
 * incidents and resolves one on POST.
 */
using SelleRia.Console.Models;
using SelleRia.Console.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace SelleRia.Console.Pages.Incidents;

/// <summary>
/// Read-only evidence calculated from event-level diff records.
/// </summary>
internal sealed class IncidentEvidenceSummary
{
    /// <summary>
    /// Every flag is set once by From and cannot change afterwards.
    /// </summary>
    public bool HasEvents { get; private init; }
    public bool HasConnectivityFailure { get; private init; }
    public bool HasDnsChange { get; private init; }
    public bool HasRoutePathChange { get; private init; }
    public bool HasHopCountChange { get; private init; }
    public bool HasComparableRoute { get; private init; }
    public bool OnlyFinalHopChanged { get; private init; }
    public bool RouteChangedBeyondDestination { get; private init; }
    public bool HasTargetResponseEvidence { get; private init; }
    public bool TargetResponded { get; private init; }

    /// <summary>
    /// Holds the shared Empty instance until From replaces it, so callers never see null.
    /// </summary>
    public HopComparison HopComparison { get; private init; } = HopComparison.Empty;

    /// <summary>
    /// Service impact is currently the same thing as a detected connectivity failure.
    /// </summary>
    public bool HasServiceImpact => HasConnectivityFailure;
    public ValueChange? DnsChange { get; private init; }
    public ValueChange? HopCountChange { get; private init; }
    public IReadOnlyList<string> TechnicalFindings { get; private init; } = Array.Empty<string>();

    public static IncidentEvidenceSummary From(IncidentDetails details)
    {
        // The events are copied into a list once because the code below enumerates them several
        // times.
        var events = details.Events.ToList();
        var dnsChange = FindChange(events, "DNS", "ResolvedAddresses");
        var hopSummaryChange = FindChange(events, "Traceroute", "HopSummary");
        var hopCountChange = FindChange(events, "Traceroute", "HopCount");
        // A hop comparison runs only when a HopSummary event has a parseable baseline/current
        // pair, and otherwise stays Empty.
        var hopComparison = hopSummaryChange is null ? HopComparison.Empty : CompareHopSummary(hopSummaryChange.Baseline, hopSummaryChange.Current);
        // Any Traceroute-category event or "Route drift" summary counts as a route change, even if
        // its text cannot be parsed.
        var routeChanged = hopSummaryChange is not null || hopCountChange is not null || events.Any(evt =>
            TextEquals(evt.DiffCategory, "Traceroute") ||
            Contains(evt.EventSummary, "Route drift"));
        var targetRespondedEvidence = events.Any(evt =>
            Contains(evt.EventSummary, "Responded") ||
            Contains(evt.EventSummary, "No Response"));
        // Starts as true and turns false only when some summary reports no response or
        // ReachedTarget False, so an empty event list gives true.
        var targetResponded = !events.Any(evt =>
            Contains(evt.EventSummary, "No Response") ||
            Contains(evt.EventSummary, "ReachedTarget='False'") ||
            Contains(evt.EventSummary, "ReachedTarget: False"));

        return new IncidentEvidenceSummary
        {
            HasEvents = events.Count > 0,
            HasConnectivityFailure = DetectConnectivityFailure(events),
            HasDnsChange = dnsChange is not null,
            HasRoutePathChange = routeChanged,
            HasHopCountChange = hopCountChange is not null,
            HasComparableRoute = hopComparison.HasComparableRoutes,
            OnlyFinalHopChanged = hopComparison.OnlyFinalHopChanged,
            RouteChangedBeyondDestination = hopComparison is { HasComparableRoutes: true, OnlyFinalHopChanged: false },
            HasTargetResponseEvidence = targetRespondedEvidence,
            TargetResponded = targetResponded,
            DnsChange = dnsChange,
            HopCountChange = hopCountChange,
            HopComparison = hopComparison,
            TechnicalFindings = BuildTechnicalFindings(events)
        };
    }

    /// <summary>
    /// Appends findings in a fixed order: connectivity, DNS, route, hop count, then the no-failure
    /// note.
    /// </summary>
    public IReadOnlyList<string> BuildReasoning()
    {
        var reasoning = new List<string>();

        if (HasConnectivityFailure)
            reasoning.Add("At least one contributing event indicates connectivity failure or target reachability failure.");

        if (DnsChange is not null)
            reasoning.Add($"DNS changed from {DnsChange.Baseline} to {DnsChange.Current}.");

        if (HasRoutePathChange)
        {
            // A final-hop-only change is checked first, so the intermediate-hop message appears
            // only when parsed hops changed before the last position.
            if (OnlyFinalHopChanged)
                reasoning.Add("Traceroute changed only at the final destination hop.");
            else if (HopComparison.HasComparableRoutes)
                reasoning.Add("One or more intermediate traceroute hops changed compared with the baseline.");
            else
                reasoning.Add("One or more traceroute fields changed compared with the baseline.");
        }

        if (HopCountChange is not null)
            reasoning.Add($"Hop count changed from {HopCountChange.Baseline} to {HopCountChange.Current}.");

        if (!HasServiceImpact)
            reasoning.Add("No connectivity failure was detected from the incident evidence.");

        if (reasoning.Count == 0)
            reasoning.Add("No specialized evidence rule matched this incident pattern.");

        return reasoning;
    }

    /// <summary>
    /// All three checks must hold: a Connectivity category, TcpSucceeded in the field or summary,
    /// and failure wording, e.g. "TcpSucceeded Baseline: True Current: False" matches.
    /// </summary>
    private static bool DetectConnectivityFailure(IEnumerable<IncidentEvent> events)
        => events.Any(evt => TextEquals(evt.DiffCategory, "Connectivity") &&
            (TextEquals(evt.FieldName, "TcpSucceeded") ||
             Contains(evt.EventSummary, "TcpSucceeded")) &&
            (Contains(evt.EventSummary, "Current: False") ||
             Contains(evt.EventSummary, "Current value: False") ||
             Contains(evt.EventSummary, "Current: 0") ||
             Contains(evt.EventSummary, "failed") ||
             Contains(evt.EventSummary, "failure") ||
             Contains(evt.EventSummary, "timeout") ||
             Contains(evt.EventSummary, "unreachable")));

    /// <summary>
    /// Matches events of both the category and the field. Only the first event whose summary parses
    /// is used; later changes are ignored.
    /// </summary>
    private static ValueChange? FindChange(IEnumerable<IncidentEvent> events, string category, string field)
        => events
            .Where(evt => TextEquals(evt.DiffCategory, category) && TextEquals(evt.FieldName, field))
            .Select(evt => TryParseBaselineCurrent(evt.EventSummary))
            .FirstOrDefault(change => change is not null);

    private static ValueChange? TryParseBaselineCurrent(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;

        var baselineIndex = text.IndexOf("Baseline:", StringComparison.OrdinalIgnoreCase);
        var currentIndex = text.IndexOf("Current:", StringComparison.OrdinalIgnoreCase);

        // Only the first occurrence of each label is used, and the Baseline label must come before
        // Current, or no pair is returned.
        if (baselineIndex < 0 || currentIndex < 0 || currentIndex <= baselineIndex)
            return null;

        var baseline = text[(baselineIndex + "Baseline:".Length)..currentIndex].Trim().Trim('.', ',');
        var current = text[(currentIndex + "Current:".Length)..].Trim().Trim('.', ',');

        return string.IsNullOrWhiteSpace(baseline) || string.IsNullOrWhiteSpace(current)
            ? null
            : new ValueChange(baseline, current);
    }

    /// <summary>
    /// Example: "a &gt; b &gt; c" against "a &gt; b &gt; d" has 3 comparable hops, changed index
    /// [2], so only the final hop changed and ChangedHopCount is 1.
    /// </summary>
    private static HopComparison CompareHopSummary(string baseline, string current)
    {
        var baselineHops = SplitHops(baseline);
        var currentHops = SplitHops(current);

        // If either side has no hops after splitting, nothing can be compared.
        if (baselineHops.Count == 0 || currentHops.Count == 0)
            return HopComparison.Empty;

        var comparableCount = Math.Min(baselineHops.Count, currentHops.Count);
        var changedIndexes = new List<int>();

        for (var i = 0; i < comparableCount; i++)
        {
            // Placeholder hops such as "*" never count as a change at their position.
            if (AreComparableHopsDifferent(baselineHops[i], currentHops[i]))
                changedIndexes.Add(i);
        }

        // A length difference is recorded as a change at the last comparable index, e.g. "a > b >
        // c" against "a > b" marks index 1, which still counts as final-hop-only.
        if (baselineHops.Count != currentHops.Count)
            changedIndexes.Add(Math.Max(0, comparableCount - 1));

        var onlyFinalHopChanged = changedIndexes.Count > 0 &&
                                  changedIndexes.All(i => i >= comparableCount - 1);

        return new HopComparison(
            HasComparableRoutes: comparableCount > 0,
            OnlyFinalHopChanged: onlyFinalHopChanged,
            BaselineFinalHop: baselineHops.LastOrDefault(),
            CurrentFinalHop: currentHops.LastOrDefault(),
            ChangedHopCount: changedIndexes.Distinct().Count());
    }

    /// <summary>
    /// Splits on '&gt;', so "a &gt; b., c" gives ["a", "b., c"] once trailing dots and commas are
    /// trimmed and blank entries dropped.
    /// </summary>
    private static List<string> SplitHops(string value)
        => value
            .Split('>', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(x => x.Trim().Trim('.', ','))
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .ToList();

    /// <summary>
    /// Blank category or field becomes "Unknown", and duplicates differing only in case keep the
    /// first spelling, e.g. "DNS / ResolvedAddresses".
    /// </summary>
    private static IReadOnlyList<string> BuildTechnicalFindings(IEnumerable<IncidentEvent> events)
        => events
            .Select(evt =>
            {
                var category = string.IsNullOrWhiteSpace(evt.DiffCategory) ? "Unknown" : evt.DiffCategory;
                var field = string.IsNullOrWhiteSpace(evt.FieldName) ? "Unknown" : evt.FieldName;
                return $"{category} / {field}";
            })
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    private static bool AreComparableHopsDifferent(string baselineHop, string currentHop)
        => !IsPlaceholderHop(baselineHop) &&
           !IsPlaceholderHop(currentHop) &&
           !ValuesMatch(baselineHop, currentHop);

    /// <summary>
    /// These values mean a hop with no usable address, so comparisons skip them rather than
    /// treating them as different.
    /// </summary>
    private static bool IsPlaceholderHop(string? value)
    {
        var text = value?.Trim();
        return string.IsNullOrWhiteSpace(text) ||
               string.Equals(text, "—", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(text, "-", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(text, "*", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(text, "0.0.0.0", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(text, "unknown", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(text, "n/a", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only the left side is trimmed, so the right side must be a trimmed literal.
    /// </summary>
    private static bool TextEquals(string? left, string? right)
        => string.Equals(left?.Trim(), right, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// When text is null, the lifted comparison null &gt;= 0 is false, so null never matches.
    /// </summary>
    private static bool Contains(string? text, string value)
        => text?.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;

    private static bool ValuesMatch(string? left, string? right)
        => string.Equals(left?.Trim(), right?.Trim(), StringComparison.OrdinalIgnoreCase);
}

internal sealed record ValueChange(string Baseline, string Current);

internal sealed record HopComparison(
    bool HasComparableRoutes,
    bool OnlyFinalHopChanged,
    string? BaselineFinalHop,
    string? CurrentFinalHop,
    int ChangedHopCount)
{
    /// <summary>
    /// A single shared instance means "nothing to compare", with no final hops and zero changes.
    /// </summary>
    public static HopComparison Empty { get; } = new(false, false, null, null, 0);
}

public sealed class HistoryModel : PageModel
{
    private readonly IDashboardRepository _repository;
    public HistoryModel(IDashboardRepository repository)
    {
        _repository = repository;
        Incidents = Array.Empty<Incident>();
        // Defaults to page 1, and a PageNumber in the query string replaces it during binding.
        PageNumber = 1;
    }
    public IReadOnlyList<Incident> Incidents { get; private set; }
    /// <summary>
    /// SupportsGet lets these filters bind from the query string on GET requests.
    /// </summary>
    [BindProperty(SupportsGet = true)] 
    public string? Status { get; set; }
    [BindProperty(SupportsGet = true)] 
    public string? Severity { get; set; }
    [BindProperty(SupportsGet = true)] 
    public string? AgentName { get; set; }
    [BindProperty(SupportsGet = true)] 
    public string? IncidentType { get; set; }
    [BindProperty(SupportsGet = true)] 
    public int PageNumber { get; set; }
    public int PageSize { get { return 50; } }
    public int TotalCount { get; private set; }
    public async Task OnGetAsync(CancellationToken cancellationToken)
    {
        // The count and the page are read with the same filters, so TotalPages matches the rows
        // being paged.
        TotalCount = await _repository.GetIncidentHistoryCountAsync(Status, Severity, null, AgentName, IncidentType, cancellationToken);
        Incidents = await _repository.GetIncidentHistoryPageAsync(Status, Severity, null, AgentName, IncidentType, PageNumber, PageSize, cancellationToken);
    }
    /// <summary>
    /// Example: 101 incidents / 50 rounds up to 3 pages, and 0 incidents still reports 1 page.
    /// </summary>
    public int TotalPages { get { return Math.Max(1, (int)Math.Ceiling(TotalCount / (double)PageSize)); } }
}



public sealed class IndexModel : PageModel
{
    private readonly IDashboardRepository _repository;

    public IndexModel(IDashboardRepository repository)
    {
        _repository = repository;
        OpenIncidents = Array.Empty<Incident>();
        ResolvedIncidents = Array.Empty<Incident>();
    }

    public IReadOnlyList<Incident> OpenIncidents { get; private set; }
    public IReadOnlyList<Incident> ResolvedIncidents { get; private set; }

    public async Task OnGetAsync(CancellationToken cancellationToken)
    {
        OpenIncidents = await _repository.GetOpenIncidentsAsync(cancellationToken);
        // Only the 25 most recent resolved incidents are loaded for this page.
        ResolvedIncidents = await _repository.GetRecentResolvedIncidentsAsync(25, cancellationToken);
    }

    /// <summary>
    /// By Razor Pages convention this handles POSTs with handler "Resolve", with the id bound from
    /// the request.
    /// </summary>
    public async Task<IActionResult> OnPostResolveAsync(long id, CancellationToken cancellationToken)
    {
        await _repository.ResolveIncidentAsync(id, cancellationToken);
        // Redirecting to a GET of the same page reloads both lists and keeps a browser refresh
        // from posting again.
        return RedirectToPage();
    }
}
