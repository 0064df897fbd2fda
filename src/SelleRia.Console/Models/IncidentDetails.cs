/*
 * Bundles one incident with its events and related incidents; both lists start as empty arrays
 * rather than null.
 */
namespace SelleRia.Console.Models;

public sealed class IncidentDetails
{
    public Incident Incident { get; set; } = new();
    public IReadOnlyList<IncidentEvent> Events { get; set; } = Array.Empty<IncidentEvent>();
    public IReadOnlyList<Incident> RelatedIncidents { get; set; } = Array.Empty<Incident>();
}
