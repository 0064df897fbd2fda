/*
 * Tests the user repository against the shared database: creating, listing and updating users,
 * password sign-in, and the rule that at least one active Admin must remain. After a reset the
 * only user is a seeded admin, which the last-admin test relies on. One test builds
 * SqlUserRepository straight from a configuration holding only a connection string named
 * "SelleRia".
 */
using Microsoft.Extensions.Configuration;
using SelleRia.Console.Services;

namespace SelleRia.Tests.Repositories;

[Collection("Console")]
public sealed class UserRepositoryTests(ConsoleFactory factory)
{
    [Fact]
    public async Task Users_AreCreatedListedUpdatedAndSignInWithTheirCurrentPassword()
    {
        await factory.ResetAsync();
        var users = factory.Get<IUserRepository>();

        // The padded user name is stored trimmed, and the unknown role "anything" ends up as
        // Viewer.
        await users.CreateUserAsync(" viewer1 ", "Viewer One", "Password-123", "anything", true, "tests");
        var created = Assert.Single(await users.GetUsersAsync(), u => u.UserName == "viewer1");
        Assert.Equal("Viewer", created.RoleName);
        // A successful sign-in returns the user; a failed one returns null.
        Assert.NotNull(await users.ValidateLoginAsync("viewer1", "Password-123"));

        // The lower-case role "admin" is saved as Admin, and the new password replaces the old
        // one.
        await users.UpdateUserAsync(created.AppUserId, "Viewer Renamed", "admin", true, "New-Password-1", "tests");

        Assert.Null(await users.ValidateLoginAsync("viewer1", "Password-123"));
        var signedIn = await users.ValidateLoginAsync("viewer1", "New-Password-1");
        Assert.Equal(("Viewer Renamed", "Admin"), (signedIn!.DisplayName, signedIn.RoleName));
        // Two active admins: the seeded one and the user just promoted.
        Assert.Equal(2, await users.GetActiveAdminCountAsync());
    }

    [Fact]
    public async Task TheLastActiveAdmin_CannotBeDemotedOrDeactivated()
    {
        await factory.ResetAsync();
        var users = factory.Get<IUserRepository>();
        // After a reset the seeded admin is the only user.
        var admin = Assert.Single(await users.GetUsersAsync());

        // Both demoting and deactivating the last active Admin throw, with the same guard message.
        var demoted = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            users.UpdateUserAsync(admin.AppUserId, admin.DisplayName, "Viewer", true, null, "tests"));
        Assert.Equal("At least one active Admin user is required.", demoted.Message);
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            users.UpdateUserAsync(admin.AppUserId, admin.DisplayName, "Admin", false, null, "tests"));

        await users.CreateUserAsync("admin2", "Second Admin", "Password-123", "Admin", true, "tests");
        var second = Assert.Single(await users.GetUsersAsync(), u => u.UserName == "admin2");
        // With a second admin present, deactivating one is allowed, which leaves a single active
        // admin.
        await users.UpdateUserAsync(second.AppUserId, second.DisplayName, "Admin", false, null, "tests");
        Assert.Equal(1, await users.GetActiveAdminCountAsync());
    }

    [Fact]
    public async Task Users_SignInWhenOnlyTheSelleRiaConnectionStringIsConfigured()
    {
        await factory.ResetAsync();
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["ConnectionStrings:SelleRia"] = factory.ConnectionString })
            .Build();

        // The repository is built from the configuration alone and signs in the seeded admin.
        var admin = await new SqlUserRepository(configuration).ValidateLoginAsync("admin", "SelleRia-Admin-2026");

        Assert.Equal("Admin", admin?.RoleName);
    }

    /// <summary>
    /// A blank user name, a blank password or an inactive user each give null.
    /// </summary>
    [Theory]
    [InlineData(" ", "Password-123", true)]
    [InlineData("someone", " ", true)]
    [InlineData("someone", "Password-123", false)]
    public async Task BlankOrInactiveLogins_GiveNull(string userName, string password, bool isActive)
    {
        await factory.ResetAsync();
        var users = factory.Get<IUserRepository>();
        await users.CreateUserAsync("someone", "Someone", "Password-123", "Viewer", isActive, "tests");

        Assert.Null(await users.ValidateLoginAsync(userName, password));
    }
}
