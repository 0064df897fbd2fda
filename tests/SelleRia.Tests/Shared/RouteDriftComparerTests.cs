/*
 * Tests how RouteDriftComparer lines up two '>'-separated hop lists, either given directly or read
 * from a summary text, into paired rows. They also test the counters and flags derived from those
 * rows. Most cases compare rows through Render, which prints each pair as "baseline/current" and
 * adds '*' after a changed pair. The other cases check counts and flags on the comparison, or call
 * the static helpers with literal hop strings.
 */
using SelleRia.Shared.RouteDrift;

namespace SelleRia.Tests.Shared;

public class RouteDriftComparerTests
{
    // Rows as "baseline/current", with '*' after a changed row.
    private static string Render(RouteDriftComparison? comparison)
        => string.Join(" ", comparison!.Rows.Select(x => x.Baseline + "/" + x.Current + (x.IsChanged ? "*" : "")));

    [Fact]
    public void TryCompareFromSummary_ReadsBothRoutesAndReportsTheChange()
    {
        var comparison = RouteDriftComparer.TryCompareFromSummary(
            "Route drift.\nBaseline: 10.0.0.1>172.16.0.1>93.184.216.34.\r\nCurrent: 10.0.0.1>172.16.9.9>93.184.216.34.\nHopCount: 3");

        Assert.NotNull(comparison);
        Assert.Equal([1, 2, 3], comparison.Rows.Select(x => x.HopNumber));
        Assert.Equal("10.0.0.1/10.0.0.1 172.16.0.1/172.16.9.9* 93.184.216.34/93.184.216.34", Render(comparison));
        Assert.Equal(2, comparison.FirstChangedHop);
        Assert.Equal(1, comparison.ChangedCount);
        Assert.Equal(3, comparison.TotalHopCount);
        Assert.False(comparison.OnlyFinalHopChanged);
        Assert.True(comparison.TracerouteTargetResponded);
    }

    /// <summary>
    /// Rows pair up on hops that appear in both routes, and an unmatched hop sits opposite '—' and
    /// is marked changed. In "a &gt; b &gt; c" the lowercase, spaced hops still pair with A, B and
    /// C unmarked. In "A&gt;C&gt;B", C is the anchor, so B gives "B/—" before it and "—/B" after
    /// it.
    /// </summary>
    [Theory]
    [InlineData("A>B>C", "A>X>B>C", "A/A —/X* B/B C/C")]
    [InlineData("A>X>B>C", "a > b > c", "A/a X/—* B/b C/c")]
    [InlineData("A>B>C>D", "A>X>D", "A/A B/X* C/—* D/D")]
    [InlineData("A>B>C", "A>C>B", "A/A B/—* C/C —/B*")]
    public void Compare_AlignsRowsOnMatchingHops(string baseline, string current, string expectedRows)
    {
        Assert.Equal(expectedRows, Render(RouteDriftComparer.Compare(baseline, current)));
    }

    /// <summary>
    /// '*', "n/a", "unknown", '-' and '—' are all shown as '—'. A row silent on both sides is
    /// neither comparable nor changed.
    /// </summary>
    [Theory]
    [InlineData("A>*>*>C", "A>n/a>C", "A/A —/— —/— C/C")]
    [InlineData("A>*>B>D", "A>X>unknown>D", "A/A B/X* —/— D/D")]
    [InlineData("*>A>-", "*>B>—", "A/B* —/— —/—")]
    public void Compare_NeverCountsSilentHopsAsChangeOrAnchors(string baseline, string current, string expectedRows)
    {
        var comparison = RouteDriftComparer.Compare(baseline, current);

        Assert.Equal(expectedRows, Render(comparison));
        Assert.All(comparison!.Rows.Where(x => x.Baseline == "—" && x.Current == "—"), x => Assert.False(x.IsComparable));
    }

    /// <summary>
    /// Leading silent hops collapse to one row only when both routes end at the same responding IP
    /// address, giving a total of 1. A host name, different IPs or an extra responding hop keep
    /// three rows.
    /// </summary>
    [Theory]
    [InlineData("*>*>8.8.8.8", "*>8.8.8.8", "8.8.8.8/8.8.8.8", 1)]
    [InlineData("*>*>dns.example", "*>dns.example", "—/— —/— dns.example/dns.example", 3)]
    [InlineData("*>8.8.8.8", "*>*>1.1.1.1", "8.8.8.8/1.1.1.1* —/— —/—", 3)]
    [InlineData("*>1.1.1.1>8.8.8.8", "*>*>8.8.8.8", "1.1.1.1/—* —/— —/— 8.8.8.8/8.8.8.8", 3)]
    public void Compare_CollapsesOnlyASingleMatchingRespondingIp(string baseline, string current, string expectedRows, int expectedTotal)
    {
        var comparison = RouteDriftComparer.Compare(baseline, current);

        Assert.Equal(expectedRows, Render(comparison));
        Assert.Equal(expectedTotal, comparison!.TotalHopCount);
    }

    [Theory]
    [InlineData("A>B>C", "A>B>D", true)]
    [InlineData("A>B", "A>B>C", true)]
    [InlineData("A>B>C", "A>D>C", false)]
    [InlineData("A>B>*", "A>C>*", false)]
    // Hop numbers are row numbers: hop 3 is the last of 3 hops here, yet two rows changed.
    [InlineData("*>A", "A>X>Y", false)]
    // Three rows from two hops a side; the one change is at hop 2 of 2.
    [InlineData("A>B", "A>*", true)]
    public void Compare_FlagsOnlyFinalHopChanged(string baseline, string current, bool expected)
    {
        Assert.Equal(expected, RouteDriftComparer.Compare(baseline, current)!.OnlyFinalHopChanged);
    }

    /// <summary>
    /// The last hop must be an IPv4 or IPv6 address other than 0.0.0.0. An empty string splits into
    /// no hops and gives false.
    /// </summary>
    [Theory]
    [InlineData("10.0.0.1>93.184.216.34", true)]
    [InlineData("10.0.0.1>2001:db8::1", true)]
    [InlineData("10.0.0.1>example.com", false)]
    [InlineData("10.0.0.1>*", false)]
    [InlineData("10.0.0.1>0.0.0.0", false)]
    [InlineData("", false)]
    public void HasTracerouteTargetResponse_NeedsAnIpOnTheLastHop(string hops, bool expected)
    {
        Assert.Equal(expected, RouteDriftComparer.HasTracerouteTargetResponse(hops.Split('>', StringSplitOptions.RemoveEmptyEntries)));
    }

    /// <summary>
    /// True only when one responding intermediate hop is added or dropped, with silent hops
    /// ignored. A swapped hop, two dropped hops or a dropped final hop give false.
    /// </summary>
    [Theory]
    [InlineData("A>B>C", "A>C", true)]
    [InlineData("A>C", "A>B>C", true)]
    [InlineData("A>B>*>C", "A>*>C", true)]
    [InlineData("A>B>C", "A>D>C", false)]
    [InlineData("A>B>C>D", "A>D", false)]
    [InlineData("A>B", "A", false)]
    [InlineData("", "", false)]
    public void IsTransientIntermediateHopVariation_IsOneRespondingHopAddedOrDropped(string baseline, string current, bool expected)
    {
        Assert.Equal(expected, RouteDriftComparer.IsTransientIntermediateHopVariation(baseline, current));
    }

    /// <summary>
    /// A null result comes back unless "Baseline:" comes before "Current:" and both carry hops.
    /// Punctuation alone counts as no hops.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData(" ")]
    [InlineData("Baseline: A>B")]
    [InlineData("Current: A>B")]
    [InlineData("Current: A>B Baseline: A>C")]
    [InlineData("Baseline: . Current: ,")]
    public void TryCompareFromSummary_NeedsBaselineThenCurrentWithHops(string? summary)
    {
        Assert.Null(RouteDriftComparer.TryCompareFromSummary(summary));
    }
}
