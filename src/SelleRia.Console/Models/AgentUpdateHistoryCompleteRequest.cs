/*
 * Carries the outcome of an update attempt, found by its history id, with optional error text.
 */
namespace SelleRia.Console.Models;

public sealed class AgentUpdateHistoryCompleteRequest
{
    public long AgentUpdateHistoryId { get; set; }
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}
