/*
 * Holds one past check of a target as a flat row. It covers the target and the checking agent,
 * snapshot run times and type, and the TCP result with addresses, latency and error. It also
 * covers DNS status, resolved addresses, next hop and a drift flag.
 */
namespace SelleRia.Console.Models;

public sealed class TargetCheckHistory
{
    public int TargetEndpointId { get; set; }
    public string? TargetName { get; set; }
    public string? ServerName { get; set; }

    public string? AgentName { get; set; }
    public string? AgentHost { get; set; }
    public string? AgentLocation { get; set; }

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
    /// <summary>
    /// Defaults to "Unknown". Apart from the id and drift flag every field is nullable, so a row
    /// can lack any check detail.
    /// </summary>
    public string DashboardStatus { get; set; } = "Unknown";
}
