/*
 * Describes one published agent package: its version, download location and hash, an optional
 * minimum version, release notes, and flags for required and active.
 */
namespace SelleRia.Console.Models;

public sealed class AgentUpdatePackage
{
    public int AgentUpdatePackageId { get; set; }
    public string Version { get; set; } = string.Empty;
    public string PackageUrl { get; set; } = string.Empty;
    /// <summary>
    /// Holds the SHA-256 hash as text; it defaults to empty, not null.
    /// </summary>
    public string Sha256Hash { get; set; } = string.Empty;
    public string? MinimumVersion { get; set; }
    public bool IsRequired { get; set; }
    public string? ReleaseNotes { get; set; }
    public DateTime PublishedUtc { get; set; }
    public bool IsActive { get; set; }
}
