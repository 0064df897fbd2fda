/*
 * Backs the license page: it shows the current license and trial registration, and handles three
 * posted forms that activate a key, deactivate the license or register a trial. Each post handler
 * validates its bound fields, calls the repository, puts the returned message into SuccessMessage
 * or ErrorMessage, then reloads page data so the page renders the state after the action.
 * Repository exceptions in a post are logged and replaced with a generic error message; exceptions
 * while loading page data are not caught here.
 */
using SelleRia.Console.Models;
using SelleRia.Console.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace SelleRia.Console.Pages;

public class LicenseModel : PageModel
{
    private readonly IDashboardRepository _repository;
    private readonly ILogger<LicenseModel> _logger;

    public LicenseModel(IDashboardRepository repository, ILogger<LicenseModel> logger)
    {
        _repository = repository;
        _logger = logger;
    }

    public LicenseStatus CurrentLicense { get; private set; } = new();

    public TrialRegistrationInfo TrialRegistration { get; private set; } = new();

    [BindProperty]
    public string LicenseKey { get; set; } = string.Empty;

    [BindProperty]
    public string TrialName { get; set; } = string.Empty;

    [BindProperty]
    public string TrialCompany { get; set; } = string.Empty;

    [BindProperty]
    public string TrialEmail { get; set; } = string.Empty;

    public string SuccessMessage { get; private set; } = string.Empty;

    public string ErrorMessage { get; private set; } = string.Empty;

    public async Task OnGetAsync(CancellationToken cancellationToken)
    {
        await LoadPageDataAsync(cancellationToken);
    }

    /// <summary>
    /// Both reads run in sequence, and every handler calls this before returning Page(), since the
    /// properties are not kept between requests and would otherwise show their empty defaults.
    /// </summary>
    private async Task LoadPageDataAsync(CancellationToken cancellationToken)
    {
        CurrentLicense = await _repository.GetLicenseStatusAsync(cancellationToken);
        TrialRegistration = await _repository.GetTrialRegistrationInfoAsync(cancellationToken);
    }

    public async Task<IActionResult> OnPostActivateLicenseAsync(CancellationToken cancellationToken)
    {
        // An empty or whitespace key returns early without calling the repository; the page data
        // is still loaded so the rest of the page renders.
        if (string.IsNullOrWhiteSpace(LicenseKey))
        {
            ErrorMessage = "Please enter a license key.";
            await LoadPageDataAsync(cancellationToken);
            return Page();
        }

        try
        {
            // The key is trimmed so stray spaces from pasting do not reach the repository.
            var (success, message) = await _repository.ActivateLicenseAsync(LicenseKey.Trim(), cancellationToken);

            if (success)
            {
                SuccessMessage = message;
            }
            else
            {
                ErrorMessage = message;
            }
        }
        catch (Exception ex)
        {
            // The exception detail goes only to the log; the user sees a fixed message.
            _logger.LogError(ex, "License activation failed.");
            ErrorMessage = "License activation failed. Check the application logs for details.";
        }

        await LoadPageDataAsync(cancellationToken);
        return Page();
    }

    public async Task<IActionResult> OnPostDeactivateLicenseAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Needs no bound input; the repository's message is shown whether deactivation
            // succeeds or not.
            var (success, message) = await _repository.DeactivateLicenseAsync(cancellationToken);

            if (success)
            {
                SuccessMessage = message;
            }
            else
            {
                ErrorMessage = message;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "License deactivation failed.");
            ErrorMessage = "License deactivation failed. Check the application logs for details.";
        }

        await LoadPageDataAsync(cancellationToken);
        return Page();
    }

    public async Task<IActionResult> OnPostRegisterTrialAsync(CancellationToken cancellationToken)
    {
        // Name is checked before email, so with both blank only the name message appears.
        if (string.IsNullOrWhiteSpace(TrialName))
        {
            ErrorMessage = "Please enter your name.";
            await LoadPageDataAsync(cancellationToken);
            return Page();
        }

        if (string.IsNullOrWhiteSpace(TrialEmail))
        {
            ErrorMessage = "Please enter your email address.";
            await LoadPageDataAsync(cancellationToken);
            return Page();
        }

        try
        {
            var (success, message) = await _repository.RegisterTrialAsync(
                TrialName.Trim(),
                (TrialCompany ?? string.Empty).Trim(),
                TrialEmail.Trim(),
                cancellationToken);

            if (success)
            {
                SuccessMessage = message;
            }
            else
            {
                ErrorMessage = message;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Trial registration failed.");
            ErrorMessage = "Trial registration failed. Check the application logs for details.";
        }

        await LoadPageDataAsync(cancellationToken);
        return Page();
    }
}
