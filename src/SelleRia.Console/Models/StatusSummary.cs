/*
 * Aggregates dashboard counts: targets by health, and alerts sent and failed today. It also holds
 * the last alert time and the alert service's last heartbeat and status, which defaults to
 * "Unknown".
 */
namespace SelleRia.Console.Models;

public sealed class StatusSummary
{
    public int TotalTargets { get; set; }
    public int Healthy { get; set; }
    public int Warning { get; set; }
    public int Critical { get; set; }

    public int AlertsSentToday { get; set; }
    public int FailedAlertsToday { get; set; }

    public DateTime? LastAlertSentUtc { get; set; }

    public DateTime? AlertServiceLastHeartbeatUtc { get; set; }
    public string AlertServiceStatus { get; set; } = "Unknown";
}
