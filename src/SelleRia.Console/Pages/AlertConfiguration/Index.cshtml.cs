/*
 * Razor page that loads the alert configuration for the current connection string on GET and, on
 * post, validates the bound form and stores it, optionally sending a test email too. Each handler
 * reads the connection string afresh. Status and error text travel through TempData across the
 * redirect, so they show once on the next GET.
 */
using System.ComponentModel.DataAnnotations;
using SelleRia.Console.Models;
using SelleRia.Console.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace SelleRia.Console.Pages.AlertConfiguration;

public class IndexModel : PageModel
{
    private readonly ISqlConnectionManager _connectionManager;
    private readonly IAlertConfigurationService _alertConfigurationService;
    private readonly IAlertSenderService _alertSenderService;

    /// <summary>
    /// Filled from the posted form in both post handlers; on GET it is loaded from the service
    /// instead.
    /// </summary>
    [BindProperty]
    public SelleRia.Console.Models.AlertConfiguration Config { get; set; } = null!;

    [TempData]
    public string? StatusMessage { get; set; }

    [TempData]
    public string? ErrorMessage { get; set; }

    public IndexModel(
        ISqlConnectionManager connectionManager,
        IAlertConfigurationService alertConfigurationService,
        IAlertSenderService alertSenderService)
    {
        _connectionManager = connectionManager;
        _alertConfigurationService = alertConfigurationService;
        _alertSenderService = alertSenderService;
    }

    public async Task OnGetAsync()
    {
        var connectionString = _connectionManager.GetConnectionString();
        Config = await _alertConfigurationService.GetConfigurationAsync(connectionString);
    }

    public async Task<IActionResult> OnPostSaveAsync()
    {
        var connectionString = _connectionManager.GetConnectionString();

        if (!TryValidateModel(Config))
        {
            // Returning Page() rather than redirecting keeps the posted values and validation
            // errors on screen.
            return Page();
        }

        await _alertConfigurationService.SaveConfigurationAsync(connectionString, Config);
        StatusMessage = "Alert configuration saved. Restart the service to apply changes.";
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostSendTestEmailAsync()
    {
        var connectionString = _connectionManager.GetConnectionString();

        if (!TryValidateModel(Config))
        {
            return Page();
        }

        try
        {
            // Saves first, because the sender receives only the connection string, not the posted
            // Config.
            await _alertConfigurationService.SaveConfigurationAsync(connectionString, Config);
            await _alertSenderService.SendTestEmailAsync(connectionString);
            StatusMessage = "Test email sent successfully to " + Config.TestRecipientAddress;
        }
        catch (Exception ex)
        {
            // Any exception from either the save or the send lands here, so a failed save is also
            // reported as a failed test email.
            ErrorMessage = "Failed to send test email: " + ex.Message;
        }

        return RedirectToPage();
    }
}
