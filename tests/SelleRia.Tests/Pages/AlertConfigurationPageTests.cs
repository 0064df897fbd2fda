/*
 * Drives the alert configuration page over HTTP as an Admin. A fixed form is posted to a named
 * handler, and the redirect is followed to read the TempData message. The result is checked in the
 * rendered HTML and, for the mail test, in the .eml files written to the SMTP settings' message
 * folder. Only the SMTP host varies between tests; every other field comes from the shared SMTP
 * settings or fixed literals.
 */
using System.Net;
using HostStandIns;
using MimeKit;

namespace SelleRia.Tests.Pages;

[Collection("Console")]
public sealed class AlertConfigurationPageTests(ConsoleFactory factory)
{
    /// <summary>
    /// Port, credentials and message folder are read once from StandIns.Settings, so the posted
    /// form and the file check agree on one SMTP setup.
    /// </summary>
    private static readonly SmtpSettings Smtp = StandIns.Settings.Smtp;

    private static Dictionary<string, string> Form(string smtpHost) => new()
    {
        ["Config.IsEnabled"] = "true",
        ["Config.SendCritical"] = "true",
        ["Config.SmtpHost"] = smtpHost,
        ["Config.SmtpPort"] = Smtp.Port.ToString(),
        ["Config.UseSsl"] = "true",
        ["Config.SmtpUsername"] = Smtp.UserName,
        ["Config.SmtpPassword"] = Smtp.Password,
        ["Config.FromAddress"] = "alerts@selleria.test",
        ["Config.FromDisplayName"] = "SelleRia Alerts",
        ["Config.TestRecipientAddress"] = "ops@selleria.test",
        ["Config.ServicePollIntervalSeconds"] = "60",
        ["Config.RetryIntervalMinutes"] = "5",
        ["Config.MaxRetryAttempts"] = "3",
        ["Config.ReAlertIntervalMinutes"] = "60",
        ["Config.SuppressDuplicateMinutes"] = "15",
    };

    /// <summary>
    /// Posts the form to the handler, then follows the page's redirect with the same client (the
    /// message travels in TempData).
    /// </summary>
    private static async Task<string> SubmitAsync(HttpClient client, string smtpHost, string handler)
    {
        var response = await ConsoleFactory.PostFormAsync(client, "/AlertConfiguration", Form(smtpHost), handler);
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        return await client.GetStringAsync(response.Headers.Location);
    }

    [Fact]
    public async Task SavedSettingsSendTheTestEmailThroughTheSmtpStandIn()
    {
        await factory.ResetAsync();
        await StandIns.EnsureStartedAsync();
        // Files already in the folder are captured before sending, so the one new .eml is found by
        // set difference even when earlier runs left messages behind; a missing folder counts as
        // empty.
        string[] before = Directory.Exists(Smtp.MessageFolder) ? Directory.GetFiles(Smtp.MessageFolder, "*.eml") : [];
        var client = await factory.SignInAsync("Admin");

        var saved = await SubmitAsync(client, "localhost", "Save");
        // Save runs first so the settings are stored; the test-email post carries the full form
        // again with the same host.
        var sent = await SubmitAsync(client, "localhost", "SendTestEmail");

        Assert.Contains("Alert configuration saved. Restart the service to apply changes.", saved);
        Assert.Contains("value=\"localhost\"", saved);
        Assert.Contains("Test email sent successfully to ops@selleria.test", sent);
        var message = MimeMessage.Load(Assert.Single(Directory.GetFiles(Smtp.MessageFolder, "*.eml").Except(before)));
        Assert.Equal("SelleRia AlertService Test Email", message.Subject);
        Assert.Equal("ops@selleria.test", Assert.Single(message.To.Mailboxes).Address);
    }

    [Fact]
    public async Task ATestEmailWithoutAnSmtpHostFails()
    {
        await factory.ResetAsync();
        var client = await factory.SignInAsync("Admin");

        // After the reset nothing has been saved, and the empty host still ends in a redirect
        // carrying the failure message rather than an error status.
        var page = await SubmitAsync(client, "", "SendTestEmail");

        Assert.Contains("Failed to send test email: SMTP host is not configured.", page);
    }
}
