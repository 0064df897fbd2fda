/*
 * Flattens the latest known state of one monitored target into a single row. The row holds the
 * target and the agent or server checking it, and the last snapshot run. It also holds TCP
 * connectivity and latency, DNS results, next hop, drift counts and recent failures.
 */
namespace SelleRia.Console.Models;

public sealed class CurrentTargetStatus
{
    public int TargetEndpointId { get; set; }
    public string? ServerName { get; set; }
    public string? AgentName { get; set; }
    public string? AgentHost { get; set; }
    public string? AgentLocation { get; set; }
    public string TargetName { get; set; }
    public string? HostName { get; set; }
    public int? PortNumber { get; set; }
    public string? TargetRole { get; set; }

    /// <summary>
    /// Run, connectivity and DNS fields are nullable, so a target with no completed check can still
    /// be represented.
    /// </summary>
    public long? SnapshotRunId { get; set; }
    public DateTime? StartedUtc { get; set; }
    public DateTime? CompletedUtc { get; set; }
    public DateTime? LastCheckUtc { get; set; }
    public string? RunType { get; set; }
    public string? OverallStatus { get; set; }

    public bool? TcpSucceeded { get; set; }
    public string? RemoteAddress { get; set; }
    public string? SourceAddress { get; set; }
    public int? LatencyMs { get; set; }
    public string? ConnectivityError { get; set; }

    public string? DnsStatus { get; set; }
    public string? ResolvedAddresses { get; set; }
    public string? NextHop { get; set; }

    public bool DriftDetected { get; set; }
    public int DriftCount { get; set; }
    public DateTime? LastDriftUtc { get; set; }

    public DateTime? LastFailureUtc { get; set; }
    public int FailureCount24h { get; set; }
    /// <summary>
    /// Defaults to "Unknown" until a status is assigned.
    /// </summary>
    public string DashboardStatus { get; set; } = "Unknown";
}
