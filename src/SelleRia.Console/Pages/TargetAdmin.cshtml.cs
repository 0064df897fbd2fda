/*
 * Admin-only page that lists monitored target endpoints and lets an admin create, update or retire
 * them through the target repository, under a license cap on active targets. Each post handler
 * first reads the active license and the active-target count from SQL Server through
 * LoadLicenseCapacityAsync. It lets a save through only if the save would not push active targets
 * past that cap. A successful save stores a TempData message and redirects, so the following GET
 * shows the message; a failed save stays on the page with a friendlier error from CleanMessage.
 */
using SelleRia.Console.Models;
using SelleRia.Console.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;

namespace SelleRia.Console.Pages;

[Authorize(Roles = "Admin")]
public sealed class TargetAdminModel : PageModel
{
    private readonly ITargetRepository _repository;
    private readonly IConfiguration _configuration;
    private readonly ILogger<TargetAdminModel> _logger;
    /// <summary>
    /// Fallback cap used when there is no connection string or no active license row; it equals the
    /// ISNULL default in the license query.
    /// </summary>
    private const int TrialTargetLimit = 5;
    /// <summary>
    /// Any MaxTargets at or above this value counts as unlimited in IsUnlimitedLicense, so an
    /// unlimited license only has to store a large number.
    /// </summary>
    private const int EnterpriseTargetLimit = 999999;

    public TargetAdminModel(ITargetRepository targets, IConfiguration configuration, ILogger<TargetAdminModel> logger)
    {
        _repository = targets;
        _configuration = configuration;
        _logger = logger;
        // Defaults give a GET a blank create form preset to port 446 with the matching service
        // type, and a trial cap until the database is read.
        Targets = Array.Empty<TargetEndpoint>();
        NewTargetName = string.Empty;
        NewHostName = string.Empty;
        NewPortNumber = 446;
        NewServiceType = "IBM i DB2";
        NewIsActive = true;
        LicenseType = "Trial";
        MaxTargets = TrialTargetLimit;
    }

    public IReadOnlyList<TargetEndpoint> Targets { get; private set; }
    [BindProperty] public string NewTargetName { get; set; }
    [BindProperty] public string NewHostName { get; set; }
    [BindProperty] public int NewPortNumber { get; set; }
    [BindProperty] public string NewServiceType { get; set; }
    [BindProperty] public string? NewTargetRole { get; set; }
    [BindProperty] public bool NewIsActive { get; set; }
    public string? Message { get; private set; }
    public string? ErrorMessage { get; private set; }
    public string LicenseType { get; private set; }
    public int MaxTargets { get; private set; }
    public int ActiveTargetCount { get; private set; }
    public bool IsUnlimitedLicense => MaxTargets >= EnterpriseTargetLimit;
    /// <summary>
    /// With MaxTargets 5 and ActiveTargetCount 5, 5 &lt; 5 is false and a new active target is
    /// blocked; with MaxTargets 999999 the result is true whatever the count.
    /// </summary>
    public bool CanAddActiveTarget => IsUnlimitedLicense || ActiveTargetCount < MaxTargets;
    public string TargetLimitText => IsUnlimitedLicense ? "Unlimited" : MaxTargets.ToString();

    public async Task OnGetAsync(CancellationToken cancellationToken)
    {
        await LoadTargetsAsync(cancellationToken);
    }

    public async Task<IActionResult> OnPostCreateAsync(CancellationToken cancellationToken)
    {
        try
        {
            await LoadLicenseCapacityAsync(cancellationToken);
            // Only active targets count against the cap, so an inactive target can still be
            // created when the limit is reached.
            if (NewIsActive && !CanAddActiveTarget)
            {
                ErrorMessage = $"License target limit reached. Your {LicenseType} license allows {TargetLimitText} active targets. Retire an existing target or activate a higher license to add more.";
                await LoadTargetsAsync(cancellationToken);
                return Page();
            }
            // A known service type overwrites the submitted port, so "SSH" with 2222 stores 22;
            // only an unrecognised type keeps the typed port. The service type itself is not
            // passed to the repository and only chooses the port.
            NewPortNumber = ResolvePortForService(NewServiceType, NewPortNumber);
            await _repository.UpsertTargetAsync(
                NewTargetName,
                NewHostName,
                NewPortNumber,
                NewTargetRole,
                NewIsActive,
                cancellationToken);

            _logger.LogInformation("Admin {AdminUser} saved target {TargetName} {HostName}:{PortNumber} role={TargetRole} active={IsActive}", User.Identity?.Name, NewTargetName, NewHostName, NewPortNumber, NewTargetRole, NewIsActive);
                // TempData carries the message across the redirect, and LoadTargetsAsync copies it
                // into Message on the next GET.
                TempData["Message"] = "Target saved. Run the SelleRia Agent baseline shortcut once to initialize this target.";
                return RedirectToPage();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Admin {AdminUser} failed to save target {TargetName}", User.Identity?.Name, NewTargetName);
            // The admin sees the rewritten text, while the full exception goes to the log above.
            ErrorMessage = CleanMessage(ex.Message);
        }

        // Reloads the list and capacity so the page renders current data; the bound New*
        // properties keep what the admin typed.
        await LoadTargetsAsync(cancellationToken);
        return Page();
    }

    public async Task<IActionResult> OnPostUpdateAsync(string targetName, string hostName, int portNumber, string? targetRole, bool isActive, string? submitAction, CancellationToken cancellationToken)
    {
        try
        {
            // A "Retire" submit, matched case-insensitively, forces the target inactive, so a
            // retire never trips the license check below.
            var isRetireAction = string.Equals(submitAction, "Retire", StringComparison.OrdinalIgnoreCase);
            if (isRetireAction)
            {
                isActive = false;
            }

            await LoadLicenseCapacityAsync(cancellationToken);

            // Only a target stored as inactive can raise the active count, so editing an
            // already-active target at the cap is allowed. The lookup runs only when isActive is
            // true because of short-circuiting. A name with no row gives false, so the cap is not
            // checked for it here.
            if (isActive && await IsTargetCurrentlyInactiveAsync(targetName, cancellationToken) && !CanAddActiveTarget)
            {
                ErrorMessage = $"License target limit reached. Your {LicenseType} license allows {TargetLimitText} active targets. Retire an existing target or activate a higher license to reactivate this target.";
                await LoadTargetsAsync(cancellationToken);
                return Page();
            }

            // The update path saves the submitted port as given, with no service-type port
            // mapping.
            await _repository.UpsertTargetAsync(targetName, hostName, portNumber, targetRole, isActive, cancellationToken);
            _logger.LogInformation("Admin {AdminUser} {Action} target {TargetName} {HostName}:{PortNumber} role={TargetRole} active={IsActive}", User.Identity?.Name, isRetireAction ? "retired" : "updated", targetName, hostName, portNumber, targetRole, isActive);
                TempData["Message"] = isRetireAction ? "Target retired. Historical results are preserved." : "Target updated.";
                return RedirectToPage();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Admin {AdminUser} failed to update target {TargetName}", User.Identity?.Name, targetName);
            ErrorMessage = CleanMessage(ex.Message);
        }

        await LoadTargetsAsync(cancellationToken);
        return Page();
    }

    private async Task LoadTargetsAsync(CancellationToken cancellationToken)
    {
        Targets = await _repository.GetTargetsAsync(cancellationToken);
        Message = TempData["Message"] as string;
        // Capacity is loaded after Targets because the no-connection-string fallback counts active
        // rows in Targets.
        await LoadLicenseCapacityAsync(cancellationToken);
    }

    /// <summary>
    /// Reads the newest active license and the count of active targets over one connection. Without
    /// a connection string it falls back to the trial cap and counts the in-memory list. When a
    /// post handler calls it before LoadTargetsAsync, that list is still the empty array from the
    /// constructor, so the count is 0.
    /// </summary>
    private async Task LoadLicenseCapacityAsync(CancellationToken cancellationToken)
    {
        var connectionString = _configuration.GetConnectionString("DefaultConnection");
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            LicenseType = "Trial";
            MaxTargets = TrialTargetLimit;
            ActiveTargetCount = Targets.Count(t => t.IsActive);
            return;
        }

        await using var connection = new SqlConnection(connectionString);
        await connection.OpenAsync(cancellationToken);

        await using (var licenseCommand = connection.CreateCommand())
        {
            // If several licenses are active, the highest LicenseId wins; a NULL MaxTargets
            // becomes 5, the same as the trial limit.
            licenseCommand.CommandText = @"SELECT TOP (1)
    LicenseType,
    ISNULL(MaxTargets, 5) AS MaxTargets
FROM dbo.License
WHERE IsActive = 1
ORDER BY LicenseId DESC;";
            await using var reader = await licenseCommand.ExecuteReaderAsync(cancellationToken);
            if (await reader.ReadAsync(cancellationToken))
            {
                LicenseType = reader["LicenseType"]?.ToString() ?? "Trial";
                MaxTargets = Convert.ToInt32(reader["MaxTargets"]);
            }
            else
            {
                LicenseType = "Trial";
                MaxTargets = TrialTargetLimit;
            }
        }

        await using (var countCommand = connection.CreateCommand())
        {
            countCommand.CommandText = @"SELECT COUNT(*)
FROM config.TargetEndpoint
WHERE IsActive = 1;";
            // Counted in the database rather than from Targets, so the check does not depend on
            // what the page has loaded.
            ActiveTargetCount = Convert.ToInt32(await countCommand.ExecuteScalarAsync(cancellationToken));
        }
    }

    /// <summary>
    /// Returns true only when a row exists and its IsActive is false; a missing row, a NULL value
    /// or no connection string all give false. ExecuteScalar reads only the first row's first
    /// column.
    /// </summary>
    private async Task<bool> IsTargetCurrentlyInactiveAsync(string targetName, CancellationToken cancellationToken)
    {
        var connectionString = _configuration.GetConnectionString("DefaultConnection");
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            return false;
        }

        await using var connection = new SqlConnection(connectionString);
        await connection.OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = @"SELECT IsActive
FROM config.TargetEndpoint
WHERE TargetName = @TargetName;";
        command.Parameters.AddWithValue("@TargetName", targetName);
        var value = await command.ExecuteScalarAsync(cancellationToken);
        return value is not null && value != DBNull.Value && !Convert.ToBoolean(value);
    }

    /// <summary>
    /// Names must match exactly and case-sensitively, so "https" falls through and keeps the
    /// submitted port.
    /// </summary>
    private static int ResolvePortForService(string serviceType, int submittedPort) => serviceType switch
        {
            "RDP" => 3389,
            "SMB" => 445,
            "HTTPS" => 443,
            "HTTP" => 80,
            "SQL Server" => 1433,
            "Oracle" => 1521,
            "IBM i DB2" => 446,
            "SSH" => 22,
            _ => submittedPort
        };
    /// <summary>
    /// Rewrites database error text by substring, tested in order with the first match winning; a
    /// message containing both "permission" and "duplicate" gets the permission text. Text that
    /// matches nothing is returned unchanged.
    /// </summary>
    private static string CleanMessage(string message)
    {
        if (message.Contains("permission", StringComparison.OrdinalIgnoreCase)
            || message.Contains("EXECUTE", StringComparison.OrdinalIgnoreCase)
            || message.Contains("SELECT", StringComparison.OrdinalIgnoreCase))
        {
            return "The app database user does not have permission to manage targets. Run SQL/006_TargetManagementUi.sql.";
        }

        if (message.Contains("License target limit reached", StringComparison.OrdinalIgnoreCase))
        {
            return "License target limit reached. Retire an existing target or activate a higher license before adding another active target.";
        }

        if (message.Contains("UQ_TargetEndpoint", StringComparison.OrdinalIgnoreCase)
            || message.Contains("duplicate", StringComparison.OrdinalIgnoreCase))
        {
            return "That target name, host, and port combination already exists.";
        }

        return message;
    }
}
