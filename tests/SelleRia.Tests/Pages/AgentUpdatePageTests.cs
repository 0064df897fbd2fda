/*
 * Drives the /AgentUpdates page end to end through ConsoleFactory. Each test resets the database,
 * signs in an admin and seeds packages and agents with SQL, then reads the rendered HTML or posts
 * page handlers. It checks both the shown messages and the stored rows. The first GET of the page
 * has to come before any seeding, because the console makes its agent-update tables then.
 */
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SelleRia.Tests.Pages;

/// <summary>
/// Being in the "Console" collection, these tests get the one shared ConsoleFactory through the
/// primary constructor and run one at a time against its database.
/// </summary>
[Collection("Console")]
public sealed class AgentUpdatePageTests(ConsoleFactory factory)
{
    /// <summary>
    /// Opens the page once so the console makes its agent-update tables, then adds the packages
    /// (version, active) and returns the client and the package ids by version.
    /// </summary>
    private async Task<(HttpClient Client, Dictionary<string, int> Ids)> SeedAsync(params (string Version, bool Active)[] packages)
    {
        // Resetting first keeps counts such as "Active Agents" limited to rows made by this test.
        await factory.ResetAsync();
        var client = await factory.SignInAsync("Admin");
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/AgentUpdates")).StatusCode);
        var ids = new Dictionary<string, int>();
        foreach (var (version, active) in packages)
        {
            // SCOPE_IDENTITY gives the identity created in this same batch; it is converted to int
            // because it comes back as a decimal. The URL is built from the version, so 1.0.0 gets
            // …/1.0.0.zip. A repeated version would overwrite its earlier id in the dictionary.
            ids[version] = await factory.ScalarAsync<int>("""
                INSERT INTO dbo.AgentUpdatePackage (Version, PackageUrl, Sha256Hash, IsActive)
                VALUES (@Version, CONCAT(N'https://updates.example.com/', @Version, N'.zip'), N'ABC123', @Active);
                SELECT CONVERT(int, SCOPE_IDENTITY());
                """, new { Version = version, Active = active });
        }

        return (client, ids);
    }

    /// <summary>
    /// Adds an agent row with a fresh AgentKey and the given version and returns its id; its
    /// auto-update columns are left at their defaults.
    /// </summary>
    private Task<int> AgentAsync(string serverName, string version) => factory.ScalarAsync<int>(
        "INSERT INTO dbo.ServerProfile (ServerName, AgentKey, AgentVersion) VALUES (@ServerName, @AgentKey, @Version); SELECT CONVERT(int, SCOPE_IDENTITY());",
        new { ServerName = serverName, AgentKey = Guid.NewGuid(), Version = version });

    /// <summary>
    /// HTML-decoding lets the assertions match quotes and messages as plain text.
    /// </summary>
    private static async Task<string> PageAsync(HttpClient client) => WebUtility.HtmlDecode(await client.GetStringAsync("/AgentUpdates"));

    [Fact]
    public async Task Inventory_CountsAgentsAgainstTheActivePackage_RefreshesWhilePending_AndSetsAutoUpdatePerAgent()
    {
        // 2.0.0 is the only active package, so an agent on 1.0.0 counts as behind.
        var (client, _) = await SeedAsync(("1.0.0", false), ("2.0.0", true));
        var behind = await AgentAsync("srv-behind", "1.0.0");
        await AgentAsync("srv-current", "2.0.0");

        var page = await PageAsync(client);

        // Two agents exist, one on the active version, so the page should show 1 up to date and 1
        // pending.
        Assert.Matches("Active Agents</dt>\\s*<dd>2</dd>", page);
        Assert.Matches("Up to Date</dt>\\s*<dd>1</dd>", page);
        Assert.Matches("Update Pending</dt>\\s*<dd>1</dd>", page);
        // With an update pending, the page is expected to reload itself every 5 seconds.
        Assert.Contains("<meta http-equiv=\"refresh\" content=\"5\" />", page);
        Assert.Contains("srv-behind", page);

        // SetAutoUpdate answers with a redirect, and its confirmation appears only on the next
        // GET.
        var response = await ConsoleFactory.PostFormAsync(client, "/AgentUpdates",
            new() { ["serverProfileId"] = behind.ToString(), ["enabled"] = "true", ["desiredVersion"] = "2.0.0" }, "SetAutoUpdate");

        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        Assert.Contains("Auto-update enabled for selected Agent.", await PageAsync(client));
        // The bit is converted to int before CONCAT, so "1|2.0.0" means the flag is on and the
        // desired version is stored.
        Assert.Equal("1|2.0.0", await factory.ScalarAsync<string>(
            "SELECT CONCAT(CONVERT(int, AutoUpdateEnabled), N'|', DesiredAgentVersion) FROM dbo.ServerProfile WHERE ServerProfileId = @Id", new { Id = behind }));
    }

    [Fact]
    public async Task Publish_NeedsTheRequiredFields_RefusesADuplicateVersion_AndTheNewPackageIsTheLatest()
    {
        var (client, _) = await SeedAsync(("2.0.0", true));
        // Builds a complete publish form in which only the version and URL vary between posts.
        Dictionary<string, string> Package(string version, string url) => new()
        {
            ["NewPackage.Version"] = version, ["NewPackage.PackageUrl"] = url, ["NewPackage.Sha256Hash"] = "DEF456",
            ["NewPackage.MinimumVersion"] = "1.0.0", ["NewPackage.IsRequired"] = "true", ["NewPackage.ReleaseNotes"] = "Fixes"
        };

        // An empty URL fails validation and the page is returned without a redirect, so the
        // message is read from this response body.
        var missing = await ConsoleFactory.PostFormAsync(client, "/AgentUpdates", Package("3.0.0", ""), "PublishPackage");
        // The padded " 2.0.0 " is still refused as a duplicate, so the version must be trimmed
        // before the check.
        var duplicate = await ConsoleFactory.PostFormAsync(client, "/AgentUpdates", Package(" 2.0.0 ", "https://u/2.zip"), "PublishPackage");
        var published = await ConsoleFactory.PostFormAsync(client, "/AgentUpdates", Package("3.0.0", "https://u/3.zip"), "PublishPackage");

        Assert.Contains("Version, package URL, and SHA256 hash are required.", await missing.Content.ReadAsStringAsync());
        Assert.Contains("Agent update package version 2.0.0 already exists.", await duplicate.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.Redirect, published.StatusCode);
        Assert.Contains("Published Agent update package 3.0.0.", await PageAsync(client));
        // The Latest handler returns camel-cased JSON; the newly published 3.0.0 must be reported
        // with its URL and IsRequired true.
        using var latest = JsonDocument.Parse(await client.GetStringAsync("/AgentUpdates?handler=Latest"));
        Assert.Equal(("3.0.0", "https://u/3.zip", true), (latest.RootElement.GetProperty("version").GetString(),
            latest.RootElement.GetProperty("packageUrl").GetString(), latest.RootElement.GetProperty("isRequired").GetBoolean()));
        // Two rows prove that the refused posts inserted nothing.
        Assert.Equal(2, await factory.ScalarAsync<int>("SELECT COUNT(*) FROM dbo.AgentUpdatePackage"));
    }

    /// <summary>
    /// 2.0.0 is active, 1.0.0 appears as FromVersion in history, and only 1.5.0 is unused, so only
    /// the last case removes a row.
    /// </summary>
    [Theory]
    [InlineData("2.0.0", "Package 2.0.0 is active and cannot be deleted.", 3)]
    [InlineData("1.0.0", "Package 1.0.0 is referenced by update history and cannot be deleted.", 3)]
    [InlineData("1.5.0", "Deleted Agent update package 1.5.0.", 2)]
    public async Task Delete_RefusesActiveAndReferencedPackages_AndDeletesAnUnusedOne(string version, string expectedMessage, int packagesLeft)
    {
        var (client, ids) = await SeedAsync(("1.0.0", false), ("1.5.0", false), ("2.0.0", true));
        await factory.ExecuteAsync(
            "INSERT INTO dbo.AgentUpdateHistory (ServerProfileId, FromVersion, ToVersion) VALUES (@Id, N'1.0.0', N'2.0.0')",
            new { Id = await AgentAsync("srv-1", "2.0.0") });
        var page = await PageAsync(client);
        // The page renders a delete form only for a deletable package, so exactly one package id
        // input is expected, belonging to 1.5.0.
        var deletable = Assert.Single(Regex.Matches(page, "name=\"agentUpdatePackageId\" value=\"(\\d+)\""));
        Assert.Equal(ids["1.5.0"].ToString(), deletable.Groups[1].Value);

        // Ids are posted directly, even for packages without a delete button, so the refusal on
        // the server side is what is tested.
        var response = await ConsoleFactory.PostFormAsync(client, "/AgentUpdates", new() { ["agentUpdatePackageId"] = ids[version].ToString() }, "DeletePackage");

        // Refusals also redirect; every outcome is read from the message on the following page.
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        Assert.Contains(expectedMessage, await PageAsync(client));
        Assert.Equal(packagesLeft, await factory.ScalarAsync<int>("SELECT COUNT(*) FROM dbo.AgentUpdatePackage"));
    }
}
