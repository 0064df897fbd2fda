/*
 * Tests alert settings and alert recipients through the dashboard repository against the shared
 * database. The settings test empties the table and then saves twice, which shows that the first
 * save inserts and the second updates that single row. It reads the result back through both the
 * alert configuration service and the repository and checks that the two agree. The recipient test
 * covers create, list order, fetch, update and the separate enable switch.
 */
using SelleRia.Console.Models;
using SelleRia.Console.Services;

namespace SelleRia.Tests.Repositories;

[Collection("Console")]
public sealed class AlertRepositoryTests(ConsoleFactory factory)
{
    private IDashboardRepository Repository => factory.Get<IDashboardRepository>();

    [Fact]
    public async Task AlertConfiguration_InsertsWhenNoneThenUpdatesTheOneRow_QuietHoursAsText()
    {
        await factory.ResetAsync();
        // After a reset a settings row may already exist; deleting it makes the first save take
        // the insert path.
        await factory.ExecuteAsync("DELETE FROM dbo.AlertConfiguration;");
        var config = new AlertConfiguration
        {
            IsEnabled = true, SmtpHost = "smtp.example.com", SmtpPort = 587, UseSsl = true, FromAddress = "alerts@example.com",
            ServicePollIntervalSeconds = 60, RetryIntervalMinutes = 5, MaxRetryAttempts = 3, ReAlertIntervalMinutes = 60,
            SuppressDuplicateMinutes = 15, SendCritical = true, SendWarning = true, QuietHoursEnabled = true,
            QuietHoursStart = new TimeSpan(22, 0, 0), QuietHoursEnd = new TimeSpan(6, 30, 0), TestRecipientAddress = "ops@example.com"
        };

        await Repository.UpdateAlertConfigurationAsync(config);
        config.SmtpPort = 2525;
        config.QuietHoursEnd = null;
        // This second save has to update in place; the count of one below shows no second row was
        // added.
        await Repository.UpdateAlertConfigurationAsync(config);

        Assert.Equal(1, await factory.ScalarAsync<int>("SELECT COUNT(*) FROM dbo.AlertConfiguration;"));
        // Quiet hours are stored as "HH:mm" text, so 22:00:00 is saved as "22:00".
        Assert.Equal("22:00", await factory.ScalarAsync<string>("SELECT QuietHoursStart FROM dbo.AlertConfiguration;"));
        // The service takes the connection string as an argument instead of reading configuration.
        var saved = await factory.Get<IAlertConfigurationService>().GetConfigurationAsync(factory.ConnectionString);
        Assert.Equal((2525, "smtp.example.com", true, "ops@example.com"), (saved.SmtpPort, saved.SmtpHost, saved.QuietHoursEnabled, saved.TestRecipientAddress));
        Assert.Equal(new TimeSpan(22, 0, 0), saved.QuietHoursStart);
        // Clearing the end time saves null rather than keeping the earlier 06:30.
        Assert.Null(saved.QuietHoursEnd);
        Assert.Equal(saved.AlertConfigurationId, (await Repository.GetAlertConfigurationAsync()).AlertConfigurationId);
    }

    [Fact]
    public async Task Recipients_CreateListGetUpdateAndEnable()
    {
        await factory.ResetAsync();
        var zoeId = await Repository.CreateAlertRecipientAsync(new AlertRecipient { DisplayName = "Zoe", EmailAddress = "zoe@example.com", IsEnabled = true, SendCritical = true });
        var adaId = await Repository.CreateAlertRecipientAsync(new AlertRecipient { DisplayName = "Ada", EmailAddress = "ada@example.com", IsEnabled = true });

        // The recipient created second comes first, so the list is not in creation order.
        Assert.Equal(new[] { adaId, zoeId }, (await Repository.GetAlertRecipientsAsync()).Select(r => r.AlertRecipientId));

        var zoe = (await Repository.GetAlertRecipientAsync(zoeId))!;
        zoe.EmailAddress = "zoe@example.org";
        zoe.SendWarning = true;
        await Repository.UpdateAlertRecipientAsync(zoe);
        // The enable switch is a separate call, and the read below shows the earlier update does
        // not undo it.
        await Repository.SetAlertRecipientEnabledAsync(zoeId, false);

        var updated = (await Repository.GetAlertRecipientAsync(zoeId))!;
        // SendCritical from the create call survives the update, and SendInfo, never set, stays
        // false.
        Assert.Equal(("zoe@example.org", false, true, true, false), (updated.EmailAddress, updated.IsEnabled, updated.SendCritical, updated.SendWarning, updated.SendInfo));
        Assert.True((await Repository.GetAlertRecipientAsync(adaId))!.IsEnabled);
        // An unknown id gives null rather than throwing.
        Assert.Null(await Repository.GetAlertRecipientAsync(-1));
    }
}
