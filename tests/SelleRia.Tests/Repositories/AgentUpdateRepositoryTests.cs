/*
 * Integration tests for the agent update side of the dashboard repository: publishing packages,
 * the single active package, update offers to agents, the agent inventory, update history and
 * package deletion. Each test resets the shared database through the fixture, adds server profiles
 * with raw SQL, and then works only through the repository, so every assertion checks the real SQL
 * behind it. Packages are published oldest first, so the last one published becomes the active
 * one.
 */
using SelleRia.Console.Models;
using SelleRia.Console.Services;

namespace SelleRia.Tests.Repositories;

/// <summary>
/// Classes in the "Console" collection share one fixture and database, and xUnit runs them one
/// after another, so resets do not collide.
/// </summary>
[Collection("Console")]
public sealed class AgentUpdateRepositoryTests(ConsoleFactory factory)
{
    private IDashboardRepository Repository => factory.Get<IDashboardRepository>();

    /// <summary>
    /// SCOPE_IDENTITY returns the id made by this insert only; version may be null, padded or mixed
    /// case and is stored as given.
    /// </summary>
    private Task<int> AddProfileAsync(string name, string? version) => factory.ScalarAsync<int>(
        "INSERT INTO dbo.ServerProfile (ServerName, AgentKey, AgentVersion) VALUES (@Name, NEWID(), @Version); SELECT CAST(SCOPE_IDENTITY() AS int);",
        new { Name = name, Version = version });

    /// <summary>
    /// URL and hash are built from the version so assertions can rebuild them, e.g. "2.0.0a" gives
    /// hash "sha-2.0.0a".
    /// </summary>
    private Task<int> PublishAsync(string version, bool required = false) => Repository.PublishAgentUpdatePackageAsync(
        new AgentUpdatePackage { Version = version, PackageUrl = $"https://updates.example.com/{version}.zip", Sha256Hash = $"sha-{version}", IsRequired = required });

    [Fact]
    public async Task Publish_MakesTheNewPackageTheActiveOne_ForDiscoveryAndInventory()
    {
        await factory.ResetAsync();
        // This padded, upper-case version still counts as current against the published "2.0.0a"
        // (see the inventory checks), so the comparison ignores surrounding spaces and case.
        var current = await AddProfileAsync("srv-current", " 2.0.0A ");
        var behind = await AddProfileAsync("srv-behind", "1.0.0");
        Assert.Null(await Repository.GetActiveAgentUpdatePackageAsync());
        // With nothing published, discovery returns an offer with an empty version rather than
        // null.
        Assert.Equal("", (await Repository.GetLatestAgentUpdateForDiscoveryAsync()).Version);

        var firstId = await PublishAsync("1.0.0");
        var latestId = await PublishAsync("2.0.0a", required: true);

        var packages = await Repository.GetAgentUpdatePackagesAsync();
        // Publishing the second package deactivated the first; the list comes newest first.
        Assert.Equal(new[] { (latestId, true), (firstId, false) }, packages.Select(p => (p.AgentUpdatePackageId, p.IsActive)));
        Assert.Equal(latestId, (await Repository.GetActiveAgentUpdatePackageAsync())!.AgentUpdatePackageId);

        // Discovery with a profile id and its reported version offers the active package,
        // including its Required flag.
        var offer = await Repository.GetLatestAgentUpdateForDiscoveryAsync(behind, "1.0.0");
        Assert.Equal(("2.0.0a", "https://updates.example.com/2.0.0a.zip", "sha-2.0.0a", true), (offer.Version, offer.PackageUrl, offer.Sha256, offer.Required));

        var inventory = (await Repository.GetAgentInventoryAsync()).ToDictionary(a => a.ServerProfileId);
        Assert.All(inventory.Values, a => Assert.Equal("2.0.0a", a.LatestAvailableVersion));
        Assert.False(inventory[current].UpdateAvailable);
        Assert.True(inventory[behind].UpdateAvailable);
        // Only the profile that asked for discovery gets a last-check time; the other never asked
        // and stays null.
        Assert.NotNull(inventory[behind].LastUpdateCheckUtc);
        Assert.Null(inventory[current].LastUpdateCheckUtc);
    }

    [Fact]
    public async Task HistoryStartAndComplete_AndAutoUpdate()
    {
        await factory.ResetAsync();
        var profile = await AddProfileAsync("srv-a", "1.0.0");
        var other = await AddProfileAsync("srv-b", "1.0.0");

        // A started entry has no outcome and no completion time until it is completed.
        var historyId = await Repository.StartAgentUpdateHistoryAsync(profile, "1.0.0", "2.0.0");
        var started = Assert.Single(await Repository.GetAgentUpdateHistoryAsync());
        Assert.Equal((historyId, "srv-a", (bool?)null, (DateTime?)null), (started.AgentUpdateHistoryId, started.ServerName, started.Success, started.CompletedUtc));

        // Completing records the failure, its message and a completion time.
        await Repository.CompleteAgentUpdateHistoryAsync(historyId, false, "checksum mismatch");
        var completed = Assert.Single(await Repository.GetAgentUpdateHistoryAsync(profile));
        Assert.Equal((false, "checksum mismatch"), (completed.Success, completed.ErrorMessage));
        Assert.NotNull(completed.CompletedUtc);
        // Filtering by profile id leaves out the other profile's history.
        Assert.Empty(await Repository.GetAgentUpdateHistoryAsync(other));

        await Repository.SetAgentAutoUpdateAsync(profile, true, "2.0.0");
        var agent = (await Repository.GetAgentInventoryAsync()).Single(a => a.ServerProfileId == profile);
        Assert.Equal((true, "2.0.0"), (agent.AutoUpdateEnabled, agent.DesiredAgentVersion));
    }

    [Fact]
    public async Task Delete_RefusesActiveAndReferenced_DeletesUnusedInactive()
    {
        await factory.ResetAsync();
        var profile = await AddProfileAsync("srv-a", "1.0.0");
        var unused = await PublishAsync("1.0.0");
        var referenced = await PublishAsync("1.1.0");
        var active = await PublishAsync("2.0.0");
        // History whose target version is "1.1.0" counts as a reference to that package.
        await Repository.StartAgentUpdateHistoryAsync(profile, "0.9.0", "1.1.0");

        // Delete returns a success flag and a message; the active check applies even when nothing
        // references the package.
        Assert.Equal((false, "Package 2.0.0 is active and cannot be deleted."), await Repository.DeleteAgentUpdatePackageAsync(active));
        Assert.Equal((false, "Package 1.1.0 is referenced by update history and cannot be deleted."), await Repository.DeleteAgentUpdatePackageAsync(referenced));
        Assert.True((await Repository.DeleteAgentUpdatePackageAsync(unused)).Success);

        // The unused package is gone and the others keep their newest-first order.
        Assert.Equal(new[] { active, referenced }, (await Repository.GetAgentUpdatePackagesAsync()).Select(p => p.AgentUpdatePackageId));
    }
}
