/*
 * Reads dashboard data for monitored targets from SQL Server and keeps the locally stored licence
 * row current, serving the dashboard, alert-configuration and connection-manager interfaces from
 * one class. Each query method opens its own SqlConnection from the configured connection string,
 * runs parameterised T-SQL, and maps rows into model objects through shared column helpers such as
 * GetInt and GetString, returning null or a default model when no row comes back. Route and
 * traceroute lookups pair the newest collected result with the current baseline for the same
 * server profile and agent key. Licence reads first run the schema-and-trial setup, then at most
 * once per 24 hours post the licence to the licensing API, which either stamps the row as
 * validated or leads to a downgrade to trial, and only then read the status row.
 */
using System.Data;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using SelleRia.Console.Models;
using Microsoft.Data.SqlClient;

namespace SelleRia.Console.Services;

public sealed partial class SqlDashboardRepository : IDashboardRepository, IAlertConfigurationService, ISqlConnectionManager
{
    /// <summary>
    /// A licence whose MaxTargets is at or above this value has unlimited target capacity.
    /// </summary>
    private const int EnterpriseTargetLimit = 999999;
    private const string ProductCode = "SelleRia";
    /// <summary>
    /// Deactivation leaves the licence key TRIAL-{token}: an already expired trial.
    /// </summary>
    private const string DefaultExpiredTrialToken = "EXPIRED";

    /// <summary>
    /// Every query method builds a fresh SqlConnection from this string and disposes it when the
    /// method returns, so no connection is held between calls.
    /// </summary>
    private readonly string _connectionString;
    /// <summary>
    /// Kept exactly as configured; the trailing slash is normalised each time a validation client
    /// is built.
    /// </summary>
    private readonly string _licensingApiBaseUrl;
    private readonly IHttpClientFactory _httpClientFactory;

    /// <summary>
    /// Both settings are required, so a missing connection string or licensing URL fails when the
    /// repository is constructed rather than on the first query.
    /// </summary>
    public SqlDashboardRepository(IConfiguration configuration, IHttpClientFactory httpClientFactory)
    {
        _connectionString = configuration.GetConnectionString("DefaultConnection")
            ?? throw new InvalidOperationException("No SQL connection string is configured. Add ConnectionStrings:DefaultConnection in appsettings.json.");
        _licensingApiBaseUrl = configuration["Licensing:ApiBaseUrl"]
            ?? throw new InvalidOperationException("No licensing server is configured. Add Licensing:ApiBaseUrl in appsettings.json.");
        _httpClientFactory = httpClientFactory;
    }

    /// <summary>
    /// Hands the same connection string to callers that use this class as an ISqlConnectionManager.
    /// </summary>
    public string GetConnectionString() => _connectionString;

    /// <summary>
    /// Passing a snapshotRunId restricts the lookup to that run; leaving it null returns the newest
    /// route result for the target across all runs.
    /// </summary>
    public async Task<TargetRouteInformation?> GetTargetRouteInformationAsync(
        int targetEndpointId,
        long? snapshotRunId = null,
        CancellationToken cancellationToken = default)
    {
        await using var connection = new SqlConnection(_connectionString);
        await connection.OpenAsync(cancellationToken);

        // The LEFT JOINs keep the route row even when its snapshot run or a current baseline is
        // missing; in that case every Baseline column is NULL. A baseline only matches when its
        // server profile and agent key equal those of the run that produced the result.
        const string sql = """
            SELECT TOP (1)
                   rr.TargetEndpointId,
                   rr.SnapshotRunId,
                   rr.DestinationPrefix,
                   rr.NextHop,
                   rr.RouteMetric,
                   rr.InterfaceMetric,
                   rr.InterfaceAlias,
                   rr.InterfaceIndex,
                   rr.PolicyStore,
                   rr.CreatedUtc AS CollectedUtc,
                   bs.RouteDestinationPrefix AS BaselineDestinationPrefix,
                   bs.NextHop AS BaselineNextHop,
                   bs.RouteMetric AS BaselineRouteMetric,
                   bs.RouteInterfaceMetric AS BaselineInterfaceMetric,
                   bs.RouteInterfaceAlias AS BaselineInterfaceAlias,
                   bs.RouteInterfaceIndex AS BaselineInterfaceIndex,
                   bs.CreatedUtc AS BaselineCreatedUtc
            FROM dbo.RouteResult rr
            LEFT JOIN dbo.SnapshotRun sr
                   ON sr.SnapshotRunId = rr.SnapshotRunId
            LEFT JOIN dbo.BaselineSnapshot bs
                   ON bs.TargetEndpointId = rr.TargetEndpointId
                  AND bs.ServerProfileId = sr.ServerProfileId
                  AND bs.AgentKey = sr.AgentKey
                  AND bs.IsCurrent = 1
            WHERE rr.TargetEndpointId = @TargetEndpointId
              AND (@SnapshotRunId IS NULL OR rr.SnapshotRunId = @SnapshotRunId)
            ORDER BY rr.CreatedUtc DESC, rr.RouteResultId DESC;
            """;

        await using var command = new SqlCommand(sql, connection);
        command.Parameters.AddWithValue("@TargetEndpointId", targetEndpointId);
        // DBNull.Value sends a SQL NULL, which makes the @SnapshotRunId IS NULL branch true and
        // disables the run filter.
        command.Parameters.AddWithValue("@SnapshotRunId", snapshotRunId.HasValue ? snapshotRunId.Value : DBNull.Value);

        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        // No route result for the target (or none in the given run) yields null rather than an
        // empty model.
        if (!await reader.ReadAsync(cancellationToken))
        {
            return null;
        }

        return new TargetRouteInformation
        {
            TargetEndpointId = GetInt(reader, "TargetEndpointId"),
            SnapshotRunId = GetLongOrNull(reader, "SnapshotRunId"),
            DestinationPrefix = GetString(reader, "DestinationPrefix"),
            NextHop = GetString(reader, "NextHop"),
            RouteMetric = GetIntOrNull(reader, "RouteMetric"),
            InterfaceMetric = GetIntOrNull(reader, "InterfaceMetric"),
            InterfaceAlias = GetString(reader, "InterfaceAlias"),
            InterfaceIndex = GetIntOrNull(reader, "InterfaceIndex"),
            PolicyStore = GetString(reader, "PolicyStore"),
            CollectedUtc = GetDateTimeOrNull(reader, "CollectedUtc"),
            BaselineDestinationPrefix = GetString(reader, "BaselineDestinationPrefix"),
            BaselineNextHop = GetString(reader, "BaselineNextHop"),
            BaselineRouteMetric = GetIntOrNull(reader, "BaselineRouteMetric"),
            BaselineInterfaceMetric = GetIntOrNull(reader, "BaselineInterfaceMetric"),
            BaselineInterfaceAlias = GetString(reader, "BaselineInterfaceAlias"),
            BaselineInterfaceIndex = GetIntOrNull(reader, "BaselineInterfaceIndex"),
            BaselineCreatedUtc = GetDateTimeOrNull(reader, "BaselineCreatedUtc")
        };
    }

    /// <summary>
    /// Same lookup rules as the route query: a null snapshotRunId picks the newest traceroute for
    /// the target, and an ID restricts it to that run.
    /// </summary>
    public async Task<TargetTracerouteInformation?> GetTargetTracerouteInformationAsync(
        int targetEndpointId,
        long? snapshotRunId = null,
        CancellationToken cancellationToken = default)
    {
        await using var connection = new SqlConnection(_connectionString);
        await connection.OpenAsync(cancellationToken);

        // Results are ordered by CreatedUtc and then by TracerouteResultId, so two rows with the
        // same timestamp still resolve to the later-inserted one; baseline columns come from the
        // current baseline of the run's server profile and agent key.
        const string sql = """
            SELECT TOP (1)
                   tr.TargetEndpointId,
                   tr.SnapshotRunId,
                   tr.RemoteAddress,
                   tr.HopCount,
                   tr.ReachedTarget,
                   tr.HopSummary,
                   tr.ErrorMessage,
                   tr.CreatedUtc AS CollectedUtc,
                   bs.TracerouteHopSummary AS BaselineHopSummary,
                   bs.TracerouteHopCount AS BaselineHopCount,
                   bs.TracerouteReachedTarget AS BaselineReachedTarget,
                   bs.CreatedUtc AS BaselineCreatedUtc
            FROM dbo.TracerouteResult tr
            LEFT JOIN dbo.SnapshotRun sr
                   ON sr.SnapshotRunId = tr.SnapshotRunId
            LEFT JOIN dbo.BaselineSnapshot bs
                   ON bs.TargetEndpointId = tr.TargetEndpointId
                  AND bs.ServerProfileId = sr.ServerProfileId
                  AND bs.AgentKey = sr.AgentKey
                  AND bs.IsCurrent = 1
            WHERE tr.TargetEndpointId = @TargetEndpointId
              AND (@SnapshotRunId IS NULL OR tr.SnapshotRunId = @SnapshotRunId)
            ORDER BY tr.CreatedUtc DESC, tr.TracerouteResultId DESC;
            """;

        await using var command = new SqlCommand(sql, connection);
        command.Parameters.AddWithValue("@TargetEndpointId", targetEndpointId);
        command.Parameters.AddWithValue("@SnapshotRunId", snapshotRunId.HasValue ? snapshotRunId.Value : DBNull.Value);

        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken))
        {
            return null;
        }

        return new TargetTracerouteInformation
        {
            TargetEndpointId = GetInt(reader, "TargetEndpointId"),
            SnapshotRunId = GetLongOrNull(reader, "SnapshotRunId"),
            RemoteAddress = GetString(reader, "RemoteAddress"),
            HopCount = GetIntOrNull(reader, "HopCount"),
            ReachedTarget = GetBoolOrNull(reader, "ReachedTarget"),
            HopSummary = GetString(reader, "HopSummary"),
            ErrorMessage = GetString(reader, "ErrorMessage"),
            CollectedUtc = GetDateTimeOrNull(reader, "CollectedUtc"),
            BaselineHopSummary = GetString(reader, "BaselineHopSummary"),
            BaselineHopCount = GetIntOrNull(reader, "BaselineHopCount"),
            BaselineReachedTarget = GetBoolOrNull(reader, "BaselineReachedTarget"),
            BaselineCreatedUtc = GetDateTimeOrNull(reader, "BaselineCreatedUtc")
        };
    }

    /// <summary>
    /// All three queries run one after another on a single connection; each reader sits in its own
    /// using block so it is closed before the next command starts, since SqlClient rejects a second
    /// command while a reader is open on the connection.
    /// </summary>
    public async Task<StatusSummary> GetStatusSummaryAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = new SqlConnection(_connectionString);
        await connection.OpenAsync(cancellationToken);

        var summary = new StatusSummary();

        await using (var cmd = new SqlCommand("SELECT TotalTargets, Healthy, Warning, Critical FROM dashboard.vw_StatusSummary;", connection))
        await using (var reader = await cmd.ExecuteReaderAsync(cancellationToken))
        {
            // If the view returns no row, the four counters keep the values that a new
            // StatusSummary starts with.
            if (await reader.ReadAsync(cancellationToken))
            {
                summary.TotalTargets = GetInt(reader, "TotalTargets");
                summary.Healthy = GetInt(reader, "Healthy");
                summary.Warning = GetInt(reader, "Warning");
                summary.Critical = GetInt(reader, "Critical");
            }
        }

        // AlertsSentToday counts alerts whose batch or standalone send completed
        // today. Day boundaries use the server's local timezone so the value
        // matches what the operator sees on their wall clock.
        var localDayStartUtc = DateTime.Today.ToUniversalTime();
        // Adding a day to local midnight before converting gives the correct end even on a
        // daylight-saving change day, when the local day is 23 or 25 hours long. Example: at UTC+2
        // the local day runs from 22:00 UTC the previous day to 22:00 UTC today.
        var localDayEndUtc = DateTime.Today.AddDays(1).ToUniversalTime();

        // COUNT(DISTINCT) counts each email batch once, and rows without a batch get a unique
        // LEGACY-AlertEventId key. Example: three successful rows in one batch plus two batchless
        // rows gives 3. EmailSentUtc falls back to CreatedUtc, and LastAlertSentUtc is the latest
        // success of any day, not just today.
        await using (var cmd = new SqlCommand(@"
SELECT
    COUNT(DISTINCT CASE
        WHEN IsSuccess = 1
         AND COALESCE(EmailSentUtc, CreatedUtc) >= @LocalDayStartUtc
         AND COALESCE(EmailSentUtc, CreatedUtc) < @LocalDayEndUtc
        THEN COALESCE(CONVERT(nvarchar(36), EmailBatchId), CONCAT('LEGACY-', AlertEventId))
        ELSE NULL
    END) AS AlertsSentToday,
    COUNT(DISTINCT CASE
        WHEN IsSuccess = 0
         AND COALESCE(EmailSentUtc, CreatedUtc) >= @LocalDayStartUtc
         AND COALESCE(EmailSentUtc, CreatedUtc) < @LocalDayEndUtc
        THEN COALESCE(CONVERT(nvarchar(36), EmailBatchId), CONCAT('LEGACY-', AlertEventId))
        ELSE NULL
    END) AS FailedAlertsToday,
    MAX(CASE WHEN IsSuccess = 1 THEN COALESCE(EmailSentUtc, CreatedUtc) ELSE NULL END) AS LastAlertSentUtc
FROM dbo.AlertEvent;", connection))
        {
            cmd.Parameters.Add("@LocalDayStartUtc", SqlDbType.DateTime2).Value = localDayStartUtc;
            cmd.Parameters.Add("@LocalDayEndUtc", SqlDbType.DateTime2).Value = localDayEndUtc;

            await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
            if (await reader.ReadAsync(cancellationToken))
            {
                // Both counters fall back to 0 on a NULL value.
                summary.AlertsSentToday = reader["AlertsSentToday"] == DBNull.Value
                    ? 0
                    : Convert.ToInt32(reader["AlertsSentToday"]);
                summary.FailedAlertsToday = reader["FailedAlertsToday"] == DBNull.Value
                    ? 0
                    : Convert.ToInt32(reader["FailedAlertsToday"]);
                summary.LastAlertSentUtc = reader["LastAlertSentUtc"] == DBNull.Value
                    ? null
                    : (DateTime?)reader["LastAlertSentUtc"];
            }
        }

        // The LIKE matches any service name with this prefix, and the ordering picks whichever
        // matching instance sent the most recent heartbeat.
        await using (var cmd = new SqlCommand(@"
SELECT TOP (1)
       LastHeartbeatUtc,
       Status
FROM dbo.ServiceHeartbeat
WHERE ServiceName LIKE 'SelleRia.AlertService%' 
ORDER BY LastHeartbeatUtc DESC;", connection))
        await using (var reader = await cmd.ExecuteReaderAsync(cancellationToken))
        {
            // With no heartbeat row the two alert-service fields stay at their initial values.
            if (await reader.ReadAsync(cancellationToken))
            {
                summary.AlertServiceLastHeartbeatUtc = reader["LastHeartbeatUtc"] == DBNull.Value
                    ? null
                    : (DateTime?)reader["LastHeartbeatUtc"];
                // A NULL Status comes back as DBNull, which is not a string, so it shows as "Unknown".
                summary.AlertServiceStatus = reader["Status"] as string ?? "Unknown";
            }
        }

        return summary;
    }

    /// <summary>
    /// COUNT(*) always returns one row, so the null/DBNull guard only turns an empty scalar into 0.
    /// </summary>
    public async Task<int> GetActiveTargetCountAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = new SqlConnection(_connectionString);
        await connection.OpenAsync(cancellationToken);

        await using var command = new SqlCommand(
            "SELECT COUNT(*) FROM config.TargetEndpoint WHERE IsActive = 1;",
            connection);

        var value = await command.ExecuteScalarAsync(cancellationToken);
        return value is null or DBNull ? 0 : Convert.ToInt32(value);
    }

    /// <summary>
    /// The order matters: setup runs first, then revalidation, which may downgrade the row, and the
    /// final read happens after both so the returned status reflects any downgrade made during this
    /// call.
    /// </summary>
    public async Task<LicenseStatus> GetLicenseStatusAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = new SqlConnection(_connectionString);
        await connection.OpenAsync(cancellationToken);

        await EnsureLicenseSchemaAndTrialAsync(connection, cancellationToken);
        await RevalidateActivatedLicenseIfDueAsync(connection, cancellationToken);

        // Reads only the highest LicenseId. A NULL LicenseType becomes Trial or Professional from
        // IsTrial, and a NULL MaxTargets becomes 5. DaysRemaining never goes below 0;
        // DATEDIFF(day) counts midnight crossings, so an expiry at 00:01 tomorrow seen at 23:59
        // today gives 1. StatusText checks Inactive before Expired, before the type.
        const string getLicenseSql = @"
SELECT TOP (1)
    LicenseKey,
    LicenseType = ISNULL(LicenseType, CASE WHEN IsTrial = 1 THEN N'Trial' ELSE N'Professional' END),
    CustomerName,
    ActivatedOn,
    ExpirationDate,
    MaxTargets = ISNULL(MaxTargets, 5),
    IsExpired = CONVERT(bit, CASE WHEN IsActive = 0 OR ExpirationDate < SYSUTCDATETIME() THEN 1 ELSE 0 END),
    DaysRemaining = CASE WHEN DATEDIFF(day, SYSUTCDATETIME(), ExpirationDate) < 0 THEN 0 ELSE DATEDIFF(day, SYSUTCDATETIME(), ExpirationDate) END,
    IsActive = CONVERT(bit, CASE WHEN IsActive = 1 AND ExpirationDate >= SYSUTCDATETIME() THEN 1 ELSE 0 END),
    StatusText = CASE
        WHEN IsActive = 0 THEN N'Inactive'
        WHEN ExpirationDate < SYSUTCDATETIME() THEN N'Expired'
        WHEN ISNULL(LicenseType, N'') <> N'' THEN LicenseType
        WHEN IsTrial = 1 THEN N'Trial'
        ELSE N'Professional'
    END,
    ActiveTargetCount = (SELECT COUNT(*) FROM config.TargetEndpoint WHERE IsActive = 1)
FROM dbo.License
ORDER BY LicenseId DESC;";

        await using var command = new SqlCommand(getLicenseSql, connection);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);

        // With no licence row at all, the caller gets a Trial status capped at 5 targets.
        if (!await reader.ReadAsync(cancellationToken))
        {
            return new LicenseStatus
            {
                LicenseType = "Trial",
                StatusText = "Trial",
                MaxTargets = 5
            };
        }

        return new LicenseStatus
        {
            LicenseKey = GetString(reader, "LicenseKey"),
            LicenseType = GetString(reader, "LicenseType") ?? "Trial",
            CustomerName = GetString(reader, "CustomerName"),
            ActivatedOn = GetDateTimeOrNull(reader, "ActivatedOn"),
            ExpirationDate = GetDateTimeOrNull(reader, "ExpirationDate"),
            MaxTargets = GetInt(reader, "MaxTargets"),
            IsExpired = GetBool(reader, "IsExpired"),
            DaysRemaining = GetInt(reader, "DaysRemaining"),
            IsActive = GetBool(reader, "IsActive"),
            StatusText = GetString(reader, "StatusText") ?? "Unknown",
            ActiveTargetCount = GetInt(reader, "ActiveTargetCount")
        };
    }

    /// <summary>
    /// Periodically re-asserts that an activated license is still valid with the
    /// licensing API. Throttled to at most once every 24 hours via
    /// dbo.License.LastValidationUtc. If the API rejects the license or returns an
    /// unreadable response, the local License row is reverted to the trial state.
    /// Network failures are tolerated so that machines that are temporarily
    /// offline do not lose their license.
    /// </summary>
    private async Task RevalidateActivatedLicenseIfDueAsync(SqlConnection connection, CancellationToken cancellationToken)
    {
        // Reads the same newest row that GetLicenseStatusAsync reports, with LicenseType resolved
        // the same way, so the Trial check below matches the displayed type.
        const string readSql = @"
SELECT TOP (1)
    LicenseKey,
    LicenseType = ISNULL(LicenseType, CASE WHEN IsTrial = 1 THEN N'Trial' ELSE N'Professional' END),
    InstallId,
    LastValidationUtc
FROM dbo.License
ORDER BY LicenseId DESC;";

        string? licenseKey;
        string? licenseType;
        string? installId;
        DateTime? lastValidationUtc;

        await using (var readCmd = new SqlCommand(readSql, connection))
        await using (var rdr = await readCmd.ExecuteReaderAsync(cancellationToken))
        {
            if (!await rdr.ReadAsync(cancellationToken))
            {
                return;
            }

            licenseKey = GetString(rdr, "LicenseKey");
            licenseType = GetString(rdr, "LicenseType");
            installId = GetString(rdr, "InstallId");
            lastValidationUtc = GetDateTimeOrNull(rdr, "LastValidationUtc");
        }

        // The Trial comparison ignores case, so a stored type of "trial" is also skipped.
        if (string.IsNullOrWhiteSpace(licenseKey) ||
            string.Equals(licenseType, "Trial", StringComparison.OrdinalIgnoreCase) ||
            string.IsNullOrWhiteSpace(installId))
        {
            // Trial installs and rows missing key/install identifiers have
            // nothing to revalidate.
            return;
        }

        // Skip if validation already ran within the last 24 hours.
        if (lastValidationUtc is not null && lastValidationUtc.Value > DateTime.UtcNow.AddHours(-24))
        {
            // Both sides are UTC because LastValidationUtc is written with SYSUTCDATETIME().
            // Example: last validated yesterday at 10:00 UTC, so a call at 09:00 is skipped and a
            // call at 10:01 revalidates. A NULL value always revalidates.
            return;
        }

        var apiRequest = new LicenseValidationRequest
        {
            LicenseKey = licenseKey.Trim(),
            InstallId = installId.Trim(),
            MachineFingerprint = GetMachineFingerprint()
        };

        try
        {
            var client = _httpClientFactory.CreateClient();
            // TrimEnd plus one slash leaves exactly one trailing slash, so the relative path below
            // is appended to the whole base path instead of replacing its last segment.
            client.BaseAddress = new Uri(_licensingApiBaseUrl.TrimEnd('/') + "/");
            client.Timeout = TimeSpan.FromSeconds(30);

            using var response = await client.PostAsJsonAsync("api/license/validate", apiRequest, cancellationToken);

            LicenseValidationResponse? apiResponse;
            try
            {
                // An unreadable JSON body counts as a rejection: apiResponse becomes null and the
                // flow falls through to the downgrade.
                apiResponse = await response.Content.ReadFromJsonAsync<LicenseValidationResponse>(cancellationToken);
            }
            catch (JsonException)
            {
                apiResponse = null;
            }

            // All four conditions must hold; a non-success status code, or any one flag off, drops
            // out of the try block to DowngradeToTrialAsync.
            if (response.IsSuccessStatusCode
                && apiResponse is { IsValid: true, IsActive: true, IsExpired: false })
            {
                // Only a successful validation moves LastValidationUtc forward, so after a network
                // failure the check runs again on the next call.
                await MarkLicenseValidatedAsync(connection, cancellationToken);
                return;
            }
        }
        catch (HttpRequestException)
        {
            // API unreachable - tolerate and keep the existing license.
            return;
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // This filter catches only HttpClient timeouts, which count as offline. If the
            // caller's own token was cancelled, the exception propagates instead.
            return;
        }

        // Reached only when the API answered and the answer was not a valid, active, unexpired
        // licence.
        await DowngradeToTrialAsync(connection, cancellationToken);
    }

    /// <summary>
    /// Updates the row with the highest LicenseId, the same row the revalidation read.
    /// </summary>
    private static async Task MarkLicenseValidatedAsync(SqlConnection connection, CancellationToken cancellationToken)
    {
        const string sql = @"
UPDATE dbo.License
SET LastValidationUtc = SYSUTCDATETIME()
WHERE LicenseId = (SELECT TOP (1) LicenseId FROM dbo.License ORDER BY LicenseId DESC);";

        await using var cmd = new SqlCommand(sql, connection);
        await cmd.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Surrounding whitespace and letter case do not count as differences.
    /// </summary>
    private static bool FingerprintsMatch(string storedFingerprint, string machineFingerprint) =>
        string.Equals(storedFingerprint.Trim(), machineFingerprint.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Shows only the first and last four characters of a fingerprint.
    /// </summary>
    private static string MaskFingerprint(string fingerprint) =>
        fingerprint.Length <= 8 ? new string('*', fingerprint.Length) : $"{fingerprint[..4]}...{fingerprint[^4..]}";

    /// <summary>
    /// Setup runs before the read so the License table and its trial row exist. A missing row still
    /// returns an unregistered default.
    /// </summary>
    public async Task<TrialRegistrationInfo> GetTrialRegistrationInfoAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = new SqlConnection(_connectionString);
        await connection.OpenAsync(cancellationToken);

        await EnsureLicenseSchemaAndTrialAsync(connection, cancellationToken);

        const string sql = @"
SELECT TOP (1)
    TrialContactName,
    TrialCompany,
    TrialEmail,
    TrialRegisteredOn
FROM dbo.License
ORDER BY LicenseId DESC;";

        await using var command = new SqlCommand(sql, connection);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);

        if (!await reader.ReadAsync(cancellationToken))
        {
            return new TrialRegistrationInfo();
        }

        var email = GetString(reader, "TrialEmail");
        var registeredOn = GetDateTimeOrNull(reader, "TrialRegisteredOn");

        // A registration counts only when both a non-blank email and a registration date are
        // stored; either one alone leaves IsRegistered false.
        return new TrialRegistrationInfo
        {
            IsRegistered = !string.IsNullOrWhiteSpace(email) && registeredOn.HasValue,
            ContactName = GetString(reader, "TrialContactName"),
            CompanyName = GetString(reader, "TrialCompany"),
            EmailAddress = email,
            RegisteredOn = registeredOn
        };
    }
}
