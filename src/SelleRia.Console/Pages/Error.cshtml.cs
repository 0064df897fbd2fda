/*
 * Serves the error page without requiring sign-in. It exposes a RequestId taken from the current
 * Activity when there is one, and otherwise from the request's TraceIdentifier. When the request
 * reached this page through the exception handler, it logs the original exception and the failing
 * path.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace SelleRia.Console.Pages;

[AllowAnonymous]
public sealed class ErrorModel : PageModel
{
    private readonly ILogger<ErrorModel> _logger;

    public ErrorModel(ILogger<ErrorModel> logger)
    {
        _logger = logger;
    }

    public string? RequestId { get; private set; }

    public void OnGet()
    {
        RequestId = System.Diagnostics.Activity.Current?.Id ?? HttpContext.TraceIdentifier;

        var exceptionHandlerPathFeature = HttpContext.Features.Get<IExceptionHandlerPathFeature>();
        // The feature is only present when exception-handling middleware re-executed the request
        // here, so a direct visit to the page logs nothing.
        if (exceptionHandlerPathFeature?.Error is not null)
        {
            _logger.LogError(
                exceptionHandlerPathFeature.Error,
                "Unhandled exception on path {Path}. TraceIdentifier={TraceIdentifier}",
                exceptionHandlerPathFeature.Path,
                HttpContext.TraceIdentifier);
        }
    }
}
