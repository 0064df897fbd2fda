/*
 * Declares the asynchronous data-access contract behind the console dashboard. It covers target
 * status with check and drift history, route and traceroute details, license and trial
 * registration, incidents and their events, alert settings and recipients, and agent update
 * packages and history. Each paged query has a count query with the same target and agent filters,
 * so a caller can work out page totals. The alert configuration and recipient members take no
 * cancellation token; every other member accepts one that defaults to none.
 */
using SelleRia.Console.Models;

namespace SelleRia.Console.Services;

public interface IDashboardRepository
{
    Task<IReadOnlyList<CurrentTargetStatus>> GetCurrentTargetStatusAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Unlike the incident lookup by fingerprint, this returns a non-nullable status for the given
    /// id.
    /// </summary>
    Task<CurrentTargetStatus> GetTargetAsync(int targetEndpointId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<TargetCheckHistory>> GetTargetHistoryAsync(int targetEndpointId, int take = 50, CancellationToken cancellationToken = default);
    /// <summary>
    /// Page numbers start at 1 by default with 50 rows per page, so page 3 covers rows 101 to 150
    /// of the filtered history.
    /// </summary>
    Task<IReadOnlyList<TargetCheckHistory>> GetTargetHistoryPageAsync(int targetEndpointId, int pageNumber = 1, int pageSize = 50, string? agentKey = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes the same target and agentKey filter as the page query, so with 120 matching rows and a
    /// page size of 50 the caller gets three pages.
    /// </summary>
    Task<int> GetTargetHistoryCountAsync(int targetEndpointId, string? agentKey = null, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<TargetDriftHistory>> GetTargetDriftHistoryAsync(int targetEndpointId, int take = 50, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<TargetDriftHistory>> GetTargetDriftHistoryPageAsync(int targetEndpointId, int pageNumber = 1, int pageSize = 50, string? agentKey = null, CancellationToken cancellationToken = default);
    Task<int> GetTargetDriftHistoryCountAsync(int targetEndpointId, string? agentKey = null, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<TargetDriftHistory>> GetRecentDriftsAsync(int take = 1000, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<TargetDriftHistory>> GetDriftsForSnapshotRunAsync(long snapshotRunId, CancellationToken cancellationToken = default);
    /// <summary>
    /// The snapshot run id is optional, so a caller can ask for route details with or without
    /// naming one run.
    /// </summary>
    Task<TargetRouteInformation> GetTargetRouteInformationAsync(int targetEndpointId, long? snapshotRunId = null, CancellationToken cancellationToken = default);
    Task<TargetTracerouteInformation> GetTargetTracerouteInformationAsync(int targetEndpointId, long? snapshotRunId = null, CancellationToken cancellationToken = default);
    Task<StatusSummary> GetStatusSummaryAsync(CancellationToken cancellationToken = default);
    Task<LicenseStatus> GetLicenseStatusAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// License and trial operations report their outcome as a success flag plus a message for
    /// display.
    /// </summary>
    Task<(bool Success, string Message)> ActivateLicenseAsync(string licenseKey, CancellationToken cancellationToken = default);
    Task<(bool Success, string Message)> DeactivateLicenseAsync(CancellationToken cancellationToken = default);
    Task<(bool Success, string Message)> RegisterTrialAsync(string name, string company, string email, CancellationToken cancellationToken = default);
    Task<TrialRegistrationInfo> GetTrialRegistrationInfoAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// The returned long id is the handle the other incident members take, such as events,
    /// last-detected updates and resolution.
    /// </summary>
    Task<long> CreateIncidentAsync(Incident incident, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<Incident>> GetOpenIncidentsAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// The nullable result lets a caller tell an existing open incident for the fingerprint from
    /// none.
    /// </summary>
    Task<Incident?> GetOpenIncidentByFingerprintAsync(string fingerprint, CancellationToken cancellationToken = default);
    Task UpdateOpenIncidentLastDetectedAsync(long incidentId, long? snapshotRunId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns at most take ids (100 by default) of the same kind that
    /// MarkSnapshotRunIncidentProcessedAsync accepts.
    /// </summary>
    Task<IReadOnlyList<long>> GetUnprocessedIncidentSnapshotRunIdsAsync(int take = 100, CancellationToken cancellationToken = default);
    Task MarkSnapshotRunIncidentProcessedAsync(long snapshotRunId, CancellationToken cancellationToken = default);
    Task ResolveIncidentAsync(long incidentId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<Incident>> GetRecentResolvedIncidentsAsync(int take = 100, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<int>> GetCheckedTargetIdsForSnapshotRunAsync(long snapshotRunId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<string>> GetCheckedIncidentPathKeysForSnapshotRunAsync(long snapshotRunId, CancellationToken cancellationToken = default);
    /// <summary>
    /// The snapshot run, diff category and field name are nullable, so an event can be recorded
    /// without them.
    /// </summary>
    Task CreateIncidentEventAsync(long incidentId, long? snapshotRunId, string eventType, string? diffCategory, string? fieldName, string eventSummary, CancellationToken cancellationToken = default);
    Task<IncidentDetails> GetIncidentDetailsAsync(long incidentId, CancellationToken cancellationToken = default);

    Task<int> GetActiveTargetCountAsync(CancellationToken cancellationToken = default);    
    /// <summary>
    /// This member and the other alert configuration and recipient members take no cancellation
    /// token.
    /// </summary>
    Task<AlertConfiguration> GetAlertConfigurationAsync();
    Task UpdateAlertConfigurationAsync(AlertConfiguration config);
    Task<IReadOnlyList<AlertRecipient>> GetAlertRecipientsAsync();

    Task<IReadOnlyList<AgentInventoryItem>> GetAgentInventoryAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<AgentUpdatePackage>> GetAgentUpdatePackagesAsync(CancellationToken cancellationToken = default);
    Task<AgentUpdatePackage?> GetActiveAgentUpdatePackageAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Both the server profile and the current version are optional inputs to the lookup.
    /// </summary>
    Task<AgentUpdateLatestResponse> GetLatestAgentUpdateForDiscoveryAsync(int? serverProfileId = null, string? currentVersion = null, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<AgentUpdateHistory>> GetAgentUpdateHistoryAsync(int? serverProfileId = null, int take = 100, CancellationToken cancellationToken = default);
    /// <summary>
    /// The returned id is the value CompleteAgentUpdateHistoryAsync takes to record the result and
    /// any error message.
    /// </summary>
    Task<long> StartAgentUpdateHistoryAsync(int serverProfileId, string? fromVersion, string toVersion, CancellationToken cancellationToken = default);
    Task CompleteAgentUpdateHistoryAsync(long agentUpdateHistoryId, bool success, string? errorMessage, CancellationToken cancellationToken = default);
    Task SetAgentAutoUpdateAsync(int serverProfileId, bool enabled, string desiredVersion, CancellationToken cancellationToken = default);
    Task<int> PublishAgentUpdatePackageAsync(AgentUpdatePackage package, CancellationToken cancellationToken = default);
    Task<(bool Success, string Message)> DeleteAgentUpdatePackageAsync(int agentUpdatePackageId, CancellationToken cancellationToken = default);

    Task<AlertRecipient?> GetAlertRecipientAsync(int alertRecipientId);
    Task<int> CreateAlertRecipientAsync(AlertRecipient recipient);
    Task UpdateAlertRecipientAsync(AlertRecipient recipient);
    Task SetAlertRecipientEnabledAsync(int alertRecipientId, bool isEnabled);

    /// <summary>
    /// Every filter is nullable and can be left unset.
    /// </summary>
    Task<IReadOnlyList<Incident>> GetIncidentHistoryPageAsync(
        string? status,
        string? severity,
        int? targetEndpointId,
        string? agentName,
        string? incidentType,
        int pageNumber = 1,
        int pageSize = 50,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes the same five filters as GetIncidentHistoryPageAsync without the paging arguments, so
    /// identical filters give a total that matches the pages.
    /// </summary>
    Task<int> GetIncidentHistoryCountAsync(
        string? status,
        string? severity,
        int? targetEndpointId,
        string? agentName,
        string? incidentType,
        CancellationToken cancellationToken = default);
}
