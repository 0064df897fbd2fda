/*
 * Pairs a target's current route details from a snapshot run with matching baseline values.
 * Prefix, next hop, route and interface metrics, alias and index each appear on both sides.
 */
namespace SelleRia.Console.Models;

public sealed class TargetRouteInformation
{
    public int TargetEndpointId { get; set; }
    public long? SnapshotRunId { get; set; }

    public string? DestinationPrefix { get; set; }
    public string? NextHop { get; set; }
    public int? RouteMetric { get; set; }
    public int? InterfaceMetric { get; set; }
    public string? InterfaceAlias { get; set; }
    public int? InterfaceIndex { get; set; }
    public string? PolicyStore { get; set; }
    public DateTime? CollectedUtc { get; set; }

    /// <summary>
    /// Baseline fields are nullable independently of the current ones, so either side may be
    /// absent.
    /// </summary>
    public string? BaselineDestinationPrefix { get; set; }
    public string? BaselineNextHop { get; set; }
    public int? BaselineRouteMetric { get; set; }
    public int? BaselineInterfaceMetric { get; set; }
    public string? BaselineInterfaceAlias { get; set; }
    public int? BaselineInterfaceIndex { get; set; }
    public DateTime? BaselineCreatedUtc { get; set; }
}
