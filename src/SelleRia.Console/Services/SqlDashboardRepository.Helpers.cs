/*
 * Deletes agent update packages, keeps the newest dbo.License row (highest LicenseId) as the
 * single license record, derives a hashed machine fingerprint, and maps SqlDataReader rows into
 * dashboard models. The delete path first runs the idempotent agent-update schema script, so its
 * tables exist even on an older database. Both schema methods guard each change with COL_LENGTH or
 * OBJECT_ID, so they can run on every call. The license helpers and the request/response classes
 * share the InstallId and MachineFingerprint values. The row mappers rely on the small Get*
 * helpers at the end to turn DBNull into null, 0 or false.
 */
namespace SelleRia.Console.Services;

using Dapper;
using SelleRia.Console.Models;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Json;
using System.Text.Json;

public sealed partial class SqlDashboardRepository : IDashboardRepository
{
    /// <summary>
    /// Returns a success flag and a user-facing message instead of throwing for business-rule
    /// refusals. A package is deleted only when it exists, is inactive, and its Version appears in
    /// neither FromVersion nor ToVersion of any update history row.
    /// </summary>
    public async Task<(bool Success, string Message)> DeleteAgentUpdatePackageAsync(int agentUpdatePackageId, CancellationToken cancellationToken = default)
    {
        await using var connection = new SqlConnection(_connectionString);
        await connection.OpenAsync(cancellationToken);
        // The schema script runs before the first query because a database without
        // dbo.AgentUpdatePackage would otherwise fail on the SELECT.
        await EnsureAgentUpdateSchemaAsync(connection, cancellationToken);

        // Only Version and IsActive are needed here: IsActive gates the delete, and Version is
        // used for the history lookup and the messages.
        var package = await connection.QueryFirstOrDefaultAsync<AgentUpdatePackage>(
            @"SELECT TOP (1) AgentUpdatePackageId, Version, IsActive
FROM dbo.AgentUpdatePackage
WHERE AgentUpdatePackageId = @AgentUpdatePackageId;",
            new { AgentUpdatePackageId = agentUpdatePackageId });

        if (package == null)
        {
            return (false, "Agent update package was not found.");
        }

        // Active packages are refused before any history lookup, so deactivating one is a separate
        // step that must happen first.
        if (package.IsActive)
        {
            return (false, $"Package {package.Version} is active and cannot be deleted.");
        }

        // History rows refer to packages by version text, not by id, so the match is on Version. A
        // package "2.1.0" is blocked if any row moved from or to "2.1.0".
        var referenceCount = await connection.ExecuteScalarAsync<int>(
            @"SELECT COUNT(1)
FROM dbo.AgentUpdateHistory
WHERE FromVersion = @Version OR ToVersion = @Version;",
            new { package.Version });

        if (referenceCount > 0)
        {
            return (false, $"Package {package.Version} is referenced by update history and cannot be deleted.");
        }

        // IsActive = 0 is checked again in the DELETE itself. If the row was activated or removed
        // after the reads above, zero rows are affected and the failure message is returned
        // instead of the success message.
        var rowsAffected = await connection.ExecuteAsync(
            @"DELETE FROM dbo.AgentUpdatePackage
WHERE AgentUpdatePackageId = @AgentUpdatePackageId
  AND IsActive = 0;",
            new { AgentUpdatePackageId = agentUpdatePackageId });

        return rowsAffected > 0
            ? (true, $"Deleted Agent update package {package.Version}.")
            : (false, "Agent update package was not deleted.");
    }

    // ── License helpers ──────────────────────────────────────────────────────

    private static async Task DowngradeToTrialAsync(SqlConnection connection, CancellationToken cancellationToken)
    {
        // Resets the newest license row to a 30-day trial capped at 5 targets, starting from the
        // current UTC time. It clears the key, customer, activation time and fingerprint, but
        // keeps InstallId. On an empty table the subquery yields NULL, the WHERE matches nothing,
        // and no row is changed.
        await using var cmd = new SqlCommand(
            @"
UPDATE dbo.License
SET
    LicenseKey = NULL,
    LicenseType = N'Trial',
    CustomerName = NULL,
    ActivatedOn = NULL,
    IsTrial = 1,
    IsActive = 1,
    MaxTargets = 5,
    ExpirationDate = DATEADD(day, 30, SYSUTCDATETIME()),
    MachineFingerprint = NULL
WHERE LicenseId = (SELECT TOP (1) LicenseId FROM dbo.License ORDER BY LicenseId DESC);",
            connection);

        await cmd.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Returns the InstallId stored on the newest license row. If that value is missing or blank, a
    /// new GUID string is generated and written to that row.
    /// </summary>
    private static async Task<string> GetOrCreateInstallIdAsync(SqlConnection connection, CancellationToken cancellationToken)
    {
        await using var selectCommand = new SqlCommand(
            @"
SELECT TOP (1) InstallId
FROM dbo.License
ORDER BY LicenseId DESC;",
            connection);

        var existing = await selectCommand.ExecuteScalarAsync(cancellationToken);
        // ExecuteScalar gives null when the table has no rows and DBNull when the column is NULL.
        // Both cases, and a whitespace-only value, fall through to creating a new id.
        if (existing is object v && v is not DBNull && !string.IsNullOrWhiteSpace(v.ToString()))
            return v.ToString()!;

        var newInstallId = Guid.NewGuid().ToString();

        // The UPDATE runs only when a license row exists. With an empty table nothing is stored,
        // and the generated id is only returned to the caller.
        await using var updateCommand = new SqlCommand(
            @"
IF EXISTS (SELECT 1 FROM dbo.License)
BEGIN
    UPDATE dbo.License
    SET InstallId = @InstallId
    WHERE LicenseId = (SELECT TOP (1) LicenseId FROM dbo.License ORDER BY LicenseId DESC);
END",
            connection);

        updateCommand.Parameters.AddWithValue("@InstallId", newInstallId);
        await updateCommand.ExecuteNonQueryAsync(cancellationToken);

        return newInstallId;
    }

    /// <summary>
    /// Builds a stable, uppercase SHA-256 hex string (64 characters) that identifies this machine
    /// without exposing the raw identifiers.
    /// </summary>
    private static string GetMachineFingerprint()
    {
        var parts = new List<string>();

        // Registry values are read only on Windows; on any other OS the list stays empty and the
        // machine name is used.
        if (OperatingSystem.IsWindows())
        {
            parts.Add(ReadRegistryValue(@"SOFTWARE\Microsoft\Cryptography", "MachineGuid"));
            parts.Add(ReadRegistryValue(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductId"));
        }

        // The fallback to the machine name applies when both registry reads returned empty
        // strings, which ReadRegistryValue produces for missing keys or errors.
        if (parts.All(string.IsNullOrWhiteSpace))
        {
            parts.Add(Environment.MachineName);
        }

        // Blank parts are dropped before joining, so two values "A" and "B" hash as "A|B". If only
        // the second value is present, the input is just "B" with no leading separator.
        var raw = string.Join("|", parts.Where(p => !string.IsNullOrWhiteSpace(p)));

        using var sha = System.Security.Cryptography.SHA256.Create();
        var bytes = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(raw));
        return Convert.ToHexString(bytes);
    }

    /// <summary>
    /// Opens the subkey under HKEY_LOCAL_MACHINE. A missing key, a missing value or any exception
    /// yields an empty string, so callers never see null.
    /// </summary>
    private static string ReadRegistryValue(string subKey, string valueName)
    {
        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(subKey);
            return key?.GetValue(valueName)?.ToString() ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Request body for license activation. It carries both InstallId and InstallationId, which the
    /// caller fills. ProductCode defaults to "SelleRia" unless overwritten.
    /// </summary>
    private sealed class LicenseActivationRequest
    {
        public string LicenseKey { get; set; } = string.Empty;
        public string InstallId { get; set; } = string.Empty;
        public string InstallationId { get; set; } = string.Empty;
        public string ProductCode { get; set; } = "SelleRia";
        public string ProductVersion { get; set; } = string.Empty;
        public string MachineName { get; set; } = string.Empty;
        public string MachineFingerprint { get; set; } = string.Empty;
    }

    /// <summary>
    /// Activation reply. MaxTargets is a plain int, so it reads as 0 when the reply does not set
    /// it, while ExpirationDate stays null in that case.
    /// </summary>
    private sealed class LicenseActivationResponse
    {
        public bool Success { get; set; }
        public string? Message { get; set; }
        public string? LicenseKey { get; set; }
        public string? LicenseType { get; set; }
        public string? CustomerName { get; set; }
        public int MaxTargets { get; set; }
        public DateTime? ExpirationDate { get; set; }
    }

    /// <summary>
    /// Deactivation request, with the same identifying fields as the activation request.
    /// </summary>
    private sealed class LicenseDeactivationRequest
    {
        public string LicenseKey { get; set; } = string.Empty;
        public string InstallId { get; set; } = string.Empty;
        public string InstallationId { get; set; } = string.Empty;
        public string ProductCode { get; set; } = "SelleRia";
        public string ProductVersion { get; set; } = string.Empty;
        public string MachineName { get; set; } = string.Empty;
        public string MachineFingerprint { get; set; } = string.Empty;
    }

    /// <summary>
    /// Deactivation reply; only the success flag and an optional message are carried.
    /// </summary>
    private sealed class LicenseDeactivationResponse
    {
        public bool Success { get; set; }
        public string? Message { get; set; }
    }

    /// <summary>
    /// Validation request; it identifies the license by key, install id and machine fingerprint
    /// only.
    /// </summary>
    private sealed class LicenseValidationRequest
    {
        public string LicenseKey { get; set; } = string.Empty;
        public string InstallId { get; set; } = string.Empty;
        public string MachineFingerprint { get; set; } = string.Empty;
    }

    /// <summary>
    /// Validation reply. Success, IsActive, IsExpired and IsValid are separate flags that default
    /// to false when absent. MaxTargets defaults to 0.
    /// </summary>
    private sealed class LicenseValidationResponse
    {
        public bool Success { get; set; }
        public string? Message { get; set; }
        public bool IsActive { get; set; }
        public bool IsExpired { get; set; }
        public bool IsValid { get; set; }
        public string? LicenseType { get; set; }
        public int MaxTargets { get; set; }
        public string? CustomerName { get; set; }
        public DateTime? ExpirationDate { get; set; }
    }

    /// <summary>
    /// Trial registration request: contact details plus the same install and machine identifiers
    /// used by activation.
    /// </summary>
    private sealed class TrialRegistrationRequest
    {
        public string Name { get; set; } = string.Empty;
        public string Company { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        public string InstallId { get; set; } = string.Empty;
        public string MachineFingerprint { get; set; } = string.Empty;
        public string MachineName { get; set; } = string.Empty;
        public string ProductCode { get; set; } = "SelleRia";
        public string ProductVersion { get; set; } = string.Empty;
    }

    /// <summary>
    /// Trial registration reply. TrialRegistrationId is nullable, so a reply without an id
    /// deserializes to null rather than 0.
    /// </summary>
    private sealed class TrialRegistrationResponse
    {
        public bool Success { get; set; }
        public string? Message { get; set; }
        public int? TrialRegistrationId { get; set; }
    }

    /// <summary>
    /// Maps one incident row by column name. The casts on FirstDetectedUtc, LastDetectedUtc and
    /// AlertSent throw if those columns are NULL. The `as` casts give null both for DBNull and for
    /// a value of another CLR type. For Severity, Status, IncidentType, Title, Summary and
    /// Fingerprint, ToString on DBNull gives "", so a NULL Summary becomes an empty string, whereas
    /// a NULL TargetName becomes null.
    /// </summary>
    private static Incident ReadIncident(SqlDataReader reader) => new()
    {
        IncidentId = reader.GetInt64(reader.GetOrdinal("IncidentId")),
        TargetEndpointId = reader.GetInt32(reader.GetOrdinal("TargetEndpointId")),
        TargetName = reader["TargetName"] == DBNull.Value ? null : reader["TargetName"]?.ToString(),
        SnapshotRunId = reader["SnapshotRunId"] as long?,
        AgentName = reader["AgentName"] as string,
        AgentHost = reader["AgentHost"] as string,
        AgentLocation = reader["AgentLocation"] as string,
        Severity = reader["Severity"]?.ToString() ?? "",
        Status = reader["Status"]?.ToString() ?? "",
        IncidentType = reader["IncidentType"]?.ToString() ?? "",
        Title = reader["Title"]?.ToString() ?? "",
        Summary = reader["Summary"]?.ToString(),
        FirstDetectedUtc = (DateTime)reader["FirstDetectedUtc"],
        LastDetectedUtc = (DateTime)reader["LastDetectedUtc"],
        ResolvedUtc = reader["ResolvedUtc"] == DBNull.Value ? null : (DateTime?)reader["ResolvedUtc"],
        Fingerprint = reader["Fingerprint"]?.ToString() ?? "",
        AlertSent = (bool)reader["AlertSent"]
    };

    private static string GetProductVersion() =>
        typeof(SqlDashboardRepository).Assembly.GetName().Version?.ToString() ?? "1.2";

    /// <summary>
    /// Each step checks for the column or table first, so repeated runs change nothing.
    /// AutoUpdateEnabled is NOT NULL with a default of 0, so existing ServerProfile rows receive 0
    /// when the column is added.
    /// </summary>
    private static async Task EnsureAgentUpdateSchemaAsync(SqlConnection connection, CancellationToken cancellationToken)
    {
        await using var command = new SqlCommand(
            @"
IF COL_LENGTH('dbo.ServerProfile', 'AutoUpdateEnabled') IS NULL
    ALTER TABLE dbo.ServerProfile ADD AutoUpdateEnabled bit NOT NULL CONSTRAINT DF_ServerProfile_AutoUpdateEnabled DEFAULT (0);

IF COL_LENGTH('dbo.ServerProfile', 'DesiredAgentVersion') IS NULL
    ALTER TABLE dbo.ServerProfile ADD DesiredAgentVersion nvarchar(50) NULL;

IF COL_LENGTH('dbo.ServerProfile', 'LastUpdateCheckUtc') IS NULL
    ALTER TABLE dbo.ServerProfile ADD LastUpdateCheckUtc datetime2(0) NULL;

IF OBJECT_ID('dbo.AgentUpdatePackage', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.AgentUpdatePackage
    (
        AgentUpdatePackageId int IDENTITY(1,1) NOT NULL CONSTRAINT PK_AgentUpdatePackage PRIMARY KEY,
        Version nvarchar(50) NOT NULL,
        PackageUrl nvarchar(1000) NOT NULL,
        Sha256Hash nvarchar(128) NOT NULL,
        MinimumVersion nvarchar(50) NULL,
        IsRequired bit NOT NULL CONSTRAINT DF_AgentUpdatePackage_IsRequired DEFAULT (0),
        ReleaseNotes nvarchar(max) NULL,
        PublishedUtc datetime2(0) NOT NULL CONSTRAINT DF_AgentUpdatePackage_PublishedUtc DEFAULT (SYSUTCDATETIME()),
        IsActive bit NOT NULL CONSTRAINT DF_AgentUpdatePackage_IsActive DEFAULT (1)
    );
END;

IF OBJECT_ID('dbo.AgentUpdateHistory', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.AgentUpdateHistory
    (
        AgentUpdateHistoryId bigint IDENTITY(1,1) NOT NULL CONSTRAINT PK_AgentUpdateHistory PRIMARY KEY,
        ServerProfileId int NOT NULL,
        FromVersion nvarchar(50) NULL,
        ToVersion nvarchar(50) NULL,
        StartedUtc datetime2(0) NOT NULL CONSTRAINT DF_AgentUpdateHistory_StartedUtc DEFAULT (SYSUTCDATETIME()),
        CompletedUtc datetime2(0) NULL,
        Success bit NULL,
        ErrorMessage nvarchar(max) NULL
    );
END;",
            connection);

        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Adds the optional license columns if they are missing, then normalises the data. Trial rows
    /// with NULL or more than 5 MaxTargets are set to 5, for example 10 becomes 5 and 3 stays 3. A
    /// NULL LicenseType is filled as Trial or Professional from IsTrial. When the table is empty, a
    /// 30-day, 5-target trial row is seeded with a NEWID() InstallId, so GetOrCreateInstallIdAsync
    /// can find a stored id afterward.
    /// </summary>
    private static async Task EnsureLicenseSchemaAndTrialAsync(SqlConnection connection, CancellationToken cancellationToken)
    {
        await using var schemaCommand = new SqlCommand(
            @"
IF COL_LENGTH('dbo.License', 'LicenseType') IS NULL
    ALTER TABLE dbo.License ADD LicenseType nvarchar(50) NULL;

IF COL_LENGTH('dbo.License', 'CustomerName') IS NULL
    ALTER TABLE dbo.License ADD CustomerName nvarchar(200) NULL;

IF COL_LENGTH('dbo.License', 'ActivatedOn') IS NULL
    ALTER TABLE dbo.License ADD ActivatedOn datetime2(7) NULL;

IF COL_LENGTH('dbo.License', 'MachineFingerprint') IS NULL
    ALTER TABLE dbo.License ADD MachineFingerprint nvarchar(128) NULL;

IF COL_LENGTH('dbo.License', 'LastValidationUtc') IS NULL
    ALTER TABLE dbo.License ADD LastValidationUtc datetime2(7) NULL;

IF COL_LENGTH('dbo.License', 'TrialContactName') IS NULL
    ALTER TABLE dbo.License ADD TrialContactName nvarchar(200) NULL;

IF COL_LENGTH('dbo.License', 'TrialCompany') IS NULL
    ALTER TABLE dbo.License ADD TrialCompany nvarchar(200) NULL;

IF COL_LENGTH('dbo.License', 'TrialEmail') IS NULL
    ALTER TABLE dbo.License ADD TrialEmail nvarchar(320) NULL;

IF COL_LENGTH('dbo.License', 'TrialRegisteredOn') IS NULL
    ALTER TABLE dbo.License ADD TrialRegisteredOn datetime2(7) NULL;

UPDATE dbo.License
SET MaxTargets = 5
WHERE IsTrial = 1 AND (MaxTargets IS NULL OR MaxTargets > 5);

UPDATE dbo.License
SET LicenseType = CASE WHEN IsTrial = 1 THEN N'Trial' ELSE N'Professional' END
WHERE LicenseType IS NULL;

IF NOT EXISTS (SELECT 1 FROM dbo.License)
BEGIN
    INSERT INTO dbo.License
    (
        LicenseKey,
        InstallId,
        InstallDate,
        ExpirationDate,
        MaxTargets,
        IsTrial,
        IsActive,
        CreatedAt,
        LicenseType
    )
    VALUES
    (
        NULL,
        NEWID(),
        SYSUTCDATETIME(),
        DATEADD(day, 30, SYSUTCDATETIME()),
        5,
        1,
        1,
        SYSUTCDATETIME(),
        N'Trial'
    );
END;",
            connection);

        await schemaCommand.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Maps a check-history row through the null-tolerant helpers. NULL ids, counts and drift flags
    /// become 0 or false, and a NULL DashboardStatus becomes "Unknown".
    /// </summary>
    private static TargetCheckHistory ReadTargetCheckHistory(SqlDataReader reader) => new()
    {
        TargetEndpointId = GetInt(reader, "TargetEndpointId"),
        TargetName = GetString(reader, "TargetName"),
        ServerName = GetString(reader, "ServerName"),
        AgentName = GetString(reader, "AgentName"),
        AgentHost = GetString(reader, "AgentHost"),
        AgentLocation = GetString(reader, "AgentLocation"),
        SnapshotRunId = GetLongOrNull(reader, "SnapshotRunId"),
        StartedUtc = GetDateTimeOrNull(reader, "StartedUtc"),
        CompletedUtc = GetDateTimeOrNull(reader, "CompletedUtc"),
        LastCheckUtc = GetDateTimeOrNull(reader, "LastCheckUtc"),
        RunType = GetString(reader, "RunType"),
        OverallStatus = GetString(reader, "OverallStatus"),
        TcpSucceeded = GetBoolOrNull(reader, "TcpSucceeded"),
        RemoteAddress = GetString(reader, "RemoteAddress"),
        SourceAddress = GetString(reader, "SourceAddress"),
        LatencyMs = GetIntOrNull(reader, "LatencyMs"),
        ConnectivityError = GetString(reader, "ConnectivityError"),
        DnsStatus = GetString(reader, "DnsStatus"),
        ResolvedAddresses = GetString(reader, "ResolvedAddresses"),
        NextHop = GetString(reader, "NextHop"),
        DriftDetected = GetBool(reader, "DriftDetected"),
        DashboardStatus = GetString(reader, "DashboardStatus") ?? "Unknown"
    };

    /// <summary>
    /// Maps a drift-history row. Every text field may be null, and only TargetEndpointId falls back
    /// to 0.
    /// </summary>
    private static TargetDriftHistory ReadTargetDriftHistory(SqlDataReader reader) => new()
    {
        TargetEndpointId = GetInt(reader, "TargetEndpointId"),
        TargetName = GetString(reader, "TargetName"),
        ServerName = GetString(reader, "ServerName"),
        AgentName = GetString(reader, "AgentName"),
        AgentHost = GetString(reader, "AgentHost"),
        AgentLocation = GetString(reader, "AgentLocation"),
        SnapshotRunId = GetLongOrNull(reader, "SnapshotRunId"),
        DriftUtc = GetDateTimeOrNull(reader, "DriftUtc"),
        DiffCategory = GetString(reader, "DiffCategory"),
        Severity = GetString(reader, "Severity"),
        FieldName = GetString(reader, "FieldName"),
        BaselineValue = GetString(reader, "BaselineValue"),
        CurrentValue = GetString(reader, "CurrentValue"),
        DiffMessage = GetString(reader, "DiffMessage")
    };

    /// <summary>
    /// Maps the current-status row. It has the same fields as the check history plus target details
    /// and aggregate counts. DriftCount and FailureCount24h read as 0 when NULL.
    /// </summary>
    private static CurrentTargetStatus ReadCurrentTargetStatus(SqlDataReader reader) => new()
    {
        ServerName = GetString(reader, "ServerName"),
        AgentName = GetString(reader, "AgentName"),
        AgentHost = GetString(reader, "AgentHost"),
        AgentLocation = GetString(reader, "AgentLocation"),
        TargetEndpointId = GetInt(reader, "TargetEndpointId"),
        TargetName = GetString(reader, "TargetName"),
        HostName = GetString(reader, "HostName"),
        PortNumber = GetIntOrNull(reader, "PortNumber"),
        TargetRole = GetString(reader, "TargetRole"),
        SnapshotRunId = GetLongOrNull(reader, "SnapshotRunId"),
        StartedUtc = GetDateTimeOrNull(reader, "StartedUtc"),
        CompletedUtc = GetDateTimeOrNull(reader, "CompletedUtc"),
        LastCheckUtc = GetDateTimeOrNull(reader, "LastCheckUtc"),
        RunType = GetString(reader, "RunType"),
        OverallStatus = GetString(reader, "OverallStatus"),
        TcpSucceeded = GetBoolOrNull(reader, "TcpSucceeded"),
        RemoteAddress = GetString(reader, "RemoteAddress"),
        SourceAddress = GetString(reader, "SourceAddress"),
        LatencyMs = GetIntOrNull(reader, "LatencyMs"),
        ConnectivityError = GetString(reader, "ConnectivityError"),
        DnsStatus = GetString(reader, "DnsStatus"),
        ResolvedAddresses = GetString(reader, "ResolvedAddresses"),
        NextHop = GetString(reader, "NextHop"),
        DriftDetected = GetBool(reader, "DriftDetected"),
        DriftCount = GetInt(reader, "DriftCount"),
        LastDriftUtc = GetDateTimeOrNull(reader, "LastDriftUtc"),
        LastFailureUtc = GetDateTimeOrNull(reader, "LastFailureUtc"),
        FailureCount24h = GetInt(reader, "FailureCount24h"),
        DashboardStatus = GetString(reader, "DashboardStatus") ?? "Unknown"
    };

    /// <summary>
    /// Convert.ToString formats non-string columns with the current culture, so numbers and dates
    /// come back as text rather than raising an error.
    /// </summary>
    private static string? GetString(SqlDataReader reader, string name) => reader[name] is DBNull ? null : Convert.ToString(reader[name]);
    /// <summary>
    /// NULL reads as 0. Convert.ToInt32 widens smaller integer types and throws OverflowException
    /// for values outside the int range.
    /// </summary>
    private static int GetInt(SqlDataReader reader, string name) => reader[name] is DBNull ? 0 : Convert.ToInt32(reader[name]);
    private static int? GetIntOrNull(SqlDataReader reader, string name) => reader[name] is DBNull ? null : Convert.ToInt32(reader[name]);
    /// <summary>
    /// Accepts any integer column type; NULL stays null rather than 0.
    /// </summary>
    private static long? GetLongOrNull(SqlDataReader reader, string name) => reader[name] is DBNull ? null : Convert.ToInt64(reader[name]);
    /// <summary>
    /// A NULL date stays null; Convert.ToDateTime returns existing DateTime values unchanged.
    /// </summary>
    private static DateTime? GetDateTimeOrNull(SqlDataReader reader, string name) => reader[name] is DBNull ? null : Convert.ToDateTime(reader[name]);
    /// <summary>
    /// NULL reads as false, so the caller cannot tell a NULL from a stored 0.
    /// </summary>
    private static bool GetBool(SqlDataReader reader, string name) => reader[name] is not DBNull && Convert.ToBoolean(reader[name]);
    /// <summary>
    /// Used where NULL must stay distinct from false, for example when TcpSucceeded is unknown.
    /// </summary>
    private static bool? GetBoolOrNull(SqlDataReader reader, string name) => reader[name] is DBNull ? null : Convert.ToBoolean(reader[name]);
}
