/*
 * Reads and writes monitored target endpoints with Dapper. Every call opens its own SqlConnection
 * from a connection string resolved at call time. Reads are a plain query on
 * config.TargetEndpoint. Writes are validated and trimmed in code, then handed to the
 * admin.usp_UpsertTargetEndpoint stored procedure.
 */
using SelleRia.Console.Models;
using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;

namespace SelleRia.Console.Services;

public sealed class SqlTargetRepository : ITargetRepository
{
    private readonly IConfiguration _configuration;

    public SqlTargetRepository(IConfiguration configuration)
    {
        _configuration = configuration;
    }

    /// <summary>
    /// Resolved on each access by trying three names in turn. For example, with only NetBaselineDb
    /// set that string is used, and with none set the first database call throws before any
    /// connection is created.
    /// </summary>
    private string ConnectionString =>
        _configuration.GetConnectionString("DefaultConnection")
        ?? _configuration.GetConnectionString("NetBaselineDb")
        ?? _configuration.GetConnectionString("SelleRia")
        ?? throw new InvalidOperationException("No SQL connection string is configured. Add ConnectionStrings:DefaultConnection or ConnectionStrings:NetBaselineDb in appsettings.json.");

    public async Task<IReadOnlyList<TargetEndpoint>> GetTargetsAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = new SqlConnection(ConnectionString);

        // IsActive DESC lists active targets (bit 1) before inactive ones, and each group is
        // sorted by name, host, then port.
        const string sql = """
            SELECT TargetEndpointId, TargetName, HostName, PortNumber, TargetRole, IsActive, CreatedUtc, UpdatedUtc
            FROM config.TargetEndpoint
            ORDER BY IsActive DESC, TargetName, HostName, PortNumber;
            """;

        var targets = await connection.QueryAsync<TargetEndpoint>(new CommandDefinition(sql, cancellationToken: cancellationToken));
        // Copied into a list to match the read-only list return type.
        return targets.ToList();
    }

    public async Task UpsertTargetAsync(
        string targetName,
        string hostName,
        int portNumber,
        string? targetRole,
        bool isActive,
        CancellationToken cancellationToken = default)
    {
        // Validation runs before a connection is created, so invalid input never reaches the
        // database.
        ValidateTargetFields(targetName, hostName, portNumber);

        await using var connection = new SqlConnection(ConnectionString);

        const string sql = "admin.usp_UpsertTargetEndpoint";
        // Values are trimmed to match the trimmed lengths validated below. A blank or
        // whitespace-only role is sent as NULL rather than an empty string.
        var parameters = new
        {
            TargetName = targetName.Trim(),
            HostName = hostName.Trim(),
            PortNumber = portNumber,
            TargetRole = string.IsNullOrWhiteSpace(targetRole) ? null : targetRole.Trim(),
            IsActive = isActive
        };

        await connection.ExecuteAsync(new CommandDefinition(sql, parameters, commandType: System.Data.CommandType.StoredProcedure, cancellationToken: cancellationToken));
    }

    private static void ValidateTargetFields(string targetName, string hostName, int portNumber)
    {
        if (string.IsNullOrWhiteSpace(targetName))
            throw new InvalidOperationException("Target name is required.");

        // Lengths are measured after trimming, so " web01 " counts as 5 characters.
        if (targetName.Trim().Length > 128)
            throw new InvalidOperationException("Target name must be 128 characters or fewer.");

        if (string.IsNullOrWhiteSpace(hostName))
            throw new InvalidOperationException("Host name or IP address is required.");

        if (hostName.Trim().Length > 255)
            throw new InvalidOperationException("Host name must be 255 characters or fewer.");

        // Accepts the TCP port range; 0 and 65536 are both rejected.
        if (portNumber is < 1 or > 65535)
            throw new InvalidOperationException("Port number must be between 1 and 65535.");
    }
}
