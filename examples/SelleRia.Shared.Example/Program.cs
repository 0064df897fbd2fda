using SelleRia.Shared.OperationalEvents;
using SelleRia.Shared.RouteDrift;

// Usage: dotnet run -- "A>B>C" "A>D>C" (baseline route, then current route).
var baseline = args.Length > 0 ? args[0] : "10.0.0.1>172.16.0.1>93.184.216.34";
// The default routes differ only in the middle hop, so the table has one row to show as changed.
var current = args.Length > 1 ? args[1] : "10.0.0.1>172.16.9.9>93.184.216.34";

// Compare may return null; the loop then prints only the header row.
var comparison = RouteDriftComparer.Compare(baseline, current);
Console.WriteLine("Hop  Baseline         Current          Changed");
foreach (var row in comparison?.Rows ?? [])
{
    Console.WriteLine($"{row.HopNumber,-4} {row.Baseline,-16} {row.Current,-16} {row.IsChanged}");
}

// Both timestamps are the current UTC time, so the evidence covers a single instant.
var evidence = OperationalEventEvidence.FromIncident(
    1, 1, "example.com", "agent-a", "host-a", "Lab", "High", "TracerouteChange", "Route drift",
    $"Route drift. Baseline: {baseline} Current: {current}", DateTime.UtcNow, DateTime.UtcNow);

Console.WriteLine($"Category:   {evidence.AssessmentCategory}");
Console.WriteLine($"Title:      {OperationalEventClassifier.BuildEventTitle(evidence.IncidentType, evidence.AssessmentCategory)}");
Console.WriteLine($"Cause:      {OperationalEventClassifier.BuildLikelyCause(evidence.AssessmentCategory)}");
Console.WriteLine($"Confidence: {OperationalEventClassifier.BuildConfidencePercent(evidence.AssessmentCategory, 1)}%");
Console.WriteLine($"Signature:  {evidence.EventSignature}");
