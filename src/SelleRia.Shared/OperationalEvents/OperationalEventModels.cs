/*
 * Holds the per-incident evidence record and the summary shape of an operational event.
 * FromIncident copies the raw incident fields and adds three derived ones: the first changed hop,
 * the assessment category and the grouping signature. It reads the summary as a hop comparison
 * once and passes that result to the classifier, so category and hop come from the same
 * comparison. OperationalEventSummary is a plain data holder with no logic of its own.
 */
using SelleRia.Shared.RouteDrift;

namespace SelleRia.Shared.OperationalEvents;

public sealed class OperationalEventEvidence
{
    public long IncidentId { get; init; }
    public int TargetEndpointId { get; init; }
    public string TargetName { get; init; }
    public string AgentName { get; init; }
    public string AgentHost { get; init; }
    public string AgentLocation { get; init; }
    public string Severity { get; init; } = string.Empty;
    public string IncidentType { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public string Summary { get; init; }
    public DateTime FirstDetectedUtc { get; init; }
    public DateTime LastDetectedUtc { get; init; }
    public int? FirstChangedHop { get; init; }
    public string AssessmentCategory { get; init; } = string.Empty;
    public string EventSignature { get; init; } = string.Empty;

    public static OperationalEventEvidence FromIncident(
        long incidentId,
        int targetEndpointId,
        string targetName,
        string agentName,
        string agentHost,
        string agentLocation,
        string severity,
        string incidentType,
        string title,
        string summary,
        DateTime firstDetectedUtc,
        DateTime lastDetectedUtc)
    {
        // Parsed once here and handed to the classifier, so it does not re-parse the summary; a
        // null result leaves FirstChangedHop null, which the signature writes as no-hop.
        var hopComparison = RouteDriftComparer.TryCompareFromSummary(summary);
        var firstChangedHop = hopComparison?.FirstChangedHop;
        var assessmentCategory = OperationalEventClassifier.GetAssessmentCategory(incidentType, summary, hopComparison);
        // The signature includes severity and the first changed hop, so incidents from the same
        // agent and type but with a different severity or divergence hop produce different
        // signatures.
        var eventSignature = OperationalEventMatcher.BuildEventSignature(
            agentName,
            incidentType,
            severity,
            assessmentCategory,
            firstChangedHop);

        return new OperationalEventEvidence
        {
            IncidentId = incidentId,
            TargetEndpointId = targetEndpointId,
            TargetName = targetName,
            AgentName = agentName,
            AgentHost = agentHost,
            AgentLocation = agentLocation,
            Severity = severity,
            IncidentType = incidentType,
            Title = title,
            Summary = summary,
            FirstDetectedUtc = firstDetectedUtc,
            LastDetectedUtc = lastDetectedUtc,
            FirstChangedHop = firstChangedHop,
            AssessmentCategory = assessmentCategory,
            EventSignature = eventSignature
        };
    }
}

/// <summary>
/// AffectedTargetCount is the input BuildConfidencePercent scales by, and LikelyCause matches the
/// sentences BuildLikelyCause returns.
/// </summary>
public sealed class OperationalEventSummary
{
    public long OperationalEventId { get; init; }
    public string Status { get; init; } = string.Empty;
    public string Severity { get; init; } = string.Empty;
    public string IncidentType { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public string Summary { get; init; }
    public string LikelyCause { get; init; }
    public int? ConfidencePercent { get; init; }
    public int AffectedTargetCount { get; init; }
    public DateTime StartedUtc { get; init; }
    public DateTime LastUpdatedUtc { get; init; }
    public DateTime? ResolvedUtc { get; init; }
}
