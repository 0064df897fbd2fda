/*
 * Records one drift finding for a target: which field differed between the baseline and the
 * current value, with its category, severity and message. It also names the snapshot run and the
 * agent that observed it.
 */
namespace SelleRia.Console.Models;

public sealed class TargetDriftHistory
{
    public int TargetEndpointId { get; set; }
    public string? TargetName { get; set; }
    public string? ServerName { get; set; }

    public string? AgentName { get; set; }
    public string? AgentHost { get; set; }
    public string? AgentLocation { get; set; }

    public long? SnapshotRunId { get; set; }
    public DateTime? DriftUtc { get; set; }

    public string? DiffCategory { get; set; }
    public string? Severity { get; set; }
    public string? FieldName { get; set; }

    /// <summary>
    /// Both values are held as text whatever the field's type.
    /// </summary>
    public string? BaselineValue { get; set; }
    public string? CurrentValue { get; set; }

    public string? DiffMessage { get; set; }
}
