/*
 * Carries the server and the from and to versions needed to open an update-history record.
 */
namespace SelleRia.Console.Models;

public sealed class AgentUpdateHistoryStartRequest
{
    public int ServerProfileId { get; set; }
    public string? FromVersion { get; set; }
    public string ToVersion { get; set; }
}
