/*
 * Carries one agent's inventory row. It holds the server the agent runs on, its identity key and
 * version, and its creation and last-seen times. It also holds its auto-update settings alongside
 * the latest version offered and whether an update is flagged.
 */
namespace SelleRia.Console.Models;

public sealed class AgentInventoryItem
{
    public int ServerProfileId { get; set; }
    public string ServerName { get; set; }
    public string? DomainName { get; set; }
    public string? Fqdn { get; set; }
    public string? EnvironmentName { get; set; }
    public Guid AgentKey { get; set; }
    public string? AgentVersion { get; set; }
    public bool IsActive { get; set; }
    public DateTime CreatedUtc { get; set; }
    public DateTime? LastSeenUtc { get; set; }

    public bool AutoUpdateEnabled { get; set; }
    public string? DesiredAgentVersion { get; set; }
    public DateTime? LastUpdateCheckUtc { get; set; }

    public string? LatestAvailableVersion { get; set; }
    public bool UpdateAvailable { get; set; }
}
