/*
 * Sends a plain-text test message over SMTP with MailKit to check that the alert mail settings
 * work. The connection-string overload loads the stored AlertConfiguration and forwards it to the
 * main overload with its TestRecipientAddress and no cancellation. The main overload checks the
 * settings and builds the message. It then uses one client to connect with STARTTLS, authenticate,
 * send and disconnect, in that order.
 */
using SelleRia.Console.Models;
using MailKit.Net.Smtp;
using MailKit.Security;
using Microsoft.Extensions.Logging;
using MimeKit;

namespace SelleRia.Console.Services;

public sealed class EmailTestService : IAlertSenderService
{
    private readonly ILogger<EmailTestService> _logger;
    private readonly IAlertConfigurationService _alertConfigurationService;

    public EmailTestService(ILogger<EmailTestService> logger, IAlertConfigurationService alertConfigurationService)
    {
        _logger = logger;
        _alertConfigurationService = alertConfigurationService;
    }

    /// <summary>
    /// Sends to the saved TestRecipientAddress with the saved settings.
    /// </summary>
    public async Task SendTestEmailAsync(string connectionString)
    {
        var configuration = await _alertConfigurationService.GetConfigurationAsync(connectionString);
        await SendTestEmailAsync(configuration, configuration.TestRecipientAddress!, CancellationToken.None);
    }

    public async Task SendTestEmailAsync(AlertConfiguration configuration, string recipientEmail, CancellationToken cancellationToken)
    {
        // All four settings are checked in this order before any network work, so only the first
        // missing one is reported and no connection is attempted.
        if (string.IsNullOrWhiteSpace(configuration.SmtpHost))
            throw new InvalidOperationException("SMTP host is not configured.");

        if (string.IsNullOrWhiteSpace(configuration.FromAddress))
            throw new InvalidOperationException("From address is not configured.");

        if (string.IsNullOrWhiteSpace(configuration.SmtpUsername))
            throw new InvalidOperationException("SMTP username is not configured.");

        if (string.IsNullOrWhiteSpace(configuration.SmtpPassword))
            throw new InvalidOperationException("SMTP password is not configured.");

        var message = new MimeMessage();
        // A null display name falls back to the fixed sender name.
        message.From.Add(new MailboxAddress(configuration.FromDisplayName ?? "SelleRia Alerts", configuration.FromAddress));
        // Parse throws on a recipient string that is not a valid mailbox address, before any
        // connection is made.
        message.To.Add(MailboxAddress.Parse(recipientEmail));
        message.Subject = "SelleRia AlertService Test Email";
        message.Body = new TextPart("plain")
        {
            Text =
                "This is a test email from SelleRia.AlertService.\r\n\r\n" +
                $"Sent UTC: {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}"
        };

        using var smtp = new SmtpClient();
        // StartTls makes the connection fail if the server does not offer STARTTLS, so the
        // credentials below are not sent in the clear.
        await smtp.ConnectAsync(configuration.SmtpHost, configuration.SmtpPort, SecureSocketOptions.StartTls, cancellationToken);
        await smtp.AuthenticateAsync(configuration.SmtpUsername, configuration.SmtpPassword, cancellationToken);
        await smtp.SendAsync(message, cancellationToken);
        // Passing true sends QUIT before closing; the using declaration still disposes the client
        // if any earlier step throws.
        await smtp.DisconnectAsync(true, cancellationToken);

        // Logged only after send and disconnect both completed.
        _logger.LogInformation("Test email sent to {Recipient}.", recipientEmail);
    }
}
