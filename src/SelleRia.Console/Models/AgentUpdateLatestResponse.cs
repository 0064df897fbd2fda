/*
 * Describes a downloadable agent version with its package location, SHA-256 hash text and a
 * required flag. The strings default to empty rather than null.
 */
namespace SelleRia.Console.Models;

public sealed class AgentUpdateLatestResponse
{
    public string Version { get; set; } = string.Empty;
    public string PackageUrl { get; set; } = string.Empty;
    public string Sha256 { get; set; } = string.Empty;
    public bool Required { get; set; }
}
