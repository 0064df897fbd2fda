/*
 * Holds one set of alert settings. These cover the SMTP connection and sender details, polling and
 * retry timing, and which severities to send. They also include an optional quiet-hours window and
 * a test recipient.
 */
namespace SelleRia.Console.Models;

public sealed class AlertConfiguration
{
    public int AlertConfigurationId { get; set; }

    public bool IsEnabled { get; set; }
    public string? SmtpHost { get; set; }
    public int SmtpPort { get; set; }
    public bool UseSsl { get; set; }
    public string? FromAddress { get; set; }
    public string? FromDisplayName { get; set; }

    public string? SmtpUsername { get; set; }
    public string? SmtpPassword { get; set; }

    /// <summary>
    /// Polling is in seconds and the retry, re-alert and duplicate-suppression intervals are in
    /// minutes, as their names state; nothing here checks their ranges.
    /// </summary>
    public int ServicePollIntervalSeconds { get; set; }
    public int RetryIntervalMinutes { get; set; }
    public int MaxRetryAttempts { get; set; }
    public int ReAlertIntervalMinutes { get; set; }
    public int SuppressDuplicateMinutes { get; set; }

    public bool SendCritical { get; set; }
    public bool SendWarning { get; set; }
    public bool SendInfo { get; set; }

    public bool QuietHoursEnabled { get; set; }
    /// <summary>
    /// Quiet-hours bounds are times of day held as TimeSpan, and either may be null even when
    /// QuietHoursEnabled is true.
    /// </summary>
    public TimeSpan? QuietHoursStart { get; set; }
    public TimeSpan? QuietHoursEnd { get; set; }

    public string? TestRecipientAddress { get; set; }

    public DateTime CreatedUtc { get; set; }
    public DateTime UpdatedUtc { get; set; }
}
