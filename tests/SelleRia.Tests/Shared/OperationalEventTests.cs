/*
 * Unit tests, with no database, for turning incidents into operational-event evidence. They cover
 * the classifier, which maps an incident type and summary, or a route comparison when one is
 * given, to a category and then to a title, a likely cause and a confidence; and the matcher,
 * which builds event signatures and checks the correlation window. Route summaries give
 * "Baseline:" and "Current:" hop paths joined by ">".
 */
using SelleRia.Shared.OperationalEvents;
using SelleRia.Shared.RouteDrift;

namespace SelleRia.Tests.Shared;

public class OperationalEventTests
{
    /// <summary>
    /// Both paths share the first and last hops and differ only at the second hop.
    /// </summary>
    private const string ExternalSummary =
        "Route drift. Baseline: 10.0.0.1>172.16.0.1>93.184.216.34 Current: 10.0.0.1>172.16.9.9>93.184.216.34";

    [Fact]
    public void FromIncident_DerivesCategoryAndSignatureFromTheSummary()
    {
        var detected = new DateTime(2025, 1, 1, 12, 0, 0, DateTimeKind.Utc);

        var evidence = OperationalEventEvidence.FromIncident(
            7, 3, "example.com", " agent-a ", "host-a", "Lab", "High", "TracerouteChange", "Route drift",
            ExternalSummary, detected, detected);

        Assert.Equal("ExternalRoutingChange", evidence.AssessmentCategory);
        // Hop 1 matches and hop 2 differs, so the first changed hop is 2, counted from 1.
        Assert.Equal(2, evidence.FirstChangedHop);
        // The signature trims and upper-cases agent, type, severity and category, then joins them
        // and the hop with "|".
        Assert.Equal("AGENT-A|TRACEROUTECHANGE|HIGH|EXTERNALROUTINGCHANGE|2", evidence.EventSignature);
    }

    /// <summary>
    /// Rows: only the last hop changed; the current path ends in "*"; paths differ only in letter
    /// case, with a lower-case type; no paths in the summary; a lower-case type; an unknown padded
    /// type that keeps its trimmed name as the category; a blank type.
    /// </summary>
    [Theory]
    [InlineData("TracerouteChange", ExternalSummary, "ExternalRoutingChange", "External Routing Event", "External Internet routing", 80)]
    [InlineData("TracerouteChange", "Baseline: 10.0.0.1>93.184.216.34 Current: 10.0.0.1>93.184.216.35", "FinalHopRouteChange", "Endpoint Route Change", "Endpoint-side routing", 70)]
    [InlineData("TracerouteChange", "Baseline: 10.0.0.1>172.16.0.1>93.184.216.34 Current: 10.0.0.1>172.16.9.9>*", "RouteChangeWithUnreachableTarget", "Route Change With Reachability Loss", "reachability may be affected", 75)]
    [InlineData("tracerouteChange", "Baseline: A>B Current: a>b", "RouteEquivalent", "Route Change Event", "same operational window", 60)]
    [InlineData("TracerouteChange", "Path changed", "RouteChange", "Route Change Event", "same operational window", 60)]
    [InlineData("connectivityfailure", "", "ConnectivityFailure", "Connectivity Failure Event", "connectivity failed", 70)]
    [InlineData("DnsChange", "Baseline: 1.2.3.4 Current: 5.6.7.8", "DnsChange", "DNS Change Event", "DNS resolution changed", 70)]
    [InlineData("LatencyChange", "", "LatencyChange", "Latency Change Event", "Latency shifted", 65)]
    [InlineData(" PacketLoss ", "", "PacketLoss", "SelleRia Operational Event", "same operational window", 60)]
    [InlineData(" ", "", "BaselineDrift", "SelleRia Operational Event", "same operational window", 60)]
    public void Classifier_GivesEachCategoryItsTitleCauseAndConfidence(
        string incidentType, string summary, string category, string title, string causePart, int confidence)
    {
        var actualCategory = OperationalEventClassifier.GetAssessmentCategory(incidentType, summary);

        Assert.Equal(category, actualCategory);
        Assert.Equal(title, OperationalEventClassifier.BuildEventTitle(incidentType, actualCategory));
        Assert.Contains(causePart, OperationalEventClassifier.BuildLikelyCause(actualCategory));
        // With one affected target the confidence is the category's base value.
        Assert.Equal(confidence, OperationalEventClassifier.BuildConfidencePercent(actualCategory, 1));
    }

    [Fact]
    public void GetAssessmentCategory_PrefersTheSuppliedComparisonOverTheSummary()
    {
        // Comparing identical paths gives no change, and that result wins over the summary, which
        // alone would give ExternalRoutingChange.
        var unchanged = RouteDriftComparer.Compare("A>B", "A>B");

        Assert.Equal("RouteEquivalent", OperationalEventClassifier.GetAssessmentCategory("TracerouteChange", ExternalSummary, unchanged));
    }

    /// <summary>
    /// ExternalRoutingChange starts at 80 and adds 5 for each target after the first: 3 targets
    /// give 90, and 10 targets would give 125 but are capped at 95; 0 targets do not go below the
    /// base, and the lower-case category is not recognised, so it gets the default 60.
    /// </summary>
    [Theory]
    [InlineData("ExternalRoutingChange", 3, 90)]
    [InlineData("ExternalRoutingChange", 10, 95)]
    [InlineData("DnsChange", 0, 70)]
    [InlineData("externalroutingchange", 1, 60)]
    public void BuildConfidencePercent_AddsFivePerExtraTargetUpTo95(string category, int affectedTargets, int expected)
    {
        Assert.Equal(expected, OperationalEventClassifier.BuildConfidencePercent(category, affectedTargets));
    }

    /// <summary>
    /// A null hop becomes "no-hop", and blank fields become "unknown-" placeholders.
    /// </summary>
    [Theory]
    [InlineData(" agent-a ", "DnsChange", " High", "DnsChange", null, "AGENT-A|DNSCHANGE|HIGH|DNSCHANGE|no-hop")]
    [InlineData("", " ", "", "", 4, "unknown-agent|unknown-type|unknown-severity|unknown-category|4")]
    public void BuildEventSignature_NormalisesEachField(
        string agent, string type, string severity, string category, int? hop, string expected)
    {
        Assert.Equal(expected, OperationalEventMatcher.BuildEventSignature(agent, type, severity, category, hop));
    }

    /// <summary>
    /// The default window is 60 seconds and includes the edges on both sides, so ±60 pass and ±61
    /// fail; an explicit 300 widens it the same way.
    /// </summary>
    [Theory]
    [InlineData(60, null, true)]
    [InlineData(61, null, false)]
    [InlineData(-60, null, true)]
    [InlineData(-61, null, false)]
    [InlineData(300, 300, true)]
    [InlineData(301, 300, false)]
    public void IsWithinCorrelationWindow_AllowsTheWindowEitherSide(int incidentOffsetSeconds, int? windowSeconds, bool expected)
    {
        var lastUpdated = new DateTime(2025, 1, 1, 12, 0, 0, DateTimeKind.Utc);
        var firstDetected = lastUpdated.AddSeconds(incidentOffsetSeconds);

        var actual = windowSeconds is null
            ? OperationalEventMatcher.IsWithinCorrelationWindow(lastUpdated, firstDetected)
            : OperationalEventMatcher.IsWithinCorrelationWindow(lastUpdated, firstDetected, windowSeconds.Value);

        Assert.Equal(expected, actual);
    }
}
