/*
 * Describes one alert email recipient with an enabled flag and per-severity opt-ins; name and
 * address default to empty.
 */
namespace SelleRia.Console.Models;

public sealed class AlertRecipient
{
    public int AlertRecipientId { get; set; }

    public string DisplayName { get; set; } = string.Empty;
    public string EmailAddress { get; set; } = string.Empty;
    public bool IsEnabled { get; set; }

    public bool SendCritical { get; set; }
    public bool SendWarning { get; set; }
    public bool SendInfo { get; set; }

    public DateTime CreatedUtc { get; set; }
}
