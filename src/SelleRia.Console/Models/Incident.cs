/*
 * Holds one detected incident and derives display values from it. Times are stored as UTC and
 * converted to the machine's local zone for display. AssessmentSummary classifies the incident by
 * case-insensitive keyword matching over the combined type, title and summary. OperationalImpact
 * builds on that classification, the same keywords and Severity to rate the incident High, Medium
 * or Low. Duration and its text run from first detection to resolution or, while unresolved, to
 * the last detection.
 */
namespace SelleRia.Console.Models;

public sealed class Incident
{
    public long IncidentId { get; set; }
    public int TargetEndpointId { get; set; }
    public string? TargetName { get; set; }

    public long? SnapshotRunId { get; set; }

    public string? AgentName { get; set; }
    public string? AgentHost { get; set; }
    public string? AgentLocation { get; set; }

    public string Severity { get; set; } = "";
    public string Status { get; set; } = "";
    public string IncidentType { get; set; } = "";
    public string Title { get; set; } = "";
    public string? Summary { get; set; }

    public DateTime FirstDetectedUtc { get; set; }
    public DateTime LastDetectedUtc { get; set; }
    public DateTime? ResolvedUtc { get; set; }

    public string Fingerprint { get; set; } = "";

    public bool AlertSent { get; set; }

    // Display helpers for user-friendly local times in dashboard pages.
    public DateTime FirstDetectedLocal => ToLocalTime(FirstDetectedUtc);
    public DateTime LastDetectedLocal => ToLocalTime(LastDetectedUtc);
    public DateTime? ResolvedLocal => ResolvedUtc.HasValue ? ToLocalTime(ResolvedUtc.Value) : null;

    public string FirstDetectedLocalDisplay => FormatLocalDateTime(FirstDetectedUtc);
    public string LastDetectedLocalDisplay => FormatLocalDateTime(LastDetectedUtc);
    public string ResolvedLocalDisplay => ResolvedUtc.HasValue ? FormatLocalDateTime(ResolvedUtc.Value) : string.Empty;

    /// <summary>
    /// The end is ResolvedUtc when set, otherwise LastDetectedUtc, and an end at or before the
    /// start gives zero. For example, first 10:00 and last 12:30, unresolved, gives 2h30m.
    /// </summary>
    public TimeSpan Duration => (ResolvedUtc ?? LastDetectedUtc) > FirstDetectedUtc
        ? (ResolvedUtc ?? LastDetectedUtc) - FirstDetectedUtc
        : TimeSpan.Zero;

    public string DurationDisplay => FormatDuration(Duration);

    public string OperationalImpact => GetOperationalImpact();

    public string AssessmentSummary => GetAssessmentSummary();

    /// <summary>
    /// Checks run in priority order and the first match wins. Connectivity keywords give High; then
    /// the listed DNS and endpoint assessments give Low. Next, a route-change assessment or latency
    /// or hop keywords give Medium. Otherwise Critical or Warning severity gives Medium and
    /// anything else gives Low. For example, an incident typed DnsChange with Severity Critical
    /// rates Low, because the DNS check precedes the severity checks.
    /// </summary>
    private string GetOperationalImpact()
    {
        var assessment = AssessmentSummary;
        // A null Summary becomes empty text through interpolation.
        var text = $"{IncidentType} {Title} {Summary}";

        if (ContainsAny(text, "ConnectivityFailure", "ConnectionFailure", "Connection Failed", "Timeout", "Unreachable", "ServiceUnavailable"))
        {
            return "High";
        }

        if (assessment.Equals("DNS endpoint rotation", StringComparison.OrdinalIgnoreCase)
            || assessment.Equals("DNS endpoint rotation with route path change", StringComparison.OrdinalIgnoreCase)
            || assessment.Equals("DNS resolution changed", StringComparison.OrdinalIgnoreCase)
            || assessment.Equals("Destination endpoint changed", StringComparison.OrdinalIgnoreCase))
        {
            return "Low";
        }

        if (assessment.Equals("Route path changed", StringComparison.OrdinalIgnoreCase)
            || ContainsAny(text, "Latency", "HopCount", "RouteChange", "TracerouteChange", "HopSummary"))
        {
            return "Medium";
        }

        if (Severity.Equals("Critical", StringComparison.OrdinalIgnoreCase))
        {
            return "Medium";
        }

        if (Severity.Equals("Warning", StringComparison.OrdinalIgnoreCase))
        {
            return "Medium";
        }

        return "Low";
    }

    /// <summary>
    /// Connectivity keywords win over everything. DNS with route keywords gives the combined
    /// rotation label and DNS alone gives the resolution label. Latency is tested before route
    /// alone, so text containing both Latency and HopCount reads "Latency changed". With no keyword
    /// match it falls back to a non-blank IncidentType, then to a generic label.
    /// </summary>
    private string GetAssessmentSummary()
    {
        var text = $"{IncidentType} {Title} {Summary}";
        var dnsChanged = ContainsAny(
            text,
            "ResolvedAddresses",
            "DnsChange",
            "DNSChange",
            "DNS resolution",
            "DNS changed");

        var routeChanged = ContainsAny(
            text,
            "HopCount",
            "RouteChange",
            "TracerouteChange",
            "HopSummary");

        if (ContainsAny(text,
            "ConnectivityFailure",
            "ConnectionFailure",
            "Connection Failed",
            "Timeout",
            "Unreachable",
            "ServiceUnavailable"))
        {
            return "Connectivity failure detected";
        }

        if (dnsChanged && routeChanged)
        {
            return "DNS endpoint rotation with route path change";
        }

        if (dnsChanged)
        {
            return "DNS resolution changed";
        }

        if (ContainsAny(text, "Latency"))
        {
            return "Latency changed";
        }

        if (routeChanged)
        {
            return "Route path changed";
        }

        if (!string.IsNullOrWhiteSpace(IncidentType))
        {
            return IncidentType;
        }

        return "Incident detected";
    }

    /// <summary>
    /// This is a substring match with ordinal case-insensitive comparison, so "Timeout" also
    /// matches inside "connectiontimeout".
    /// </summary>
    private static bool ContainsAny(string value, params string[] tokens)
    {
        return tokens.Any(token => value.Contains(token, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// SpecifyKind relabels the value as UTC without shifting it. Even a value whose Kind is Local
    /// is therefore converted from UTC using the machine's time zone.
    /// </summary>
    private static DateTime ToLocalTime(DateTime utcDateTime)
    {
        return DateTime.SpecifyKind(utcDateTime, DateTimeKind.Utc).ToLocalTime();
    }

    private static string FormatLocalDateTime(DateTime utcDateTime)
    {
        // The date separator and the tt AM/PM designator come from the current culture, so the
        // text varies with it.
        return ToLocalTime(utcDateTime).ToString("M/d/yyyy h:mm:ss tt");
    }

    /// <summary>
    /// Negative input is clamped to zero and anything under a minute prints "&lt; 1m". Under an
    /// hour prints rounded minutes, so 59m40s prints "60m". Under a day prints whole hours and the
    /// leftover minutes, with 2h30m as "2h 30m". Longer spans print days and hours, with 26h15m as
    /// "1d 2h".
    /// </summary>
    private static string FormatDuration(TimeSpan duration)
    {
        if (duration < TimeSpan.Zero)
        {
            duration = TimeSpan.Zero;
        }

        if (duration.TotalMinutes < 1)
        {
            return "< 1m";
        }

        if (duration.TotalHours < 1)
        {
            return $"{Math.Max(1, (int)Math.Round(duration.TotalMinutes))}m";
        }

        if (duration.TotalDays < 1)
        {
            return $"{(int)duration.TotalHours}h {duration.Minutes}m";
        }

        return $"{(int)duration.TotalDays}d {duration.Hours}h";
    }
}
