/*
 * Result of one route comparison: the aligned rows, both hop lists, and the change counts derived
 * from them.
 */
namespace SelleRia.Shared.RouteDrift;

public sealed record RouteDriftComparison(
    IReadOnlyList<RouteHopComparison> Rows,
    IReadOnlyList<string> BaselineHops,
    IReadOnlyList<string> CurrentHops,
    int? FirstChangedHop,
    int ChangedCount,
    int TotalHopCount,
    bool OnlyFinalHopChanged,
    bool TracerouteTargetResponded);
