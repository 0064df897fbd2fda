/*
 * Signs users in with a cookie after the user repository checks their name and password, then
 * sends them on to a local return URL or the site root. Attempts, failures and successes are
 * logged with the user name, and the remote address for attempts and failures. Anonymous access is
 * allowed so unauthenticated users can reach the form.
 */
using SelleRia.Console.Services;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using System.Security.Claims;

namespace SelleRia.Console.Pages;

[AllowAnonymous]
public sealed class LoginModel(IUserRepository users, ILogger<LoginModel> logger) : PageModel
{
    private readonly IUserRepository _users = users;
    private readonly ILogger<LoginModel> _logger = logger;

    [BindProperty]
    public string UserName { get; set; } = string.Empty;

    [BindProperty]
    public string Password { get; set; } = string.Empty;

    [BindProperty(SupportsGet = true)]
    public string? ReturnUrl { get; set; }

    public string? ErrorMessage { get; private set; }

    public void OnGet()
    {
        // A visitor who already holds a sign-in cookie is sent straight to ReturnUrl when it is
        // local, otherwise to the root.
        if (User.Identity?.IsAuthenticated == true)
        {
            Response.Redirect(string.IsNullOrWhiteSpace(ReturnUrl) || !Url.IsLocalUrl(ReturnUrl) ? "/" : ReturnUrl);
        }
    }

    public async Task<IActionResult> OnPostAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation(
            "Login attempt for user {UserName} from {RemoteIp}",
            UserName,
            HttpContext.Connection.RemoteIpAddress);

        // A null result means the name or password did not match; the same message covers both, so
        // the page does not reveal which one was wrong.
        var user = await _users.ValidateLoginAsync(UserName, Password, cancellationToken);

        if (user is null)
        {
            _logger.LogWarning(
                "Login failed for user {UserName} from {RemoteIp}",
                UserName,
                HttpContext.Connection.RemoteIpAddress);

            ErrorMessage = "Invalid user name or password.";
            return Page();
        }

        // Role comes from RoleName as a standard role claim, so role checks on other pages read it
        // from the cookie; DisplayName is a custom claim type.
        var claims = new List<Claim>
        {
            new(ClaimTypes.NameIdentifier, user.AppUserId.ToString()),
            new(ClaimTypes.Name, user.UserName),
            new("DisplayName", user.DisplayName),
            new(ClaimTypes.Role, user.RoleName)
        };

        var identity = new ClaimsIdentity(claims, CookieAuthenticationDefaults.AuthenticationScheme);

        await HttpContext.SignInAsync(
            CookieAuthenticationDefaults.AuthenticationScheme,
            new ClaimsPrincipal(identity));

        _logger.LogInformation(
            "Login succeeded for user {UserName} with role {RoleName}",
            user.UserName,
            user.RoleName);

        // LocalRedirect throws if given a non-local URL, so only a URL that Url.IsLocalUrl accepts is
        // passed on; any other goes to the root.
        return LocalRedirect(IsSafeLocalUrl(ReturnUrl) ? ReturnUrl! : "/");
    }

    private bool IsSafeLocalUrl(string? url)
    {
        return !string.IsNullOrWhiteSpace(url) && Url.IsLocalUrl(url);
    }
}
