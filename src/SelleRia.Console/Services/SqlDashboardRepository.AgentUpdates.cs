using Dapper;
using SelleRia.Console.Models;
using Microsoft.Data.SqlClient;

namespace SelleRia.Console.Services;

public sealed partial class SqlDashboardRepository
{
    /// <summary>
    /// The list query and the active-package query share this column list, so both map onto the
    /// same AgentUpdatePackage shape.
    /// </summary>
    private const string AgentUpdatePackageColumns =
        "AgentUpdatePackageId, Version, PackageUrl, Sha256Hash, MinimumVersion, IsRequired, ReleaseNotes, PublishedUtc, IsActive";

    /// <summary>
    /// LatestAvailableVersion is the active package's version; UpdateAvailable is set when an agent's
    /// version does not match it, trimmed and ignoring case, as the AgentUpdates page compares them.
    /// </summary>
    public async Task<IReadOnlyList<AgentInventoryItem>> GetAgentInventoryAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = new SqlConnection(_connectionString);
        await connection.OpenAsync(cancellationToken);
        // Every method runs this before its queries so older databases gain the update columns and
        // tables. The script only adds what is missing, so repeating it is harmless.
        await EnsureAgentUpdateSchemaAsync(connection, cancellationToken);

        var agents = (await connection.QueryAsync<AgentInventoryItem>(new CommandDefinition("""
            SELECT ServerProfileId, ServerName, DomainName, Fqdn, EnvironmentName, AgentKey, AgentVersion, IsActive,
                   CreatedUtc, LastSeenUtc, AutoUpdateEnabled, DesiredAgentVersion, LastUpdateCheckUtc
            FROM dbo.ServerProfile
            ORDER BY ServerName, ServerProfileId;
            """, cancellationToken: cancellationToken))).ToList();

        // This is null when no package is active; UpdateAvailable then stays false for every
        // agent.
        var latestVersion = (await QueryActiveAgentUpdatePackageAsync(connection, cancellationToken))?.Version;
        foreach (var agent in agents)
        {
            agent.LatestAvailableVersion = latestVersion;
            // With latest "1.4.0", an agent reporting " 1.4.0 " matches and gets no update. An
            // agent with a blank version never matches, so it is flagged.
            agent.UpdateAvailable = !string.IsNullOrWhiteSpace(latestVersion) && !AgentVersionsMatch(agent.AgentVersion, latestVersion);
        }

        return agents;
    }

    public async Task<IReadOnlyList<AgentUpdatePackage>> GetAgentUpdatePackagesAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = new SqlConnection(_connectionString);
        await connection.OpenAsync(cancellationToken);
        await EnsureAgentUpdateSchemaAsync(connection, cancellationToken);

        // Newest first; packages published in the same second are ordered by id.
        var packages = await connection.QueryAsync<AgentUpdatePackage>(new CommandDefinition($"""
            SELECT {AgentUpdatePackageColumns}
            FROM dbo.AgentUpdatePackage
            ORDER BY PublishedUtc DESC, AgentUpdatePackageId DESC;
            """, cancellationToken: cancellationToken));
        return packages.ToList();
    }

    public async Task<AgentUpdatePackage?> GetActiveAgentUpdatePackageAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = new SqlConnection(_connectionString);
        await connection.OpenAsync(cancellationToken);
        await EnsureAgentUpdateSchemaAsync(connection, cancellationToken);

        return await QueryActiveAgentUpdatePackageAsync(connection, cancellationToken);
    }

    /// <summary>
    /// Offers the active package (an empty response when there is none) and stamps the asking
    /// profile's LastUpdateCheckUtc. The agent compares the version itself, so currentVersion does
    /// not change the answer.
    /// </summary>
    public async Task<AgentUpdateLatestResponse> GetLatestAgentUpdateForDiscoveryAsync(
        int? serverProfileId = null,
        string? currentVersion = null,
        CancellationToken cancellationToken = default)
    {
        await using var connection = new SqlConnection(_connectionString);
        await connection.OpenAsync(cancellationToken);
        await EnsureAgentUpdateSchemaAsync(connection, cancellationToken);

        // The stamp is written only when a profile id is given. An unknown id updates zero rows
        // without error.
        if (serverProfileId.HasValue)
        {
            await connection.ExecuteAsync(new CommandDefinition(
                "UPDATE dbo.ServerProfile SET LastUpdateCheckUtc = SYSUTCDATETIME() WHERE ServerProfileId = @ServerProfileId;",
                new { ServerProfileId = serverProfileId.Value },
                cancellationToken: cancellationToken));
        }

        var package = await QueryActiveAgentUpdatePackageAsync(connection, cancellationToken);
        if (package is null)
        {
            // No active package exists, so the response carries its default field values.
            return new AgentUpdateLatestResponse();
        }

        return new AgentUpdateLatestResponse
        {
            Version = package.Version,
            PackageUrl = package.PackageUrl,
            Sha256 = package.Sha256Hash,
            Required = package.IsRequired
        };
    }

    public async Task<IReadOnlyList<AgentUpdateHistory>> GetAgentUpdateHistoryAsync(
        int? serverProfileId = null,
        int take = 100,
        CancellationToken cancellationToken = default)
    {
        await using var connection = new SqlConnection(_connectionString);
        await connection.OpenAsync(cancellationToken);
        await EnsureAgentUpdateSchemaAsync(connection, cancellationToken);

        // Take feeds TOP. A null profile id returns history for all profiles. The LEFT JOIN keeps
        // rows whose profile is gone, with a null ServerName.
        var history = await connection.QueryAsync<AgentUpdateHistory>(new CommandDefinition("""
            SELECT TOP (@Take)
                   h.AgentUpdateHistoryId,
                   h.ServerProfileId,
                   sp.ServerName,
                   h.FromVersion,
                   h.ToVersion,
                   h.StartedUtc,
                   h.CompletedUtc,
                   h.Success,
                   h.ErrorMessage
            FROM dbo.AgentUpdateHistory h
            LEFT JOIN dbo.ServerProfile sp
                   ON sp.ServerProfileId = h.ServerProfileId
            WHERE (@ServerProfileId IS NULL OR h.ServerProfileId = @ServerProfileId)
            ORDER BY h.StartedUtc DESC, h.AgentUpdateHistoryId DESC;
            """,
            new { Take = take, ServerProfileId = serverProfileId },
            cancellationToken: cancellationToken));
        return history.ToList();
    }

    /// <summary>
    /// Returns the new row id for CompleteAgentUpdateHistoryAsync. Until that call, CompletedUtc
    /// and Success stay NULL.
    /// </summary>
    public async Task<long> StartAgentUpdateHistoryAsync(int serverProfileId, string? fromVersion, string toVersion, CancellationToken cancellationToken = default)
    {
        await using var connection = new SqlConnection(_connectionString);
        await connection.OpenAsync(cancellationToken);
        await EnsureAgentUpdateSchemaAsync(connection, cancellationToken);

        return await connection.ExecuteScalarAsync<long>(new CommandDefinition("""
            INSERT INTO dbo.AgentUpdateHistory (ServerProfileId, FromVersion, ToVersion, StartedUtc)
            VALUES (@ServerProfileId, @FromVersion, @ToVersion, SYSUTCDATETIME());
            SELECT CAST(SCOPE_IDENTITY() AS bigint);
            """,
            new { ServerProfileId = serverProfileId, FromVersion = fromVersion, ToVersion = toVersion },
            cancellationToken: cancellationToken));
    }

    public async Task CompleteAgentUpdateHistoryAsync(long agentUpdateHistoryId, bool success, string? errorMessage, CancellationToken cancellationToken = default)
    {
        await using var connection = new SqlConnection(_connectionString);
        await connection.OpenAsync(cancellationToken);
        await EnsureAgentUpdateSchemaAsync(connection, cancellationToken);

        // An unknown id updates nothing and raises no error.
        await connection.ExecuteAsync(new CommandDefinition("""
            UPDATE dbo.AgentUpdateHistory
            SET CompletedUtc = SYSUTCDATETIME(),
                Success = @Success,
                ErrorMessage = @ErrorMessage
            WHERE AgentUpdateHistoryId = @AgentUpdateHistoryId;
            """,
            new { AgentUpdateHistoryId = agentUpdateHistoryId, Success = success, ErrorMessage = errorMessage },
            cancellationToken: cancellationToken));
    }

    /// <summary>
    /// A blank desiredVersion is stored as NULL (no pinned version).
    /// </summary>
    public async Task SetAgentAutoUpdateAsync(int serverProfileId, bool enabled, string? desiredVersion, CancellationToken cancellationToken = default)
    {
        await using var connection = new SqlConnection(_connectionString);
        await connection.OpenAsync(cancellationToken);
        await EnsureAgentUpdateSchemaAsync(connection, cancellationToken);

        await connection.ExecuteAsync(new CommandDefinition("""
            UPDATE dbo.ServerProfile
            SET AutoUpdateEnabled = @Enabled,
                DesiredAgentVersion = @DesiredAgentVersion
            WHERE ServerProfileId = @ServerProfileId;
            """,
            new
            {
                ServerProfileId = serverProfileId,
                Enabled = enabled,
                DesiredAgentVersion = string.IsNullOrWhiteSpace(desiredVersion) ? null : desiredVersion.Trim()
            },
            cancellationToken: cancellationToken));
    }

    /// <summary>
    /// The new package becomes the one active package: the others are deactivated in the same
    /// transaction, so discovery offers the newest release and older packages become deletable
    /// (DeleteAgentUpdatePackageAsync refuses an active one).
    /// </summary>
    public async Task<int> PublishAgentUpdatePackageAsync(AgentUpdatePackage package, CancellationToken cancellationToken = default)
    {
        await using var connection = new SqlConnection(_connectionString);
        await connection.OpenAsync(cancellationToken);
        await EnsureAgentUpdateSchemaAsync(connection, cancellationToken);

        // Trim throws on a null Version, PackageUrl or Sha256Hash, so those three are required.
        // MinimumVersion and ReleaseNotes are stored as given. The scalar result is the new id
        // from the SELECT.
        return await connection.ExecuteScalarAsync<int>(new CommandDefinition("""
            SET NOCOUNT ON;
            BEGIN TRANSACTION;
            UPDATE dbo.AgentUpdatePackage SET IsActive = 0 WHERE IsActive = 1;
            INSERT INTO dbo.AgentUpdatePackage
                (Version, PackageUrl, Sha256Hash, MinimumVersion, IsRequired, ReleaseNotes, PublishedUtc, IsActive)
            VALUES
                (@Version, @PackageUrl, @Sha256Hash, @MinimumVersion, @IsRequired, @ReleaseNotes, SYSUTCDATETIME(), 1);
            SELECT CAST(SCOPE_IDENTITY() AS int);
            COMMIT TRANSACTION;
            """,
            new
            {
                Version = package.Version.Trim(),
                PackageUrl = package.PackageUrl.Trim(),
                Sha256Hash = package.Sha256Hash.Trim(),
                package.MinimumVersion,
                package.IsRequired,
                package.ReleaseNotes
            },
            cancellationToken: cancellationToken));
    }

    /// <summary>
    /// Blank never matches; otherwise surrounding spaces and letter case are ignored.
    /// </summary>
    private static bool AgentVersionsMatch(string? currentVersion, string? latestVersion) =>
        !string.IsNullOrWhiteSpace(currentVersion) &&
        !string.IsNullOrWhiteSpace(latestVersion) &&
        string.Equals(currentVersion.Trim(), latestVersion.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// If more than one row is active, the newest by PublishedUtc, then by id, wins.
    /// </summary>
    private static async Task<AgentUpdatePackage?> QueryActiveAgentUpdatePackageAsync(SqlConnection connection, CancellationToken cancellationToken) =>
        await connection.QueryFirstOrDefaultAsync<AgentUpdatePackage>(new CommandDefinition($"""
            SELECT TOP (1) {AgentUpdatePackageColumns}
            FROM dbo.AgentUpdatePackage
            WHERE IsActive = 1
            ORDER BY PublishedUtc DESC, AgentUpdatePackageId DESC;
            """, cancellationToken: cancellationToken));
}
