/*
 * Holds one dashboard row per target, with counts of its paths by status and the agent used for
 * drill-down links.
 */
namespace SelleRia.Console.Pages;

public sealed class PathSummaryRow
{
    public int TargetEndpointId { get; init; }

    public string TargetName { get; init; } = "Unknown Target";

    public string? HostName { get; init; }

    public string DrilldownAgentKey { get; init; } = string.Empty;

    public string DrilldownAgentDisplay { get; init; } = "Unknown Agent";

    public string? TargetRole { get; init; }

    public int TotalPaths { get; init; }

    public int HealthyPaths { get; init; }

    public int WarningPaths { get; init; }

    public int CriticalPaths { get; init; }

    public DateTime? LastCheckUtc { get; init; }

    public DateTime? LastFailureUtc { get; init; }

    /// <summary>
    /// Warnings appear only when present: 3 OK, 0 Warning, 1 Critical gives "3 OK / 1 Failed"; with
    /// 2 warnings, "3 OK / 2 Warning / 1 Failed".
    /// </summary>
    public string SummaryText => $"{HealthyPaths} OK{(WarningPaths > 0 ? $" / {WarningPaths} Warning" : string.Empty)} / {CriticalPaths} Failed";

    /// <summary>
    /// Any critical path makes the row Critical even if most are OK; paths with other statuses
    /// count only in TotalPaths and never affect this.
    /// </summary>
    public string Status => CriticalPaths > 0 ? "Critical" : WarningPaths > 0 ? "Warning" : "OK";
}
