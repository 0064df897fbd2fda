/*
 * Turns an incident type and its summary text into an assessment category string, then derives a
 * display title, a likely-cause sentence and a confidence percentage from that category.
 * Traceroute changes are refined by a hop comparison, either passed in or parsed from the summary,
 * into finer route categories; the other known types map to themselves and unknown types pass
 * through trimmed. The title, cause and confidence methods key off the category that
 * GetAssessmentCategory returns, so callers classify first and feed that result to the other
 * three.
 */
using SelleRia.Shared.RouteDrift;

namespace SelleRia.Shared.OperationalEvents;

public static class OperationalEventClassifier
{
    public static string GetAssessmentCategory(
        string incidentType,
        string summary,
        RouteDriftComparison? hopComparison = null)
    {
        if (incidentType.Equals("TracerouteChange", StringComparison.OrdinalIgnoreCase))
        {
            // The summary is parsed only when the caller passed no comparison; a null result means
            // the summary could not be read as a hop comparison, giving the coarse RouteChange
            // category.
            hopComparison ??= RouteDriftComparer.TryCompareFromSummary(summary);
            if (hopComparison is null)
            {
                return "RouteChange";
            }

            // No changed hops means the current path matches the baseline hop for hop.
            if (hopComparison.ChangedCount == 0)
            {
                return "RouteEquivalent";
            }

            // Checked before whether the target responded, so a change confined to the last hop is
            // reported as FinalHopRouteChange even when the target did respond.
            if (hopComparison.OnlyFinalHopChanged)
            {
                return "FinalHopRouteChange";
            }

            if (hopComparison.TracerouteTargetResponded)
            {
                return "ExternalRoutingChange";
            }

            return "RouteChangeWithUnreachableTarget";
        }

        if (incidentType.Equals("ConnectivityFailure", StringComparison.OrdinalIgnoreCase))
        {
            return "ConnectivityFailure";
        }

        if (incidentType.Equals("DnsChange", StringComparison.OrdinalIgnoreCase))
        {
            return "DnsChange";
        }

        if (incidentType.Equals("LatencyChange", StringComparison.OrdinalIgnoreCase))
        {
            return "LatencyChange";
        }

        // Empty or whitespace types become BaselineDrift; any other unrecognised type is returned
        // trimmed but with its casing kept.
        return string.IsNullOrWhiteSpace(incidentType)
            ? "BaselineDrift"
            : incidentType.Trim();
    }

    /// <summary>
    /// The category is tested first; only a TracerouteChange whose category matched none of these,
    /// such as RouteChange or RouteEquivalent, gets the plain route title, and everything else gets
    /// the generic title.
    /// </summary>
    public static string BuildEventTitle(string incidentType, string assessmentCategory)
    {
        if (assessmentCategory.Equals("ExternalRoutingChange", StringComparison.OrdinalIgnoreCase))
        {
            return "External Routing Event";
        }

        if (assessmentCategory.Equals("FinalHopRouteChange", StringComparison.OrdinalIgnoreCase))
        {
            return "Endpoint Route Change";
        }

        if (assessmentCategory.Equals("RouteChangeWithUnreachableTarget", StringComparison.OrdinalIgnoreCase))
        {
            return "Route Change With Reachability Loss";
        }

        if (assessmentCategory.Equals("ConnectivityFailure", StringComparison.OrdinalIgnoreCase))
        {
            return "Connectivity Failure Event";
        }

        if (assessmentCategory.Equals("DnsChange", StringComparison.OrdinalIgnoreCase))
        {
            return "DNS Change Event";
        }

        if (assessmentCategory.Equals("LatencyChange", StringComparison.OrdinalIgnoreCase))
        {
            return "Latency Change Event";
        }

        if (incidentType.Equals("TracerouteChange", StringComparison.OrdinalIgnoreCase))
        {
            return "Route Change Event";
        }

        return "SelleRia Operational Event";
    }

    /// <summary>
    /// RouteChange, RouteEquivalent, BaselineDrift and passed-through types all fall to the generic
    /// sentence at the end.
    /// </summary>
    public static string BuildLikelyCause(string assessmentCategory)
    {
        if (assessmentCategory.Equals("ExternalRoutingChange", StringComparison.OrdinalIgnoreCase))
        {
            return "External Internet routing, ISP, firewall, VPN, NAT, or CDN path change.";
        }

        if (assessmentCategory.Equals("FinalHopRouteChange", StringComparison.OrdinalIgnoreCase))
        {
            return "Endpoint-side routing, NAT, firewall, or destination path adjustment.";
        }

        if (assessmentCategory.Equals("RouteChangeWithUnreachableTarget", StringComparison.OrdinalIgnoreCase))
        {
            return "Route path changed and destination reachability may be affected.";
        }

        if (assessmentCategory.Equals("ConnectivityFailure", StringComparison.OrdinalIgnoreCase))
        {
            return "Target connectivity failed from the monitoring agent.";
        }

        if (assessmentCategory.Equals("DnsChange", StringComparison.OrdinalIgnoreCase))
        {
            return "DNS resolution changed for one or more monitored targets.";
        }

        if (assessmentCategory.Equals("LatencyChange", StringComparison.OrdinalIgnoreCase))
        {
            return "Latency shifted outside the expected baseline.";
        }

        return "Related monitoring evidence was detected within the same operational window.";
    }

    public static int BuildConfidencePercent(string assessmentCategory, int affectedTargetCount)
    {
        // Unlike the other methods, this switch compares categories exactly, so a category
        // differing only in letter case gets the 60 default.
        var baseConfidence = assessmentCategory switch
        {
            "ExternalRoutingChange" => 80,
            "FinalHopRouteChange" => 70,
            "RouteChangeWithUnreachableTarget" => 75,
            "ConnectivityFailure" => 70,
            "DnsChange" => 70,
            "LatencyChange" => 65,
            _ => 60
        };

        // Each target beyond the first adds 5 points, capped at 95; for ExternalRoutingChange, 3
        // targets give 80 + 2 × 5 = 90, while 5 targets would give 100 and are capped to 95; 0 or
        // 1 target adds nothing.
        return Math.Min(95, baseConfidence + Math.Max(0, affectedTargetCount - 1) * 5);
    }
}
