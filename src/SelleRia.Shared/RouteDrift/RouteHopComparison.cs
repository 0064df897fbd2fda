/*
 * Holds one hop's baseline and current values and their comparison flags.
 */
namespace SelleRia.Shared.RouteDrift;

public sealed record RouteHopComparison(
    int HopNumber,
    string Baseline,
    string Current,
    bool IsChanged,
    bool IsComparable);
