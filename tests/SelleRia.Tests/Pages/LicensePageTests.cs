/*
 * Exercises the licence page as an Admin while the StandIns licensing server refuses every
 * request. It covers the first visit's trial, refused activate, register and deactivate posts, and
 * revalidation of an activated licence. SignInAsync resets the database and starts StandIns before
 * signing in, so each test begins from the trial the page creates on its first licence read.
 */
using System.Net;
using HostStandIns;

namespace SelleRia.Tests.Pages;

/// <summary>
/// The licensing server is the stand-in, which refuses every request.
/// </summary>
[Collection("Console")]
public sealed class LicensePageTests(ConsoleFactory factory)
{
    private async Task<HttpClient> SignInAsync()
    {
        await factory.ResetAsync();
        await StandIns.EnsureStartedAsync();
        return await factory.SignInAsync("Admin");
    }

    [Fact]
    public async Task TheFirstVisitShowsTheThirtyDayFiveTargetTrial()
    {
        var client = await SignInAsync();

        var page = await client.GetStringAsync("/License");

        Assert.Contains("<th>Status</th><td>Trial</td>", page);
        Assert.Contains("<th>Days Remaining</th><td>30</td>", page);
        Assert.Contains("<th>Target Limit</th><td>5</td>", page);
        Assert.Contains("<th>Registered</th><td>No</td>", page);
    }

    [Theory]
    [InlineData("ActivateLicense", "LicenseKey=sr-pro-0001", LicensingStandIn.RefusalMessage)]
    [InlineData("ActivateLicense", "LicenseKey=", "Please enter a license key.")]
    [InlineData("RegisterTrial", "TrialName=Ada Lovelace&TrialCompany=&TrialEmail=ada@example.com", LicensingStandIn.RefusalMessage)]
    [InlineData("RegisterTrial", "TrialName=&TrialCompany=Acme&TrialEmail=ada@example.com", "Please enter your name.")]
    [InlineData("DeactivateLicense", "", "No installed license was found to deactivate.")]
    public async Task ARefusedActionLeavesTheTrialAsItWas(string handler, string form, string message)
    {
        var client = await SignInAsync();
        // Splits "a=1&b=" into fields. An empty form string gives no fields, and an empty value
        // stays an empty string. Values are not URL-decoded and must contain no "&" or "=".
        var fields = form.Split('&', StringSplitOptions.RemoveEmptyEntries).Select(f => f.Split('=')).ToDictionary(f => f[0], f => f[1]);

        var response = await ConsoleFactory.PostFormAsync(client, "/License", fields, handler);

        // A refusal re-renders the page with 200 rather than redirecting, so the message is read
        // from this response's body.
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var page = await response.Content.ReadAsStringAsync();
        Assert.Contains($"<div class=\"alert alert-danger\">{message}</div>", page);
        Assert.Contains("<th>Status</th><td>Trial</td>", page);
        Assert.Contains("<th>Target Limit</th><td>5</td>", page);
        Assert.Contains("<th>Registered</th><td>No</td>", page);
        // Exactly one trial row, with no key and no trial email, shows that the refused action
        // wrote nothing.
        Assert.Equal(1, await factory.ScalarAsync<int>("SELECT COUNT(*) FROM dbo.License WHERE IsTrial = 1 AND LicenseKey IS NULL AND TrialEmail IS NULL"));
    }

    [Theory]
    [InlineData(null, "Trial", "5")]
    [InlineData(48, "Trial", "5")]
    [InlineData(1, "Professional", "50")]
    public async Task AnActivatedLicenceIsRevalidatedAtMostDaily(int? hoursSinceValidation, string status, string targetLimit)
    {
        var client = await SignInAsync();
        // This first visit creates the trial row that the update below turns into an activated
        // Professional licence.
        await client.GetStringAsync("/License");
        // With no last validation, or one 48 hours old, a check is due, and the refusal returns
        // the licence to trial with 5 targets. At 1 hour old no check runs, so Professional with
        // 50 targets stays.
        await factory.ExecuteAsync(
            """
            UPDATE dbo.License
            SET LicenseKey = N'SR-PRO-0001', LicenseType = N'Professional', IsTrial = 0, MaxTargets = 50, InstallId = N'install-1',
                CustomerName = N'Contoso', ActivatedOn = SYSUTCDATETIME(), ExpirationDate = DATEADD(day, 365, SYSUTCDATETIME()),
                LastValidationUtc = @lastValidationUtc;
            """,
            new { lastValidationUtc = hoursSinceValidation is int hours ? DateTime.UtcNow.AddHours(-hours) : (DateTime?)null });

        var page = await client.GetStringAsync("/License");

        // The stand-in refuses validation, so a check that is due takes the licence back to trial.
        Assert.Contains($"<th>Status</th><td>{status}</td>", page);
        Assert.Contains($"<th>Target Limit</th><td>{targetLimit}</td>", page);
        // The stored IsTrial flag must agree with the rendered status.
        Assert.Equal(status == "Trial", await factory.ScalarAsync<bool>("SELECT IsTrial FROM dbo.License"));
    }
}
