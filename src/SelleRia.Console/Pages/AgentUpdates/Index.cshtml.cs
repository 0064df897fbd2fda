/*
 * Razor page for admins to manage agent update packages: it publishes a package after checking its
 * required fields and that its version is new, deletes packages, switches auto-update per agent,
 * and serves the active package as JSON. GET fills the page through LoadAsync, which reads the
 * inventory, the packages and the latest 100 history entries, then counts active agents against
 * the latest package. Handlers that finish set a TempData status and redirect, so the message
 * shows on the next GET. Failed validation renders the page directly instead, after reloading its
 * data.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using SelleRia.Console.Models;
using SelleRia.Console.Services;

namespace SelleRia.Console.Pages.AgentUpdates;

[Authorize(Policy = "AdminOnly")]
public sealed class IndexModel : PageModel
{
    private readonly IDashboardRepository _repository;

    public IndexModel(IDashboardRepository repository)
    {
        _repository = repository;
        Agents = Array.Empty<AgentInventoryItem>();
        Packages = Array.Empty<AgentUpdatePackage>();
        History = Array.Empty<AgentUpdateHistory>();
        // Case-insensitive, so history versions differing only in letter case collapse to one
        // entry.
        UsedPackageVersions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Fixed at five seconds; nothing in this class changes it.
        AutoRefreshSeconds = 5;
        NewPackage = new AgentUpdatePackage();
    }

    public IReadOnlyList<AgentInventoryItem> Agents { get; private set; }
    public IReadOnlyList<AgentUpdatePackage> Packages { get; private set; }
    public IReadOnlyList<AgentUpdateHistory> History { get; private set; }
    public AgentUpdatePackage? LatestPackage { get; private set; }
    public HashSet<string> UsedPackageVersions { get; private set; }
    public int ActiveAgentCount { get; private set; }
    public int UpToDateAgentCount { get; private set; }
    public int UpdatePendingAgentCount { get; private set; }
    public bool DeploymentInProgress { get; private set; }
    public int AutoRefreshSeconds { get; private set; }

    [BindProperty]
    public AgentUpdatePackage NewPackage { get; set; }

    [TempData]
    public string? StatusMessage { get; set; }

    public async Task OnGetAsync(CancellationToken cancellationToken)
    {
        await LoadAsync(cancellationToken);
    }

    public async Task<IActionResult> OnPostPublishPackageAsync(CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(NewPackage.Version) ||
            string.IsNullOrWhiteSpace(NewPackage.PackageUrl) ||
            string.IsNullOrWhiteSpace(NewPackage.Sha256Hash))
        {
            StatusMessage = "Version, package URL, and SHA256 hash are required.";
            // Page() renders from the current properties, which a POST never loaded, so without
            // this reload the view would get the empty lists from the constructor.
            await LoadAsync(cancellationToken);
            return Page();
        }

        var packages = await _repository.GetAgentUpdatePackagesAsync(cancellationToken);
        // Both sides are trimmed and compared ignoring case, so " 1.2.0" collides with "1.2.0"; a
        // package with a null version never matches.
        if (packages.Any(p => string.Equals(p.Version?.Trim(), NewPackage.Version.Trim(), StringComparison.OrdinalIgnoreCase)))
        {
            StatusMessage = $"Agent update package version {NewPackage.Version.Trim()} already exists. Publish a newer version number instead.";
            await LoadAsync(cancellationToken);
            return Page();
        }

        // The package is passed on as submitted; the trimmed version was used only for the
        // duplicate check.
        await _repository.PublishAgentUpdatePackageAsync(NewPackage, cancellationToken);
        StatusMessage = $"Published Agent update package {NewPackage.Version}.";
        // Redirecting after the post means a browser refresh does not publish again; the status
        // message travels in TempData.
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostDeletePackageAsync(int agentUpdatePackageId, CancellationToken cancellationToken)
    {
        var result = await _repository.DeleteAgentUpdatePackageAsync(agentUpdatePackageId, cancellationToken);
        // The repository's message is shown as the status text, whether the delete succeeded or not.
        StatusMessage = result.Message;
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostSetAutoUpdateAsync(int serverProfileId, bool enabled, string? desiredVersion, CancellationToken cancellationToken)
    {
        await _repository.SetAgentAutoUpdateAsync(serverProfileId, enabled, desiredVersion, cancellationToken);
        StatusMessage = enabled ? "Auto-update enabled for selected Agent." : "Auto-update disabled for selected Agent.";
        return RedirectToPage();
    }

    public async Task<JsonResult> OnGetLatestAsync(CancellationToken cancellationToken)
    {
        // Returns whatever the repository reports as active, which a null result turns into a JSON
        // null.
        return new JsonResult(await _repository.GetActiveAgentUpdatePackageAsync(cancellationToken));
    }

    private async Task LoadAsync(CancellationToken cancellationToken)
    {
        Agents = await _repository.GetAgentInventoryAsync(cancellationToken);
        Packages = await _repository.GetAgentUpdatePackagesAsync(cancellationToken);
        History = await _repository.GetAgentUpdateHistoryAsync(null, 100, cancellationToken);
        // Prefers the first active package and falls back to the first package in repository
        // order; stays null when there are no packages.
        LatestPackage = Packages.FirstOrDefault(p => p.IsActive) ?? Packages.FirstOrDefault();
        // Gathers every from and to version seen in the loaded history, trimmed, with blank values
        // dropped.
        UsedPackageVersions = History
            .SelectMany(h => new[] { h.FromVersion, h.ToVersion })
            .Where(v => !string.IsNullOrWhiteSpace(v))
            .Select(v => v!.Trim())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        ActiveAgentCount = Agents.Count(a => a.IsActive);

        // With no packages, the two counts and DeploymentInProgress keep their defaults of zero
        // and false.
        if (LatestPackage is not null)
        {
            UpToDateAgentCount = Agents.Count(a => a.IsActive && VersionsMatch(a.AgentVersion, LatestPackage.Version));
            // An active agent with a blank version counts as pending. Example: latest "2.1" and
            // active agents "2.1", " 2.1 ", null give two up to date and one pending.
            UpdatePendingAgentCount = Agents.Count(a => a.IsActive && !VersionsMatch(a.AgentVersion, LatestPackage.Version));
            DeploymentInProgress = UpdatePendingAgentCount > 0;
        }
    }

    private static bool VersionsMatch(string? currentVersion, string? latestVersion)
    {
        // A blank value on either side gives false, so a missing version never matches.
        return !string.IsNullOrWhiteSpace(currentVersion) &&
               !string.IsNullOrWhiteSpace(latestVersion) &&
               string.Equals(currentVersion.Trim(), latestVersion.Trim(), StringComparison.OrdinalIgnoreCase);
    }
}
