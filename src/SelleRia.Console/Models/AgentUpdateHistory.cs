/*
 * Records one update attempt for a server's agent, moving from a possibly unknown version to a
 * target version.
 */
namespace SelleRia.Console.Models;

public sealed class AgentUpdateHistory
{
    public long AgentUpdateHistoryId { get; set; }

    public int ServerProfileId { get; set; }
    public string ServerName { get; set; }

    public string? FromVersion { get; set; }
    public string ToVersion { get; set; }

    public DateTime StartedUtc { get; set; }
    /// <summary>
    /// CompletedUtc and Success are nullable so a row can exist before an outcome is known; Success
    /// holds no result as well as true or false.
    /// </summary>
    public DateTime? CompletedUtc { get; set; }

    public bool? Success { get; set; }
    public string? ErrorMessage { get; set; }
}
