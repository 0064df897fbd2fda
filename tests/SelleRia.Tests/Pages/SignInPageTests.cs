/*
 * Covers sign-in, sign-out and authorization redirects, mostly through a client that does not
 * follow redirects, so each Location can be inspected. Users are created through IUserRepository
 * taken from the factory's services. The tests check login with a return URL, refused passwords,
 * logout with the antiforgery token, anonymous and Viewer redirects, and the pages that render
 * without a session.
 */
using System.Net;
using System.Text.RegularExpressions;
using SelleRia.Console.Services;

namespace SelleRia.Tests.Pages;

[Collection("Console")]
public sealed class SignInPageTests(ConsoleFactory factory)
{
    /// <summary>
    /// With AllowAutoRedirect off, 302 responses stay visible and their Location headers can be
    /// asserted.
    /// </summary>
    private HttpClient Anonymous() => factory.CreateClient(new() { AllowAutoRedirect = false });

    [Fact]
    public async Task SignInCarriesTheRoleAndReturnsToTheLocalUrl()
    {
        await factory.ResetAsync();
        // The licence status is read before /TargetAdmin is requested, so the licence row that
        // page reads already exists.
        await factory.Get<IDashboardRepository>().GetLicenseStatusAsync();
        await factory.Get<IUserRepository>().CreateUserAsync("ops", "Ops Admin", "Secret-123", "Admin", true, "tests");
        var client = Anonymous();

        // ReturnUrl is the encoded local path /TargetAdmin; after a correct password the redirect
        // points there unchanged.
        var response = await ConsoleFactory.PostFormAsync(client, "/Login?ReturnUrl=%2FTargetAdmin", new() { ["UserName"] = "ops", ["Password"] = "Secret-123" });

        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        Assert.Equal("/TargetAdmin", response.Headers.Location!.OriginalString);
        // The same client keeps the sign-in cookie, so the admin page answers 200.
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/TargetAdmin")).StatusCode);
    }

    [Theory]
    [InlineData("")]
    [InlineData("Wrong-123")]
    public async Task ABlankOrWrongPasswordIsRefused(string password)
    {
        await factory.ResetAsync();
        await factory.Get<IUserRepository>().CreateUserAsync("ops", "Ops Admin", "Secret-123", "Admin", true, "tests");

        var response = await ConsoleFactory.PostFormAsync(Anonymous(), "/Login", new() { ["UserName"] = "ops", ["Password"] = password });

        // A refused login re-renders the form with 200 and a single message that does not say
        // which field was wrong.
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Contains("Invalid user name or password.", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task SignOutEndsTheSession()
    {
        await factory.ResetAsync();
        var client = await factory.SignInAsync("Viewer");
        var page = await client.GetStringAsync("/");
        // The antiforgery token is taken from the dashboard's hidden field, because /Logout is
        // posted with it.
        var token = Regex.Match(page, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;

        var response = await client.PostAsync("/Logout", new FormUrlEncodedContent(new Dictionary<string, string> { ["__RequestVerificationToken"] = token }));

        Assert.Equal("/Login", response.Headers.Location!.OriginalString);
        // After sign-out the cookie no longer authenticates, so the dashboard redirects to
        // sign-in.
        var next = await client.GetAsync("/");
        Assert.Equal(HttpStatusCode.Redirect, next.StatusCode);
        // Only the path is compared, so any query string on the redirect is ignored.
        Assert.Equal("/Login", next.Headers.Location!.AbsolutePath);
    }

    [Fact]
    public async Task AnAnonymousRequestIsSentToSignIn()
    {
        var response = await Anonymous().GetAsync("/");

        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        Assert.Equal("/Login", response.Headers.Location!.AbsolutePath);
    }

    [Theory]
    [InlineData("/TargetAdmin")]
    [InlineData("/AgentUpdates")]
    public async Task AViewerIsDeniedTheAdminPages(string path)
    {
        await factory.ResetAsync();
        var client = await factory.SignInAsync("Viewer");

        var response = await client.GetAsync(path);

        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        // The Viewer is signed in but lacks the admin role, so it is sent to /AccessDenied rather
        // than /Login.
        Assert.Equal("/AccessDenied", response.Headers.Location!.AbsolutePath);
    }

    [Theory]
    [InlineData("/Error", "Request ID")]
    [InlineData("/AccessDenied", "You do not have permission to view this page.")]
    public async Task ErrorAndAccessDeniedRenderAnonymously(string path, string text)
    {
        // No reset and no sign-in are needed: both pages render for anonymous requests.
        var response = await Anonymous().GetAsync(path);

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Contains(text, await response.Content.ReadAsStringAsync());
    }
}
