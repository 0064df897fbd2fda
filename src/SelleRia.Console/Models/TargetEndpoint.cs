/*
 * Defines a monitored target by name, host and port, with an optional role, an active flag, and
 * creation and update times. Name and host default to empty.
 */
namespace SelleRia.Console.Models;

public sealed class TargetEndpoint
{
    public int TargetEndpointId { get; set; }

    public string TargetName { get; set; } = string.Empty;
    public string HostName { get; set; } = string.Empty;
    public int PortNumber { get; set; }
    public string? TargetRole { get; set; }

    public bool IsActive { get; set; }
    public DateTime CreatedUtc { get; set; }
    public DateTime? UpdatedUtc { get; set; }
}
