/*
 * Records one event attached to an incident by IncidentId, optionally tied to a snapshot run. It
 * carries a type, diff category, field name and summary text.
 */
namespace SelleRia.Console.Models;

public sealed class IncidentEvent
{
    public long IncidentEventId { get; set; }
    public long IncidentId { get; set; }
    public long? SnapshotRunId { get; set; }

    public string EventType { get; set; } = "";
    public string? DiffCategory { get; set; }
    public string? FieldName { get; set; }
    public string? EventSummary { get; set; }
}
