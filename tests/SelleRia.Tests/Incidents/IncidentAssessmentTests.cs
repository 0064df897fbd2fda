/*
 * Pins down, as table-driven theories, how the incident analyzers and the derived properties of
 * Incident turn incident data into text. Each theory builds Incident or IncidentDetails objects in
 * memory from short pipe-separated strings, then calls IncidentAssessmentAnalyzer.Analyze or
 * RelatedActivityAnalyzer.Analyze, or reads a computed property, and compares the outcome with the
 * expected wording. No database, web host or fixture is involved, so these cases need no reset and
 * can run in parallel with anything.
 */
using SelleRia.Console.Models;
using SelleRia.Console.Pages.Incidents;

namespace SelleRia.Tests.Incidents;

public sealed class IncidentAssessmentTests
{
    /// <summary>
    /// A fixed UTC anchor, so that every timestamp in a case is an offset from one instant and the
    /// results depend only on the offsets given in the data.
    /// </summary>
    private static readonly DateTime At = new(2026, 3, 1, 12, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// One DNS drift event shared by several cases, so the same DNS evidence can be paired with
    /// different traceroute events to show how the chosen cause and confidence change.
    /// </summary>
    private const string DnsEvent = "DNS|ResolvedAddresses|DNS changed. Baseline: 10.0.0.1 Current: 10.0.0.2";

    /// <summary>
    /// Each event is "category|field|summary".
    /// </summary>
    [Theory]
    [InlineData("No contributing events recorded", "Unknown", "Low (50%)", "The incident has no related IncidentEvent rows.")]
    [InlineData("Connectivity failure", "High", "High (95%)", "At least one contributing event indicates connectivity failure or target reachability failure.",
        "Connectivity|TcpSucceeded|TcpSucceeded changed. Baseline: True Current: False", DnsEvent)]
    [InlineData("DNS endpoint rotation with route path change", "Low", "Medium (85%)", "One or more intermediate traceroute hops changed compared with the baseline.",
        DnsEvent, "Traceroute|HopSummary|Baseline: a > b > c Current: a > x > c")]
    [InlineData("DNS endpoint rotation", "Low", "High (95%)", "Traceroute changed only at the final destination hop.",
        DnsEvent, "Traceroute|HopSummary|Baseline: a > b > c Current: a > b > d")]
    [InlineData("DNS endpoint rotation", "Low", "Medium (85%)", "DNS changed from 10.0.0.1 to 10.0.0.2.", DnsEvent)]
    [InlineData("Destination endpoint changed", "Low", "Medium (75%)", "Traceroute changed only at the final destination hop.",
        "Traceroute|HopSummary|Baseline: a > b > c Current: a > b > d")]
    [InlineData("Destination endpoint changed", "Low", "Medium (75%)", "Traceroute changed only at the final destination hop.",
        "Traceroute|HopSummary|Baseline: a > b > c Current: a > b")]
    [InlineData("Destination endpoint changed", "Low", "Medium (75%)", "Traceroute changed only at the final destination hop.",
        "Traceroute|HopSummary|Baseline: a > * > c Current: a > b > d")]
    [InlineData("Route path changed", "Medium", "Medium (75%)", "One or more intermediate traceroute hops changed compared with the baseline.",
        "Traceroute|HopSummary|Baseline: a > b > c Current: a > x > c")]
    [InlineData("Route path changed", "Medium", "Medium (75%)", "Hop count changed from 3 to 4.",
        "Traceroute|HopSummary|Baseline: a > b > c Current: a > x > y > c", "Traceroute|HopCount|Baseline: 3 Current: 4")]
    [InlineData("Route path changed", "Medium", "Low (60%)", "One or more traceroute fields changed compared with the baseline.",
        "Route|NextHop|Route drift detected on the next hop")]
    [InlineData("Configuration or state drift", "Low", "Low (60%)", "No connectivity failure was detected from the incident evidence.",
        "Connectivity|LatencyMs|Latency rose. Baseline: 10 Current: 80")]
    public void Analyze_PicksTheFirstMatchingEvidenceRule(string likelyCause, string impact, string confidence, string reason, params string[] events)
    {
        // Each event string is split on '|' into category, field and summary, so a summary must
        // not itself contain '|'. Every event gets EventType "Drift", and the incident carries
        // only its id, so the events alone drive the outcome.
        var details = new IncidentDetails
        {
            Incident = new Incident { IncidentId = 1 },
            Events = events.Select(e => e.Split('|')).Select(p => new IncidentEvent { EventType = "Drift", DiffCategory = p[0], FieldName = p[1], EventSummary = p[2] }).ToList()
        };

        // The cases fix precedence. A connectivity failure wins over DNS evidence. DNS plus an
        // intermediate-hop change gives "rotation with route path change" at 85%. DNS plus a
        // final-hop-only change gives plain "rotation" at 95%.
        var assessment = IncidentAssessmentAnalyzer.Analyze(details);

        Assert.Equal((likelyCause, impact, confidence), (assessment.LikelyCause, assessment.OperationalImpact, assessment.Confidence));
        // The expected reason only has to appear in Reasoning; other reasoning may sit beside it.
        Assert.Contains(reason, assessment.Reasoning);
        // TechnicalFindings must hold one entry per event, in input order, made from the first two
        // parts joined by " / ". For example, "Traceroute|HopCount|Baseline: 3 Current: 4" becomes
        // "Traceroute / HopCount", and the summary is dropped.
        Assert.Equal(events.Select(e => string.Join(" / ", e.Split('|')[..2])), assessment.TechnicalFindings);
    }

    /// <summary>
    /// Each related incident is "target|agent|incident type|minutes from this incident".
    /// </summary>
    [Theory]
    [InlineData("No related incidents were found in the correlation window.", "No common cause detected.", "Low (50%)")]
    [InlineData("3 related targets detected within 3 minutes of this incident.", "Upstream Internet routing event with DNS/CDN endpoint rotation.", "Very High (95%)",
        "External API 1|edge|DnsChange HopCount|1", "External API 2|edge|DnsChange HopCount|-2", "External API 3|edge|DnsChange HopCount|2.3")]
    [InlineData("3 related targets detected within 1 minutes of this incident.", "Upstream Internet routing event affecting multiple external destinations.", "Very High (95%)",
        "External API 1|edge|RouteChange|1", "External API 2|edge|RouteChange|1", "External API 3|edge|RouteChange|1")]
    [InlineData("3 related targets detected within 5 minutes of this incident.", "External DNS provider update or endpoint rotation.", "High (80%)",
        "db1|edge|DnsChange|5", "db2|core|DnsChange|5", "db3|branch|DnsChange|5")]
    [InlineData("2 related targets detected within 4 minutes of this incident.", "External Internet routing, ISP, firewall, VPN, NAT, or CDN path change.", "Medium (60%)",
        "db1|edge|RouteChange|4", "db2|core|RouteChange|-4")]
    [InlineData("1 related target detected within 1 minutes of this incident.", "Shared external network or service event.", "Low (50%)",
        "app|edge|Other|0.5", " APP |core|Other|-0.5")]
    [InlineData("8 related targets detected within 9 minutes of this incident.", "Shared external network or service event.", "Very High (95%)",
        "t1|edge|Other|1", "t2|edge|Other|2", "t3|edge|Other|3", "t4|edge|Other|4", "t5|edge|Other|5", "t6|edge|Other|6", "t7|edge|Other|7", "t8|edge|Other|8", "t9|edge|Other|9")]
    public void RelatedActivity_NamesTheCommonCauseAndScoresIt(string summary, string cause, string confidence, params string[] related)
    {
        // The incident being analysed, on target "web", first detected at At; every related
        // incident is timed relative to it.
        var incident = new Incident { IncidentId = 1, TargetName = "web", FirstDetectedUtc = At };
        // Related ids start at 2, so none collides with this incident's id 1. Minutes are parsed
        // with the invariant culture, so "2.3" means 2.3 minutes under any machine locale. A
        // negative offset places the related incident before this one.
        var others = related.Select(r => r.Split('|')).Select((p, i) => new Incident
        {
            IncidentId = i + 2, TargetName = p[0], AgentName = p[1], IncidentType = p[2],
            FirstDetectedUtc = At.AddMinutes(double.Parse(p[3], System.Globalization.CultureInfo.InvariantCulture))
        });

        // The incident itself is prepended to RelatedIncidents, so the analyzer must leave it out:
        // the empty case reports no related incidents, and three others report "3 related
        // targets".
        var activity = RelatedActivityAnalyzer.Analyze(new IncidentDetails { Incident = incident, RelatedIncidents = others.Prepend(incident).ToList() });

        // The expected windows match the largest absolute offset rounded up: offsets 1, -2 and 2.3
        // give "within 3 minutes", and 0.5 with -0.5 gives "within 1 minutes". Nine distinct
        // targets are reported as 8.
        Assert.Equal((summary, cause, confidence), (activity.Summary, activity.LikelyCommonCause, activity.CommonCauseConfidence));
        // The expected AffectedTargets count is the number of distinct trimmed, lower-cased target
        // names, capped at 8. So "app" and " APP " count as one target, and t1 to t9 give 8.
        Assert.Equal(Math.Min(8, related.Select(r => r.Split('|')[0].Trim().ToLowerInvariant()).Distinct().Count()), activity.AffectedTargets.Count);
    }

    /// <summary>
    /// These cases expect summary and impact to come only from IncidentType, Title and Severity.
    /// DnsChange with a title containing "HopCount" gives the combined rotation summary. An
    /// unrecognised type echoes itself, with impact Medium for Critical or Warning and Low for
    /// Info. An empty type gives "Incident detected".
    /// </summary>
    [Theory]
    [InlineData("ConnectivityFailure", "DNS changed", "Info", "Connectivity failure detected", "High")]
    [InlineData("DnsChange", "HopCount changed", "Critical", "DNS endpoint rotation with route path change", "Low")]
    [InlineData("DnsChange", "Api", "Critical", "DNS resolution changed", "Low")]
    [InlineData("LatencyChange", "HopCount changed", "Info", "Latency changed", "Medium")]
    [InlineData("RouteChange", "Api", "Info", "Route path changed", "Medium")]
    [InlineData("Custom", "Api", "Critical", "Custom", "Medium")]
    [InlineData("Custom", "Api", "Warning", "Custom", "Medium")]
    [InlineData("Custom", "Api", "Info", "Custom", "Low")]
    [InlineData("", "Api", "Info", "Incident detected", "Low")]
    public void AssessmentSummaryAndOperationalImpact_FollowTheIncidentText(string type, string title, string severity, string summary, string impact)
    {
        var incident = new Incident { IncidentType = type, Title = title, Severity = severity };

        Assert.Equal((summary, impact), (incident.AssessmentSummary, incident.OperationalImpact));
    }

    /// <summary>
    /// Worked cases: 45 s gives "&lt; 1m". 3580 s (59.67 min) shows "60m" rather than "1h". 5400 s
    /// gives "1h 30m" and 93600 s gives "1d 2h". A negative span still shows "&lt; 1m".
    /// </summary>
    [Theory]
    [InlineData(45, null, "< 1m")]
    [InlineData(3580, null, "60m")]
    [InlineData(5400, null, "1h 30m")]
    [InlineData(93600, null, "1d 2h")]
    [InlineData(600, 5400, "1h 30m")]
    [InlineData(-60, null, "< 1m")]
    public void DurationDisplay_RunsToResolvedOrLastDetected(int lastSeconds, int? resolvedSeconds, string expected)
    {
        // When ResolvedUtc is set it ends the duration instead of LastDetectedUtc: last seen at
        // 600 s but resolved at 5400 s shows "1h 30m".
        var incident = new Incident
        {
            FirstDetectedUtc = At,
            LastDetectedUtc = At.AddSeconds(lastSeconds),
            ResolvedUtc = resolvedSeconds is null ? null : At.AddSeconds(resolvedSeconds.Value)
        };

        Assert.Equal(expected, incident.DurationDisplay);
    }
}
