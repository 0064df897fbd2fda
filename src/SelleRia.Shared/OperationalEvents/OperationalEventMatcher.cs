/*
 * Builds the key used to group incidents into one operational event and tests whether an incident
 * falls inside the time window of an existing event.
 */
namespace SelleRia.Shared.OperationalEvents;

public static class OperationalEventMatcher
{
    public const int DefaultCorrelationWindowSeconds = 60;

    public static string BuildEventSignature(
        string agentName,
        string incidentType,
        string severity,
        string assessmentCategory,
        int? firstChangedHop)
    {
        var agent = Normalize(agentName, "unknown-agent");
        var type = Normalize(incidentType, "unknown-type");
        var sev = Normalize(severity, "unknown-severity");
        var category = Normalize(assessmentCategory, "unknown-category");
        var hop = firstChangedHop.HasValue ? firstChangedHop.Value.ToString() : "no-hop";
        // For example agent " edge-1 ", type TracerouteChange, severity High, category
        // ExternalRoutingChange and hop 4 give
        // "EDGE-1|TRACEROUTECHANGE|HIGH|EXTERNALROUTINGCHANGE|4".
        return string.Join("|", agent, type, sev, category, hop);
    }

    public static bool IsWithinCorrelationWindow(
        DateTime eventLastUpdatedUtc,
        DateTime incidentFirstDetectedUtc,
        int windowSeconds = DefaultCorrelationWindowSeconds)
    {
        var delta = incidentFirstDetectedUtc - eventLastUpdatedUtc;
        // Duration drops the sign, so an incident detected up to the window length before or after
        // the event's last update both match.
        return delta.Duration() <= TimeSpan.FromSeconds(windowSeconds);
    }

    private static string Normalize(string value, string fallback)
        => string.IsNullOrWhiteSpace(value) ? fallback : value.Trim().ToUpperInvariant();
}
