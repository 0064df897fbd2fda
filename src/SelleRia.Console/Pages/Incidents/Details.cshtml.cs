/*
 * Loads one incident by id from the dashboard repository and returns 404 when it is missing.
 * Otherwise it runs two static analyzers over the loaded details to build the text the page shows.
 * IncidentAssessmentAnalyzer picks one cause through an ordered chain of checks on an evidence
 * summary, where the first match wins: no events, connectivity failure, DNS plus route change, DNS
 * alone, route alone, then drift. RelatedActivityAnalyzer ranks the other incidents attached to
 * the details by how close their first detection is to this one, then derives a common-cause label
 * and a confidence band from keyword counts. The resolve POST marks the incident resolved and
 * redirects back to the GET, so both assessments are rebuilt from fresh data.
 */
using SelleRia.Console.Models;
using System;
using System.Collections.Generic;
using System.Linq;

using SelleRia.Console.Services;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc;
using System.Threading;
using System.Threading.Tasks;

namespace SelleRia.Console.Pages.Incidents;
// Razor page backing `/Incidents/Details`.
// Purpose: open and preprocess one incident; used by Incidents/Details.
public sealed class DetailsModel(IDashboardRepository repository) : PageModel
{
    /// <summary>
    /// Captured from the primary constructor; the GET handler reads through it and the POST handler
    /// writes the resolve through it.
    /// </summary>
    private IDashboardRepository _repository = repository;
    // Incident detail row data.
    public IncidentDetails? IncidentDetails { get; private set; }
    // Local incident assessment.
    // Purpose: explain likely cause, evidence and next action.
    public IncidentAssessment Assessment { get; private set; } = IncidentAssessment.Empty;
    // Assessment for incidents detected close together.
    // Purpose:explain whether events have shared behavior
    public RelatedActivityAssessment RelatedActivity { get; private set; } = RelatedActivityAssessment.Empty;
    // HTTP Get handler for `Incidents/Details`.
    // Purpose:open and prepare page data, including id.
    public async Task<IActionResult> OnGetAsync(long id, CancellationToken cancellationToken)
    {

        IncidentDetails = await _repository.GetIncidentDetailsAsync(id, cancellationToken);
        // On a missing incident the 404 is returned before either analyzer runs, so Assessment and
        // RelatedActivity keep their Empty defaults; RelatedActivityAnalyzer reads
        // details.Incident directly and needs a non-null value.
        if (IncidentDetails is null)
        {
            return NotFound();
        }
        // Each analyzer takes only the loaded details and returns a new assessment that replaces
        // the Empty default set on the property.
        Assessment = IncidentAssessmentAnalyzer.Analyze(IncidentDetails);
        RelatedActivity = RelatedActivityAnalyzer.Analyze(IncidentDetails);
        return Page();
    }
    // HTTP Post handler for `Incidents/Details`.
    // Purpose: handle `Resolve` form and user input and id.
    public async Task<IActionResult> OnPostResolveAsync(long id, CancellationToken cancellationToken)
    {

        await _repository.ResolveIncidentAsync(id, cancellationToken);
        // Redirecting to this page with the same id makes the browser issue a GET, so OnGetAsync
        // reloads the resolved incident and a browser refresh repeats the GET rather than the form
        // post.
        return RedirectToPage(new { id });
    }
}
// Assessment value used by this page.
public sealed class IncidentAssessment
{
    /// <summary>
    /// Strings default to empty and lists to empty arrays, so an instance built with an object
    /// initializer holds no nulls unless a caller assigns one.
    /// </summary>
    public string LikelyCause { get; init; } = string.Empty;
    public string OperationalImpact { get; init; } = string.Empty;
    public string Impact { get; init; } = string.Empty;
    public string RecommendedAction { get; init; } = string.Empty;
    /// <summary>
    /// Display text that pairs a band with a percentage, such as "High (95%)", not a number meant
    /// for arithmetic.
    /// </summary>
    public string Confidence { get; init; } = string.Empty;
    public IReadOnlyList<string> Reasoning { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> TechnicalFindings { get; init; } = Array.Empty<string>();
    // Shared fallback value.
    // Purpose:return a safe value when the real item is not available.
    public static IncidentAssessment Empty { get; } = new()
    {
        LikelyCause = "Assessment unavailable",
        OperationalImpact = "Unknown",
        Impact = "Review contributing events.",
        RecommendedAction = "Review the raw incident evidence.",
        Confidence = "Low (50%)",
        Reasoning = Array.Empty<string>(),
        TechnicalFindings = Array.Empty<string>()
    };
}
// Supporting data for related activity assessment work.
public sealed class RelatedActivityAssessment
{
    /// <summary>
    /// Set to true only by RelatedActivityAnalyzer when at least one other incident remains after
    /// filtering; the Empty value keeps it false.
    /// </summary>
    public bool HasRelatedActivity { get; init; }
    public string Summary { get; init; } = string.Empty;
    public string LikelyCommonCause { get; init; } = string.Empty;
    public string CommonCauseConfidence { get; init; } = string.Empty;
    /// <summary>
    /// RelatedIncidents holds every other incident sorted by time distance, while AffectedTargets
    /// holds one representative incident per distinct target name.
    /// </summary>
    public IReadOnlyList<Incident> RelatedIncidents { get; init; } = Array.Empty<Incident>();
    public IReadOnlyList<Incident> AffectedTargets { get; init; } = Array.Empty<Incident>();
    // Shared fallback value.
    // Purpose:return a safe value when the real item is not available.
    public static RelatedActivityAssessment Empty { get; } = new()
    {
        HasRelatedActivity = false,
        Summary = "No related incidents were found in the correlation window.",
        LikelyCommonCause = "No common cause detected.",
        CommonCauseConfidence = "Low (50%)",
        RelatedIncidents = Array.Empty<Incident>(),
        AffectedTargets = Array.Empty<Incident>()
    };
}
// Helper for grouping related activity data.
// Purpose:explain related incidents.
internal static class RelatedActivityAnalyzer
{
    public static RelatedActivityAssessment Analyze(IncidentDetails details)
    {
        // Removes the current incident by id, then orders the rest by absolute minutes between
        // first detections, breaking ties with the later detection first. With this incident at
        // 10:00, incidents at 09:55 and 10:05 are both 5 minutes away, so the 10:05 one comes
        // first.
        var incidents = details.RelatedIncidents
            .Where(x => x.IncidentId != details.Incident.IncidentId)
            .OrderBy(x => Math.Abs((x.FirstDetectedUtc - details.Incident.FirstDetectedUtc).TotalMinutes))
            .ThenByDescending(x => x.FirstDetectedUtc)
            .ToList();
        // Return early when there is nothing to display.
        // Purpose:finish the method early when there is nothing else to display or change.
        if (incidents.Count == 0)
        {
            // Also reached when RelatedIncidents held nothing but this incident itself.
            return RelatedActivityAssessment.Empty;
        }
        // Keeps one incident per target, matching names after trimming and ignoring case, and
        // picks the one closest in time. At most 8 targets are kept, so uniqueTargetCount and the
        // summary never exceed 8.
        var affectedTargets = incidents
            .GroupBy(x => NormalizeTargetName(x.TargetName), StringComparer.OrdinalIgnoreCase)
            .Select(group => group
                .OrderBy(x => Math.Abs((x.FirstDetectedUtc - details.Incident.FirstDetectedUtc).TotalMinutes))
                .ThenByDescending(x => x.FirstDetectedUtc)
                .First())
            .OrderBy(x => Math.Abs((x.FirstDetectedUtc - details.Incident.FirstDetectedUtc).TotalMinutes))
            .ThenBy(x => x.TargetName)
            .Take(8)
            .ToList();
        // Largest time distance over all related incidents, including those not kept among the
        // capped targets; incidents is non-empty here, so the DefaultIfEmpty value of 0 is not
        // what reaches Max.
        var maxDistanceMinutes = incidents.Select(x => Math.Abs((x.FirstDetectedUtc - details.Incident.FirstDetectedUtc).TotalMinutes)).DefaultIfEmpty(0).Max();
        var uniqueTargetCount = affectedTargets.Count;
        // Keyword counts search each incident's AssessmentSummary, ignoring case, and a null
        // summary counts as no match. They run over all related incidents, not only distinct
        // targets, so one target with three matching incidents adds three.
        var routeCount = incidents.Count(x => Contains(x.AssessmentSummary, "route path") || Contains(x.AssessmentSummary, "route"));
        var dnsCount = incidents.Count(x => Contains(x.AssessmentSummary, "DNS"));
        var dnsRouteCount = incidents.Count(x => Contains(x.AssessmentSummary, "DNS") && Contains(x.AssessmentSummary, "route"));
        // An incident counts as external when its target name contains any of the four words,
        // ignoring case; for example, a name containing "https" matches "http".
        var externalCount = incidents.Count(x => Contains(x.TargetName, "External") || Contains(x.TargetName, "http") || Contains(x.TargetName, "DNS") || Contains(x.TargetName, "API"));
        // Blank or null agent names are dropped before counting, so sameAgent is also true when no
        // related incident names an agent.
        var distinctAgentCount = incidents.Select(x => NormalizeNullable(x.AgentName)).Where(x => x.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).Count();
        var sameAgent = distinctAgentCount <= 1;
        var likelyCommonCause = BuildLikelyCommonCause(uniqueTargetCount, routeCount, dnsCount, dnsRouteCount, externalCount, sameAgent);
        var commonCauseConfidence = BuildCommonCauseConfidence(uniqueTargetCount, routeCount, dnsCount, externalCount, sameAgent);
        // The minutes in Summary are rounded up and floored at 1, so a 0.2-minute gap shows 1 and
        // a 12.1-minute gap shows 13.
        return new RelatedActivityAssessment
        {
            HasRelatedActivity = true,
            Summary = $"{uniqueTargetCount} related target{(uniqueTargetCount == 1 ? string.Empty : "s")} detected within {Math.Max(1, (int)Math.Ceiling(maxDistanceMinutes))} minutes of this incident.",
            LikelyCommonCause = likelyCommonCause,
            CommonCauseConfidence = commonCauseConfidence,
            RelatedIncidents = incidents,
            AffectedTargets = affectedTargets
        };
    }
    // Formats display text.
    // Purpose: format and preprocess related activity analysis text for display.
    private static string BuildLikelyCommonCause(int uniqueTargetCount, int routeCount, int dnsCount, int dnsRouteCount, int externalCount, bool sameAgent)
    {
        // Three or more distinct targets count as multiple.
        var multipleTargets = uniqueTargetCount >= 3;
        // Integer division sets the threshold: 5 targets give Max(2, 2) = 2, 8 targets give 4, and
        // it never falls below 2.
        var externalServices = externalCount >= Math.Max(2, uniqueTargetCount / 2);
        // Route evidence needs at least two route mentions and must not be outnumbered by DNS
        // mentions.
        var routeChange = routeCount >= 2 && routeCount >= dnsCount;
        // An incident counted in dnsRouteCount is also counted in dnsCount, so this holds whenever
        // any related summary mentions DNS.
        var dnsChange = dnsCount > 0 || dnsRouteCount > 0;
        // Checks run from most to least specific and the first match returns. For example, 4
        // targets, 3 external, one agent, routeCount 3 and dnsCount 1 give the first message.
        if (multipleTargets && externalServices && sameAgent && routeChange && dnsChange)
        {
            return "Upstream Internet routing event with DNS/CDN endpoint rotation.";
        }
        if (multipleTargets && externalServices && sameAgent && routeChange)
        {
            return "Upstream Internet routing event affecting multiple external destinations.";
        }
        if (multipleTargets && dnsChange && !routeChange)
        {
            return "External DNS provider update or endpoint rotation.";
        }
        // A route change alone is enough here, even with a single target or several agents.
        if (routeChange)
        {
            return "External Internet routing, ISP, firewall, VPN, NAT, or CDN path change.";
        }
        // Reached when neither route nor DNS rules fire, such as a single related target whose
        // summary mentions DNS but has too few targets for the DNS rule.
        return "Shared external network or service event.";
    }
    // Formats display text.
    // Purpose: format and preprocess related activity analysis text for display.
    private static string BuildCommonCauseConfidence(int uniqueTargetCount, int routeCount, int dnsCount, int externalCount, bool sameAgent)
    {
        // Starts at a base of 45 and adds capped amounts: up to 40 for targets, 20 for route
        // mentions and 9 for DNS mentions, plus 10 each for one agent and enough external targets.
        // The total tops out at 134.
        var score = 45;
        score += Math.Min(uniqueTargetCount, 5) * 8;
        score += Math.Min(routeCount, 5) * 4;
        score += Math.Min(dnsCount, 3) * 3;
        if (sameAgent)
        {
            score += 10;
        }
        if (externalCount >= Math.Max(2, uniqueTargetCount / 2))
        {
            score += 10;
        }
        // With 3 targets, 2 route, 1 DNS, one agent and 2 external, the score is 45+24+8+3+10+10 =
        // 100, which is Very High (95%). One target with no keyword or external matches and two
        // agents gives 45+8 = 53, which is Low; uniqueTargetCount is at least 1 here, so 53 is the
        // floor.
        return score switch
        {
            >= 92 => "Very High (95%)",
            >= 84 => "High (90%)",
            >= 74 => "High (80%)",
            >= 60 => "Medium (60%)",
            _ => "Low (50%)"
        };
    }
    // Normalize input before it is used by the page.
    // Purpose: normalize related activity analysis data before the page uses it.
    private static string NormalizeTargetName(string? targetName)
        => string.IsNullOrWhiteSpace(targetName) ? "(Unknown target)" : targetName.Trim();
    // Normalize input before it is used by the page.
    // Purpose: normalize related activity analysis data before the page uses it.
    private static string NormalizeNullable(string? value)
        => string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
    /// <summary>
    /// Ordinal search that ignores case; for a null text the lifted comparison of a null int
    /// against 0 is false, so null never matches.
    /// </summary>
    private static bool Contains(string? text, string value)
        => text?.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
}
// Helper for grouping incident assessment data.
// Purpose:explain incident by looking at the evidence together.
internal static class IncidentAssessmentAnalyzer
{
    public static IncidentAssessment Analyze(IncidentDetails details)
    {
        // Every branch below reads flags from this one evidence summary, and the first branch
        // whose flags match returns.
        var evidence = IncidentEvidenceSummary.From(details);
        // Checked first, so an incident without events never reports a cause, whatever other flags
        // the summary holds.
        if (!evidence.HasEvents)
        {
            return new IncidentAssessment
            {
                LikelyCause = "No contributing events recorded",
                OperationalImpact = "Unknown",
                Impact = "Unable to determine impact from this incident page.",
                RecommendedAction = "Review recent target check history for this target.",
                Confidence = "Low (50%)",
                Reasoning = new[] { "The incident has no related IncidentEvent rows." },
                TechnicalFindings = evidence.TechnicalFindings
            };
        }
        // Connectivity failure outranks DNS and route changes; when present, those changes do not
        // become the stated cause.
        if (evidence.HasConnectivityFailure)
        {
            return new IncidentAssessment
            {
                LikelyCause = "Connectivity failure",
                OperationalImpact = "High",
                Impact = "Connectivity to the target may be impaired or unavailable.",
                RecommendedAction = "Investigate target reachability, firewall rules, service availability, and recent network changes.",
                Confidence = "High (95%)",
                Reasoning = evidence.BuildReasoning(),
                TechnicalFindings = evidence.TechnicalFindings
            };
        }
        // The combined case is tested before each single case, since the DNS-only branch below
        // would otherwise catch it.
        if (evidence.HasDnsChange && evidence.HasRoutePathChange)
        {
            // When the route changed only at the destination, the result reads as plain DNS
            // rotation at High (95%). Changes beyond the destination add the hop review and lower
            // the band to Medium (85%).
            return new IncidentAssessment
            {
                LikelyCause = evidence.RouteChangedBeyondDestination
                    ? "DNS endpoint rotation with route path change"
                    : "DNS endpoint rotation",
                OperationalImpact = evidence.HasServiceImpact ? "Medium" : "Low",
                Impact = evidence.HasServiceImpact
                    ? "The endpoint address changed and the network path also changed. Review for service impact."
                    : "The resolved endpoint and route path changed, but no connectivity failure was detected from the incident evidence.",
                RecommendedAction = evidence.RouteChangedBeyondDestination
                    ? "Verify the new endpoint is expected and review changed hops for ISP, firewall, VPN, NAT, CDN, or upstream routing changes. Monitor unless service impact is reported."
                    : "Verify the new endpoint is expected. Monitor unless service impact is reported.",
                Confidence = evidence.RouteChangedBeyondDestination ? "Medium (85%)" : "High (95%)",
                Reasoning = evidence.BuildReasoning(),
                TechnicalFindings = evidence.TechnicalFindings
            };
        }
        if (evidence.HasDnsChange)
        {
            return new IncidentAssessment
            {
                LikelyCause = "DNS endpoint rotation",
                OperationalImpact = "Low",
                Impact = "The resolved endpoint changed, but no connectivity failure was detected from the incident evidence.",
                RecommendedAction = "Verify the new address is expected for this target. Monitor unless service impact is reported.",
                Confidence = "Medium (85%)",
                Reasoning = evidence.BuildReasoning(),
                TechnicalFindings = evidence.TechnicalFindings
            };
        }
        // OnlyFinalHopChanged switches every text field to the destination-address wording, while
        // confidence depends only on whether a comparable baseline route exists.
        if (evidence.HasRoutePathChange)
        {
            return new IncidentAssessment
            {
                LikelyCause = evidence.OnlyFinalHopChanged ? "Destination endpoint changed" : "Route path changed",
                OperationalImpact = evidence.OnlyFinalHopChanged ? "Low" : "Medium",
                Impact = evidence.OnlyFinalHopChanged
                    ? "The path appears stable except for the destination address, and no connectivity failure was detected from the incident evidence."
                    : "Traffic is taking a different path than the baseline, but no connectivity failure was detected from the incident evidence.",
                RecommendedAction = evidence.OnlyFinalHopChanged
                    ? "Confirm whether the target address changed intentionally. Monitor unless service impact is reported."
                    : "Review changed hops for ISP, firewall, VPN, NAT, CDN, or upstream routing changes. Monitor unless service impact is reported.",
                Confidence = evidence.HasComparableRoute ? "Medium (75%)" : "Low (60%)",
                Reasoning = evidence.BuildReasoning(),
                TechnicalFindings = evidence.TechnicalFindings
            };
        }
        // Fallback when events exist but none of the flags above is set; HasServiceImpact changes
        // only the impact level and wording.
        return new IncidentAssessment
        {
            LikelyCause = "Configuration or state drift",
            OperationalImpact = evidence.HasServiceImpact ? "Medium" : "Low",
            Impact = evidence.HasServiceImpact
                ? "SelleRia detected a change from the known baseline that may affect service."
                : "SelleRia detected a change from the known baseline, but no connectivity failure was detected from the incident evidence.",
            RecommendedAction = "Review the contributing events and confirm whether the change was expected.",
            Confidence = "Low (60%)",
            Reasoning = evidence.BuildReasoning(),
            TechnicalFindings = evidence.TechnicalFindings
        };
    }

}
