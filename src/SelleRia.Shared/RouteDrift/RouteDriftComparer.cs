/*
 * Parses a free-text summary holding a baseline and a current traceroute path, splits each path
 * into hops on '>', and aligns them into numbered comparison rows. Alignment takes a longest
 * common subsequence over the hops that responded and uses the matched hops as anchors. The gaps
 * between anchors are filled with responding hops paired by position, followed by blank rows for
 * unanswered hops. Compare then counts changed rows, and notes whether only the last hop moved and
 * whether the current path ended at a parseable IP address. Hop matching is trimmed and
 * case-insensitive throughout.
 */
using System.Net;

namespace SelleRia.Shared.RouteDrift;

public static class RouteDriftComparer
{
    /// <summary>
    /// Only the first "Baseline:" and the first "Current:" are used, searched case-insensitively.
    /// The baseline text runs between the two markers and the current text runs to the end. The
    /// method returns null when either marker is missing or "Current:" comes first.
    /// </summary>
    public static RouteDriftComparison? TryCompareFromSummary(string? summary)
    {
        if (string.IsNullOrWhiteSpace(summary))
        {
            return null;
        }

        // Line breaks become spaces, so a summary spread over several lines still yields
        // single-line path segments.
        var normalized = summary.Replace("\r", " ").Replace("\n", " ");
        var baselineRouteMarker = normalized.IndexOf("Baseline:", StringComparison.OrdinalIgnoreCase);
        var currentRouteMarker = normalized.IndexOf("Current:", StringComparison.OrdinalIgnoreCase);

        if (baselineRouteMarker < 0 || currentRouteMarker < 0 || currentRouteMarker <= baselineRouteMarker)
        {
            return null;
        }

        var baselineText = normalized[(baselineRouteMarker + "Baseline:".Length)..currentRouteMarker]
            .Trim()
            .Trim('.', ',');

        var currentText = normalized[(currentRouteMarker + "Current:".Length)..]
            .Trim()
            .Trim('.', ',');

        var hopCountMarker = currentText.IndexOf(" HopCount", StringComparison.OrdinalIgnoreCase);
        if (hopCountMarker >= 0)
        {
            currentText = currentText[..hopCountMarker].Trim().Trim('.', ',');
        }

        return Compare(baselineText, currentText);
    }

    /// <summary>
    /// Returns null only when both paths split into zero hops. The hop lists stored in the result
    /// are the split lists, or the collapsed ones when the single-response rule below applies.
    /// </summary>
    public static RouteDriftComparison? Compare(string? baselineText, string? currentText)
    {
        var baselineHops = SplitHops(baselineText);
        var currentHops = SplitHops(currentText);

        if (TryNormalizeDirectPlaceholderRoute(baselineHops, currentHops, out var normalizedBaselineHops, out var normalizedCurrentHops))
        {
            baselineHops = normalizedBaselineHops;
            currentHops = normalizedCurrentHops;
        }

        // This counts the raw hops of the longer path, not the rows. The rows can outnumber it:
        // baseline "a > b" against current "* > *" gives two response rows plus two blank rows,
        // while the total stays 2.
        var totalHopCount = Math.Max(baselineHops.Count, currentHops.Count);

        if (totalHopCount == 0)
        {
            return null;
        }

        var rows = BuildAlignedRows(baselineHops, currentHops);

        var changedCount = rows.Count(x => x.IsChanged);
        var firstChangedHop = rows.FirstOrDefault(x => x.IsChanged)?.HopNumber;
        // Compares the row number with the hop total. For example, three hops on each side with
        // only the third differing gives first changed row 3, which equals the total of 3.
        var onlyFinalHopChanged = changedCount == 1 && firstChangedHop == totalHopCount;
        var tracerouteTargetResponded = HasTracerouteTargetResponse(currentHops);

        return new RouteDriftComparison(
            rows,
            baselineHops,
            currentHops,
            firstChangedHop,
            changedCount,
            totalHopCount,
            onlyFinalHopChanged,
            tracerouteTargetResponded);
    }

    /// <summary>
    /// Returns true only when exactly one row changed, that row is not the final one, and, with
    /// placeholders removed, one path is the other with a single hop added in order. For example,
    /// "a &gt; b &gt; c" against "a &gt; c" gives one changed row at hop 2 and returns true.
    /// </summary>
    public static bool IsTransientIntermediateHopVariation(string? baselineText, string? currentText)
    {
        var comparison = Compare(baselineText, currentText);

        if (comparison is null || comparison.ChangedCount != 1 || comparison.OnlyFinalHopChanged || comparison.FirstChangedHop is null)
        {
            return false;
        }

        var baseline = comparison.BaselineHops
            .Where(x => !IsPlaceholderHop(x))
            .ToList();

        var current = comparison.CurrentHops
            .Where(x => !IsPlaceholderHop(x))
            .ToList();

        if (Math.Abs(baseline.Count - current.Count) != 1)
        {
            return false;
        }

        return IsOrderedSubsequence(baseline, current) || IsOrderedSubsequence(current, baseline);
    }

    /// <summary>
    /// Walks the longer list once and advances through the shorter list each time its next expected
    /// value appears. It succeeds when every item of the shorter list was consumed in order. It
    /// returns false unless the shorter list is strictly shorter.
    /// </summary>
    private static bool IsOrderedSubsequence(
        IReadOnlyList<string> shorter,
        IReadOnlyList<string> longer)
    {
        if (shorter.Count >= longer.Count)
        {
            return false;
        }

        var shortIndex = 0;

        foreach (var item in longer)
        {
            if (shortIndex < shorter.Count && ValuesMatch(shorter[shortIndex], item))
            {
                shortIndex++;
            }
        }

        return shortIndex == shorter.Count;
    }

    /// <summary>
    /// Only the last hop is examined. An empty list, a trailing placeholder or a non-IP text such
    /// as a host name all give false.
    /// </summary>
    public static bool HasTracerouteTargetResponse(IReadOnlyList<string> currentHops)
    {
        var finalHop = currentHops.LastOrDefault()?.Trim();

        if (IsPlaceholderHop(finalHop))
        {
            return false;
        }

        return IPAddress.TryParse(finalHop, out _);
    }

    /// <summary>
    /// Null, empty and whitespace count as placeholders. The text comparisons ignore case, so
    /// "Unknown" and "N/A" also count.
    /// </summary>
    public static bool IsPlaceholderHop(string? value)
    {
        var trimmed = value?.Trim();

        return string.IsNullOrWhiteSpace(trimmed)
               || string.Equals(trimmed, "—", StringComparison.OrdinalIgnoreCase)
               || string.Equals(trimmed, "-", StringComparison.OrdinalIgnoreCase)
               || string.Equals(trimmed, "*", StringComparison.OrdinalIgnoreCase)
               || string.Equals(trimmed, "0.0.0.0", StringComparison.OrdinalIgnoreCase)
               || string.Equals(trimmed, "unknown", StringComparison.OrdinalIgnoreCase)
               || string.Equals(trimmed, "n/a", StringComparison.OrdinalIgnoreCase);
    }

    private static bool TryNormalizeDirectPlaceholderRoute(
        IReadOnlyList<string> baselineHops,
        IReadOnlyList<string> currentHops,
        out List<string> normalizedBaselineHops,
        out List<string> normalizedCurrentHops)
    {
        normalizedBaselineHops = baselineHops.ToList();
        normalizedCurrentHops = currentHops.ToList();

        var baselineResponses = baselineHops.Where(x => !IsPlaceholderHop(x)).ToList();
        var currentResponses = currentHops.Where(x => !IsPlaceholderHop(x)).ToList();

        if (baselineResponses.Count != 1 || currentResponses.Count != 1)
        {
            return false;
        }

        if (!ValuesMatch(baselineResponses[0], currentResponses[0]))
        {
            return false;
        }

        if (!IPAddress.TryParse(baselineResponses[0], out _))
        {
            return false;
        }

        normalizedBaselineHops = [baselineResponses[0].Trim()];
        normalizedCurrentHops = [currentResponses[0].Trim()];
        return true;
    }

    /// <summary>
    /// Rows come out in path order: each unmatched stretch before an anchor, then the anchor as an
    /// unchanged row, then whatever follows the last anchor.
    /// </summary>
    private static List<RouteHopComparison> BuildAlignedRows(
        IReadOnlyList<string> baselineHops,
        IReadOnlyList<string> currentHops)
    {
        var rows = new List<RouteHopComparison>();
        var anchors = FindMatchingAnchors(baselineHops, currentHops);

        var baselineStart = 0;
        var currentStart = 0;

        foreach (var anchor in anchors)
        {
            AddUnmatchedSegment(rows, baselineHops, baselineStart, anchor.BaselineIndex, currentHops, currentStart, anchor.CurrentIndex);
            AddRow(rows, baselineHops[anchor.BaselineIndex], currentHops[anchor.CurrentIndex]);

            baselineStart = anchor.BaselineIndex + 1;
            currentStart = anchor.CurrentIndex + 1;
        }

        AddUnmatchedSegment(rows, baselineHops, baselineStart, baselineHops.Count, currentHops, currentStart, currentHops.Count);

        return rows;
    }

    /// <summary>
    /// Builds a longest-common-subsequence table over responding hops only, filled backward so that
    /// lengths[b, c] holds the match length of the suffixes starting at b and c. The walk then
    /// collects matched pairs, mapped back to the original hop positions through
    /// RouteHopToken.Index.
    /// </summary>
    private static List<RouteAnchor> FindMatchingAnchors(
        IReadOnlyList<string> baselineHops,
        IReadOnlyList<string> currentHops)
    {
        var baseline = baselineHops
            .Select((value, index) => new RouteHopToken(value, index))
            .Where(x => !IsPlaceholderHop(x.Value))
            .ToList();

        var current = currentHops
            .Select((value, index) => new RouteHopToken(value, index))
            .Where(x => !IsPlaceholderHop(x.Value))
            .ToList();

        // The extra row and column stay zero as the empty-suffix base case.
        var lengths = new int[baseline.Count + 1, current.Count + 1];

        for (var baselineIndex = baseline.Count - 1; baselineIndex >= 0; baselineIndex--)
        {
            for (var currentIndex = current.Count - 1; currentIndex >= 0; currentIndex--)
            {
                if (ValuesMatch(baseline[baselineIndex].Value, current[currentIndex].Value))
                {
                    lengths[baselineIndex, currentIndex] = lengths[baselineIndex + 1, currentIndex + 1] + 1;
                }
                else
                {
                    lengths[baselineIndex, currentIndex] = Math.Max(lengths[baselineIndex + 1, currentIndex], lengths[baselineIndex, currentIndex + 1]);
                }
            }
        }

        var anchors = new List<RouteAnchor>();
        var b = 0;
        var c = 0;

        while (b < baseline.Count && c < current.Count)
        {
            if (ValuesMatch(baseline[b].Value, current[c].Value))
            {
                anchors.Add(new RouteAnchor(baseline[b].Index, current[c].Index));
                b++;
                c++;
                continue;
            }

            // On a mismatch, the walk steps the side that keeps the longer remaining match. On a
            // tie it skips the baseline hop.
            if (lengths[b + 1, c] >= lengths[b, c + 1])
            {
                b++;
            }
            else
            {
                c++;
            }
        }

        return anchors;
    }

    /// <summary>
    /// Inside a gap, responding hops are paired by their order alone, whatever positions the
    /// placeholders held. The blank rows are appended afterwards, as many as the larger placeholder
    /// count. For example, baseline ["x","*"] against current ["*","*","y"] gives row (x, y) and
    /// then two blank rows.
    /// </summary>
    private static void AddUnmatchedSegment(
        List<RouteHopComparison> rows,
        IReadOnlyList<string> baselineHops,
        int baselineStart,
        int baselineEnd,
        IReadOnlyList<string> currentHops,
        int currentStart,
        int currentEnd)
    {
        var baselineSegment = baselineHops.Skip(baselineStart).Take(baselineEnd - baselineStart).ToList();
        var currentSegment = currentHops.Skip(currentStart).Take(currentEnd - currentStart).ToList();

        var baselineResponses = baselineSegment.Where(x => !IsPlaceholderHop(x)).ToList();
        var currentResponses = currentSegment.Where(x => !IsPlaceholderHop(x)).ToList();

        var responseCount = Math.Max(baselineResponses.Count, currentResponses.Count);

        for (var i = 0; i < responseCount; i++)
        {
            var left = i < baselineResponses.Count ? baselineResponses[i] : null;
            var right = i < currentResponses.Count ? currentResponses[i] : null;

            AddRow(rows, left, right);
        }

        var baselinePlaceholderCount = baselineSegment.Count(IsPlaceholderHop);
        var currentPlaceholderCount = currentSegment.Count(IsPlaceholderHop);
        var placeholderCount = Math.Max(baselinePlaceholderCount, currentPlaceholderCount);

        for (var i = 0; i < placeholderCount; i++)
        {
            AddRow(rows, null, null);
        }
    }

    /// <summary>
    /// A row counts as changed only when at least one side responded and the trimmed values differ,
    /// ignoring case. A row with placeholders on both sides is never changed. The hop number is the
    /// row's 1-based position.
    /// </summary>
    private static void AddRow(List<RouteHopComparison> rows, string? baselineHop, string? currentHop)
    {
        var hopHasResponse = !IsPlaceholderHop(baselineHop) || !IsPlaceholderHop(currentHop);
        var isChanged = hopHasResponse && !ValuesMatch(baselineHop, currentHop);

        rows.Add(new RouteHopComparison(
            rows.Count + 1,
            DisplayHop(baselineHop),
            DisplayHop(currentHop),
            isChanged,
            hopHasResponse));
    }

    /// <summary>
    /// Splits on '&gt;' and strips surrounding dots and commas, so "a. &gt; b," gives ["a", "b"].
    /// Pieces that end up empty are dropped, while placeholder text such as "*" is kept.
    /// </summary>
    private static List<string> SplitHops(string? value)
    {
        return (value ?? string.Empty)
            .Split('>', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(x => x.Trim().Trim('.', ','))
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .ToList();
    }

    /// <summary>
    /// Every placeholder form is shown as an em dash.
    /// </summary>
    private static string DisplayHop(string? hop)
    {
        return IsPlaceholderHop(hop) ? "—" : hop!.Trim();
    }

    /// <summary>
    /// Null on both sides matches, but null never matches a value.
    /// </summary>
    private static bool ValuesMatch(string? left, string? right)
    {
        return string.Equals(
            left?.Trim(),
            right?.Trim(),
            StringComparison.OrdinalIgnoreCase);
    }

    private sealed record RouteHopToken(
        string Value,
        int Index);

    private sealed record RouteAnchor(
        int BaselineIndex,
        int CurrentIndex);
}
