/*
 * Tests target details and target administration. The details test seeds two agent checks, a
 * baseline and a drift finding, then reads /TargetDetails with and without an agent filter. The
 * admin tests first call ResetWithTrialLicenceAsync, then post NewTarget or Existing forms to
 * /TargetAdmin's Create and Update handlers as an Admin. They check the stored rows by SQL and the
 * page text, including the five-target trial cap.
 */
using System.Net;
using SelleRia.Console.Services;

namespace SelleRia.Tests.Pages;

[Collection("Console")]
public sealed class TargetPageTests(ConsoleFactory factory)
{
    [Fact]
    public async Task DetailsShowTheWorstRowAndTheAgentFilterPicksAnother()
    {
        await factory.ResetAsync();
        var payroll = await PageData.AddTargetAsync(factory, "Payroll DB");
        await PageData.AddCheckAsync(factory, payroll, "edge-a", tcpSucceeded: true, nextHop: "10.0.0.1");
        var runB = await PageData.AddCheckAsync(factory, payroll, "edge-b", tcpSucceeded: false, nextHop: "10.0.9.1");
        await factory.ExecuteAsync(
            """
            INSERT INTO dbo.BaselineSnapshot (TargetEndpointId, ServerProfileId, AgentKey, IsCurrent, NextHop)
            SELECT @payroll, ServerProfileId, AgentKey, 1, N'10.0.0.254' FROM dbo.ServerProfile WHERE ServerName = N'edge-b';
            INSERT INTO dbo.DriftFinding (SnapshotRunId, TargetEndpointId, DiffCategory, Severity, FieldName, BaselineValue, CurrentValue, DiffMessage)
            VALUES (@runB, @payroll, N'Route', N'Warning', N'NextHop', N'10.0.0.254', N'10.0.9.1', N'Next hop changed');
            """,
            new { payroll, runB });
        var client = await factory.SignInAsync("Viewer");

        // With no agent the page shows the worst row: edge-b's failed TCP makes it Critical. Its
        // hop and baseline are shown, and both checks are counted in history.
        var worst = await client.GetStringAsync($"/TargetDetails?id={payroll}");
        var edgeA = await client.GetStringAsync($"/TargetDetails?id={payroll}&agent=edge-a");

        Assert.Contains("<th>Status</th><td>Critical</td>", worst);
        // The cells are the current value, then the baseline value.
        Assert.Contains("<th>Next Hop</th><td>10.0.9.1</td><td>10.0.0.254</td>", worst);
        Assert.Contains("Check History (showing 2 of 2)", worst);
        Assert.Contains("Next hop changed", worst);

        Assert.Contains("<option selected=\"selected\" value=\"edge-a\">edge-a site</option>", edgeA);
        Assert.Contains("<th>Status</th><td>OK</td>", edgeA);
        // edge-a has no baseline, so the baseline cell is empty, and its run has no drift finding.
        Assert.Contains("<th>Next Hop</th><td>10.0.0.1</td><td></td>", edgeA);
        Assert.Contains("Check History (showing 1 of 1)", edgeA);
        Assert.Contains("Drift History (showing 0 of 0)", edgeA);

        // payroll + 1000 names no target, so the page answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/TargetDetails?id={payroll + 1000}")).StatusCode);
    }

    [Theory]
    [InlineData("SQL Server", 1433)]
    [InlineData("Custom", 9999)]
    public async Task AddingATargetTakesTheServicePort(string serviceType, int port)
    {
        await ResetWithTrialLicenceAsync();
        var client = await factory.SignInAsync("Admin");

        // NewTarget always posts port 9999. The stored port shows that SQL Server takes 1433 from
        // the service type, while Custom keeps the posted 9999.
        var response = await ConsoleFactory.PostFormAsync(client, "/TargetAdmin", NewTarget("Payroll DB", "db1.example", serviceType), "Create");

        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        Assert.Equal(port, await factory.ScalarAsync<int>("SELECT PortNumber FROM config.TargetEndpoint WHERE TargetName = N'Payroll DB' AND IsActive = 1"));
        var page = await client.GetStringAsync("/TargetAdmin");
        Assert.Contains("Target saved.", page);
        // The page reached after Create's redirect shows the saved message and lists the target in
        // a hidden targetName field.
        Assert.Contains("<input type=\"hidden\" name=\"targetName\" value=\"Payroll DB\" />", page);
    }

    [Theory]
    [InlineData("", "db9.example", "Target name is required.")]
    [InlineData("Orders DB", "db1.example", "That target name, host, and port combination already exists.")]
    public async Task AnInvalidNewTargetIsRefused(string name, string host, string message)
    {
        await ResetWithTrialLicenceAsync();
        var client = await factory.SignInAsync("Admin");
        // Payroll DB on db1.example with SQL Server is created first. The second case reuses that
        // host and service type under another name and gets the duplicate message.
        await ConsoleFactory.PostFormAsync(client, "/TargetAdmin", NewTarget("Payroll DB", "db1.example", "SQL Server"), "Create");

        var response = await ConsoleFactory.PostFormAsync(client, "/TargetAdmin", NewTarget(name, host, "SQL Server"), "Create");

        Assert.Contains(message, await response.Content.ReadAsStringAsync());
        // Only the first target exists afterwards, so neither refused post wrote a row.
        Assert.Equal(1, await factory.ScalarAsync<int>("SELECT COUNT(*) FROM config.TargetEndpoint"));
    }

    [Fact]
    public async Task TheTrialCapRefusesASixthActiveTarget()
    {
        await ResetWithTrialLicenceAsync();
        // Five active targets fill the trial limit; the inactive Spare is created outside the
        // count.
        for (var i = 1; i <= 5; i++)
        {
            await PageData.AddTargetAsync(factory, $"Target {i}");
        }
        await PageData.AddTargetAsync(factory, "Spare", isActive: false);
        var client = await factory.SignInAsync("Admin");

        var create = await ConsoleFactory.PostFormAsync(client, "/TargetAdmin", NewTarget("Sixth", "db6.example", "SQL Server"), "Create");
        // Reactivating Spare through Update would make a sixth active target, so it is refused
        // just like a new one.
        var reactivate = await ConsoleFactory.PostFormAsync(client, "/TargetAdmin", Existing("Spare", isActive: "true", action: "Save"), "Update");

        Assert.Contains("License target limit reached. Your Trial license allows 5 active targets.", await create.Content.ReadAsStringAsync());
        Assert.Contains("License target limit reached. Your Trial license allows 5 active targets.", await reactivate.Content.ReadAsStringAsync());
        // Five active and six in all: neither the new target nor the reactivation was saved.
        Assert.Equal(5, await factory.ScalarAsync<int>("SELECT COUNT(*) FROM config.TargetEndpoint WHERE IsActive = 1"));
        Assert.Equal(6, await factory.ScalarAsync<int>("SELECT COUNT(*) FROM config.TargetEndpoint"));
    }

    [Fact]
    public async Task ATargetIsUpdatedRetiredAndReactivated()
    {
        await ResetWithTrialLicenceAsync();
        await PageData.AddTargetAsync(factory, "Payroll DB");
        var client = await factory.SignInAsync("Admin");
        // Reads host:port, role and state as one string, e.g. "db2.example:1444 Web active".
        const string state = "SELECT CONCAT(HostName, ':', PortNumber, ' ', TargetRole, ' ', CASE WHEN IsActive = 1 THEN N'active' ELSE N'retired' END) FROM config.TargetEndpoint WHERE TargetName = N'Payroll DB'";

        // Save with the Existing values changes the target from payrolldb.example:446 Database to
        // db2.example:1444 Web.
        await ConsoleFactory.PostFormAsync(client, "/TargetAdmin", Existing("Payroll DB", isActive: "true", action: "Save"), "Update");
        Assert.Equal("db2.example:1444 Web active", await factory.ScalarAsync<string>(state));

        // Retire deactivates the target even though the form still posts isActive true, so
        // submitAction decides the outcome.
        var retire = await ConsoleFactory.PostFormAsync(client, "/TargetAdmin", Existing("Payroll DB", isActive: "true", action: "Retire"), "Update");
        Assert.Equal("db2.example:1444 Web retired", await factory.ScalarAsync<string>(state));
        Assert.Equal(HttpStatusCode.Redirect, retire.StatusCode);
        Assert.Contains("Target retired. Historical results are preserved.", await client.GetStringAsync("/TargetAdmin"));

        // Save with isActive true reactivates the retired target.
        await ConsoleFactory.PostFormAsync(client, "/TargetAdmin", Existing("Payroll DB", isActive: "true", action: "Save"), "Update");
        Assert.Equal("db2.example:1444 Web active", await factory.ScalarAsync<string>(state));
    }

    /// <summary>
    /// The first licence read makes the 5-target trial row and the licence columns the target page reads.
    /// </summary>
    private async Task ResetWithTrialLicenceAsync()
    {
        await factory.ResetAsync();
        await factory.Get<IDashboardRepository>().GetLicenseStatusAsync();
    }

    /// <summary>
    /// The create form's fields carry a New prefix. NewPortNumber is fixed at 9999, so only Custom
    /// keeps it, as the port test shows.
    /// </summary>
    private static Dictionary<string, string> NewTarget(string name, string host, string serviceType) => new()
    {
        ["NewTargetName"] = name,
        ["NewHostName"] = host,
        ["NewServiceType"] = serviceType,
        ["NewPortNumber"] = "9999",
        ["NewTargetRole"] = "Database",
        ["NewIsActive"] = "true"
    };

    /// <summary>
    /// The update form's fields are lower camel case. targetName names the existing target, and
    /// submitAction chooses Save or Retire.
    /// </summary>
    private static Dictionary<string, string> Existing(string name, string isActive, string action) => new()
    {
        ["targetName"] = name,
        ["hostName"] = "db2.example",
        ["portNumber"] = "1444",
        ["targetRole"] = "Web",
        ["isActive"] = isActive,
        ["submitAction"] = action
    };
}
