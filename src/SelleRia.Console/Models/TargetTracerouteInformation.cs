/*
 * Pairs a target's current traceroute result with baseline values. The current side has hop count,
 * hop summary, whether it reached the target, and any error.
 */
namespace SelleRia.Console.Models;

public sealed class TargetTracerouteInformation
{
    public int TargetEndpointId { get; set; }
    public long? SnapshotRunId { get; set; }

    public string? RemoteAddress { get; set; }
    public int? HopCount { get; set; }
    public bool? ReachedTarget { get; set; }
    public string? HopSummary { get; set; }
    public string? ErrorMessage { get; set; }
    public DateTime? CollectedUtc { get; set; }

    /// <summary>
    /// Each baseline value is nullable on its own, separately from the current result.
    /// </summary>
    public string? BaselineHopSummary { get; set; }
    public int? BaselineHopCount { get; set; }
    public bool? BaselineReachedTarget { get; set; }
    public DateTime? BaselineCreatedUtc { get; set; }
}
