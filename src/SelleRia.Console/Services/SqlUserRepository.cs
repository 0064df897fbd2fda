/*
 * Stores console users in dbo.AppUser and handles sign-in, listing, creation and edits with
 * Dapper, each method opening its own SqlConnection. Passwords are only written through
 * PasswordHasher.HashPassword and only checked through PasswordHasher.VerifyPassword. The hash is
 * read during login alone and no method returns it. Roles are collapsed to Admin or Viewer before
 * storage. Updates run in a transaction that refuses to leave the table without an active Admin.
 */
using SelleRia.Console.Models;
using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;

namespace SelleRia.Console.Services;

public sealed class SqlUserRepository : IUserRepository
{
    private readonly IConfiguration _configuration;

    public SqlUserRepository(IConfiguration configuration)
    {
        _configuration = configuration;
    }

    /// <summary>
    /// Accepts the same names as the target repository; the first name that is present wins.
    /// </summary>
    private string ConnectionString =>
        _configuration.GetConnectionString("DefaultConnection")
        ?? _configuration.GetConnectionString("NetBaselineDb")
        ?? _configuration.GetConnectionString("SelleRia")
        ?? throw new InvalidOperationException("No SQL connection string is configured. Add ConnectionStrings:DefaultConnection in appsettings.json.");

    /// <summary>
    /// Returns null alike for blank input, an unknown name, an inactive account or a wrong
    /// password, so callers cannot tell which check failed.
    /// </summary>
    public async Task<AppUser?> ValidateLoginAsync(string userName, string password, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(userName) || string.IsNullOrWhiteSpace(password))
            return null;

        // The connection is not opened explicitly; Dapper opens and closes it around each command.
        await using var connection = new SqlConnection(ConnectionString);

        const string sql = """
            SELECT AppUserId, UserName, DisplayName, PasswordHash, RoleName, IsActive, CreatedAtUtc, CreatedBy, UpdatedAtUtc, UpdatedBy, LastLoginAtUtc
              FROM dbo.AppUser
              WHERE UserName = @UserName;
            """;

        // Yields null when no row matches and throws if more than one row has the user name; the
        // name is trimmed here as it is trimmed on creation.
        var row = await connection.QuerySingleOrDefaultAsync<LoginRow>(
            new CommandDefinition(sql, new { UserName = userName.Trim() }, cancellationToken: cancellationToken));

        // The active flag is checked before the password, so short-circuiting means an inactive
        // account never has its hash verified.
        if (row is null || !row.IsActive || !PasswordHasher.VerifyPassword(password, row.PasswordHash))
            return null;

        const string updateSql = """
            UPDATE dbo.AppUser
              SET LastLoginAtUtc = SYSUTCDATETIME()
              WHERE AppUserId = @AppUserId;
            """;

        // The login timestamp is written only after every check has passed.
        await connection.ExecuteAsync(new CommandDefinition(updateSql, new { AppUserId = row.AppUserId }, cancellationToken: cancellationToken));

        // The hash is left out of the result. LastLoginAtUtc uses the application clock, so it can
        // differ slightly from the SYSUTCDATETIME value stored.
        return new AppUser
        {
            AppUserId = row.AppUserId,
            UserName = row.UserName,
            DisplayName = row.DisplayName,
            RoleName = row.RoleName,
            IsActive = row.IsActive,
            CreatedAtUtc = row.CreatedAtUtc,
            CreatedBy = row.CreatedBy,
            UpdatedAtUtc = row.UpdatedAtUtc,
            UpdatedBy = row.UpdatedBy,
            LastLoginAtUtc = DateTime.UtcNow
        };
    }

    public async Task<IReadOnlyList<AppUser>> GetUsersAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = new SqlConnection(ConnectionString);

        // No PasswordHash column is selected for listings.
        const string sql = """
            SELECT AppUserId, UserName, DisplayName, RoleName, IsActive, CreatedAtUtc, CreatedBy, UpdatedAtUtc, UpdatedBy, LastLoginAtUtc
              FROM dbo.AppUser
              ORDER BY IsActive DESC, UserName;
            """;

        var users = await connection.QueryAsync<AppUser>(new CommandDefinition(sql, cancellationToken: cancellationToken));
        return users.ToList();
    }

    public async Task CreateUserAsync(
        string userName,
        string displayName,
        string password,
        string roleName,
        bool isActive,
        string createdBy,
        CancellationToken cancellationToken = default)
    {
        // Fails before any database work if the user name, display name or password is blank, or
        // if the password has fewer than 10 characters.
        ValidateUserFields(userName, displayName, password, requirePassword: true);

        await using var connection = new SqlConnection(ConnectionString);

        const string sql = """
            INSERT INTO dbo.AppUser (UserName, DisplayName, PasswordHash, RoleName, IsActive, CreatedBy)
              VALUES (@UserName, @DisplayName, @PasswordHash, @RoleName, @IsActive, @CreatedBy);
            """;

        // User name and display name are trimmed, the password is hashed exactly as given, and
        // CreatedBy is stored untrimmed.
        var parameters = new
        {
            UserName = userName.Trim(),
            DisplayName = displayName.Trim(),
            PasswordHash = PasswordHasher.HashPassword(password),
            RoleName = NormalizeRole(roleName),
            IsActive = isActive,
            CreatedBy = createdBy
        };

        await connection.ExecuteAsync(new CommandDefinition(sql, parameters, cancellationToken: cancellationToken));
    }

    public async Task UpdateUserAsync(
        int appUserId,
        string displayName,
        string roleName,
        bool isActive,
        string? newPassword,
        string updatedBy,
        CancellationToken cancellationToken = default)
    {
        // The user name is never changed here; only the display name, role, active flag and
        // optionally the password are updated.
        if (appUserId <= 0)
            throw new InvalidOperationException("Invalid user selected.");

        if (string.IsNullOrWhiteSpace(displayName))
            throw new InvalidOperationException("Display name is required.");

        // A null or blank newPassword skips this check and later keeps the stored hash; a
        // non-blank one needs at least 10 characters, spaces included.
        if (!string.IsNullOrWhiteSpace(newPassword) && newPassword.Length < 10)
            throw new InvalidOperationException("New password must be at least 10 characters.");

        await using var connection = new SqlConnection(ConnectionString);
        // Opened explicitly because the transaction needs an open connection; the read, the admin
        // check and the update all run on it.
        await connection.OpenAsync(cancellationToken);

        // If any later step throws, the transaction is disposed without a commit and its changes
        // are rolled back.
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);

        const string getSql = """
            SELECT AppUserId, UserName, DisplayName, RoleName, IsActive, CreatedAtUtc, CreatedBy, UpdatedAtUtc, UpdatedBy, LastLoginAtUtc
              FROM dbo.AppUser
              WHERE AppUserId = @AppUserId;
            """;

        var existing = await connection.QuerySingleOrDefaultAsync<AppUser>(
            new CommandDefinition(getSql, new { AppUserId = appUserId }, transaction: transaction, cancellationToken: cancellationToken));

        // An unknown id raises an error instead of silently updating zero rows.
        if (existing is null)
            throw new InvalidOperationException("User was not found.");

        var normalizedRole = NormalizeRole(roleName);
        // True only when the stored user is an active Admin and the update either deactivates it
        // or gives it a role that normalizes to Viewer.
        var removingLastAdmin = existing.IsActive
            && string.Equals(existing.RoleName, "Admin", StringComparison.OrdinalIgnoreCase)
            && (!isActive || !string.Equals(normalizedRole, "Admin", StringComparison.OrdinalIgnoreCase));

        if (removingLastAdmin)
        {
            const string countSql = "SELECT COUNT(*) FROM dbo.AppUser WHERE IsActive = 1 AND RoleName = N'Admin';";
            var activeAdmins = await connection.ExecuteScalarAsync<int>(
                new CommandDefinition(countSql, transaction: transaction, cancellationToken: cancellationToken));

            // The count includes the user being edited, so 1 means it is the only active Admin.
            // With two active Admins one can be demoted; with one the call fails and nothing is
            // written.
            if (activeAdmins <= 1)
                throw new InvalidOperationException("At least one active Admin user is required.");
        }

        // The two statements differ only in whether PasswordHash is set, so a blank password never
        // overwrites the stored hash.
        if (string.IsNullOrWhiteSpace(newPassword))
        {
            const string sql = """
                UPDATE dbo.AppUser
                  SET DisplayName = @DisplayName,
                      RoleName = @RoleName,
                      IsActive = @IsActive,
                      UpdatedAtUtc = SYSUTCDATETIME(),
                      UpdatedBy = @UpdatedBy
                  WHERE AppUserId = @AppUserId;
                """;

            await connection.ExecuteAsync(new CommandDefinition(
                sql,
                new
                {
                    AppUserId = appUserId,
                    DisplayName = displayName.Trim(),
                    RoleName = normalizedRole,
                    IsActive = isActive,
                    UpdatedBy = updatedBy
                },
                transaction: transaction,
                cancellationToken: cancellationToken));
        }
        else
        {
            const string sql = """
                UPDATE dbo.AppUser
                  SET DisplayName = @DisplayName,
                      RoleName = @RoleName,
                      IsActive = @IsActive,
                      PasswordHash = @PasswordHash,
                      UpdatedAtUtc = SYSUTCDATETIME(),
                      UpdatedBy = @UpdatedBy
                  WHERE AppUserId = @AppUserId;
                """;

            await connection.ExecuteAsync(new CommandDefinition(
                sql,
                new
                {
                    AppUserId = appUserId,
                    DisplayName = displayName.Trim(),
                    RoleName = normalizedRole,
                    IsActive = isActive,
                    PasswordHash = PasswordHasher.HashPassword(newPassword),
                    UpdatedBy = updatedBy
                },
                transaction: transaction,
                cancellationToken: cancellationToken));
        }

        // Nothing is saved until this commit.
        await transaction.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// Counts outside any transaction, using the same predicate as the check in UpdateUserAsync.
    /// </summary>
    public async Task<int> GetActiveAdminCountAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = new SqlConnection(ConnectionString);
        const string sql = "SELECT COUNT(*) FROM dbo.AppUser WHERE IsActive = 1 AND RoleName = N'Admin';";
        return await connection.ExecuteScalarAsync<int>(new CommandDefinition(sql, cancellationToken: cancellationToken));
    }

    /// <summary>
    /// Case-insensitive: "admin" or "ADMIN" becomes "Admin", and any other value, including null or
    /// empty, becomes "Viewer".
    /// </summary>
    private static string NormalizeRole(string roleName)
    {
        return string.Equals(roleName, "Admin", StringComparison.OrdinalIgnoreCase) ? "Admin" : "Viewer";
    }

    /// <summary>
    /// The password checks apply only when requirePassword is true, and the length counts raw
    /// characters, so surrounding spaces count.
    /// </summary>
    private static void ValidateUserFields(string userName, string displayName, string password, bool requirePassword)
    {
        if (string.IsNullOrWhiteSpace(userName))
            throw new InvalidOperationException("User name is required.");

        if (string.IsNullOrWhiteSpace(displayName))
            throw new InvalidOperationException("Display name is required.");

        if (requirePassword && string.IsNullOrWhiteSpace(password))
            throw new InvalidOperationException("Password is required.");

        if (requirePassword && password.Length < 10)
            throw new InvalidOperationException("Password must be at least 10 characters.");
    }

    /// <summary>
    /// Row shape used only by login: it carries PasswordHash for verification and never leaves this
    /// class.
    /// </summary>
    private sealed class LoginRow
    {
        public int AppUserId { get; set; }
        public string UserName { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public string PasswordHash { get; set; } = string.Empty;
        public string RoleName { get; set; } = string.Empty;
        public bool IsActive { get; set; }
        public DateTime CreatedAtUtc { get; set; }
        public string CreatedBy { get; set; } = string.Empty;
        public DateTime? UpdatedAtUtc { get; set; }
        public string? UpdatedBy { get; set; }
        public DateTime? LastLoginAtUtc { get; set; }
    }
}
