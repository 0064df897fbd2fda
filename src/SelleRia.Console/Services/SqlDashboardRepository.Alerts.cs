using System.Globalization;
using Dapper;
using SelleRia.Console.Models;
using Microsoft.Data.SqlClient;

namespace SelleRia.Console.Services;

public sealed partial class SqlDashboardRepository
{
    /// <summary>
    /// Both wrappers bind the shared methods to this repository's own connection string.
    /// </summary>
    public Task<AlertConfiguration> GetAlertConfigurationAsync() => GetConfigurationAsync(_connectionString);

    public Task UpdateAlertConfigurationAsync(AlertConfiguration config) => SaveConfigurationAsync(_connectionString, config);

    /// <summary>
    /// Reads the first configuration row; with none, an unsaved default configuration comes back.
    /// </summary>
    public async Task<AlertConfiguration> GetConfigurationAsync(string connectionString)
    {
        await using var connection = new SqlConnection(connectionString);
        await connection.OpenAsync();

        const string sql = """
            SELECT TOP (1)
                   AlertConfigurationId, IsEnabled, SmtpHost, SmtpPort, UseSsl, FromAddress, FromDisplayName,
                   SmtpUsername, SmtpPassword, ServicePollIntervalSeconds, RetryIntervalMinutes, MaxRetryAttempts,
                   ReAlertIntervalMinutes, SuppressDuplicateMinutes, SendCritical, SendWarning, SendInfo,
                   QuietHoursEnabled, QuietHoursStart, QuietHoursEnd, TestRecipientAddress, CreatedUtc, UpdatedUtc
            FROM dbo.AlertConfiguration
            ORDER BY AlertConfigurationId;
            """;

        await using var command = new SqlCommand(sql, connection);
        await using var reader = await command.ExecuteReaderAsync();
        // With no stored row, the model's default values come back and nothing is written.
        if (!await reader.ReadAsync())
        {
            return new AlertConfiguration();
        }

        return new AlertConfiguration
        {
            AlertConfigurationId = GetInt(reader, "AlertConfigurationId"),
            IsEnabled = GetBool(reader, "IsEnabled"),
            SmtpHost = GetString(reader, "SmtpHost"),
            SmtpPort = GetInt(reader, "SmtpPort"),
            UseSsl = GetBool(reader, "UseSsl"),
            FromAddress = GetString(reader, "FromAddress"),
            FromDisplayName = GetString(reader, "FromDisplayName"),
            SmtpUsername = GetString(reader, "SmtpUsername"),
            SmtpPassword = GetString(reader, "SmtpPassword"),
            ServicePollIntervalSeconds = GetInt(reader, "ServicePollIntervalSeconds"),
            RetryIntervalMinutes = GetInt(reader, "RetryIntervalMinutes"),
            MaxRetryAttempts = GetInt(reader, "MaxRetryAttempts"),
            ReAlertIntervalMinutes = GetInt(reader, "ReAlertIntervalMinutes"),
            SuppressDuplicateMinutes = GetInt(reader, "SuppressDuplicateMinutes"),
            SendCritical = GetBool(reader, "SendCritical"),
            SendWarning = GetBool(reader, "SendWarning"),
            SendInfo = GetBool(reader, "SendInfo"),
            QuietHoursEnabled = GetBool(reader, "QuietHoursEnabled"),
            QuietHoursStart = ParseQuietHour(GetString(reader, "QuietHoursStart")),
            QuietHoursEnd = ParseQuietHour(GetString(reader, "QuietHoursEnd")),
            TestRecipientAddress = GetString(reader, "TestRecipientAddress"),
            CreatedUtc = GetDateTimeOrNull(reader, "CreatedUtc") ?? default,
            UpdatedUtc = GetDateTimeOrNull(reader, "UpdatedUtc") ?? default
        };
    }

    /// <summary>
    /// Updates the configuration row (there is one), or inserts it when the table is empty.
    /// </summary>
    public async Task SaveConfigurationAsync(string connectionString, AlertConfiguration config)
    {
        await using var connection = new SqlConnection(connectionString);
        await connection.OpenAsync();

        // The UPDATE has no WHERE, so it writes every row. Keeping the table at a single row keeps
        // reads and writes on the same configuration. CreatedUtc is not set here.
        const string sql = """
            IF EXISTS (SELECT 1 FROM dbo.AlertConfiguration)
            BEGIN
                UPDATE dbo.AlertConfiguration
                SET IsEnabled = @IsEnabled,
                    SmtpHost = @SmtpHost,
                    SmtpPort = @SmtpPort,
                    UseSsl = @UseSsl,
                    FromAddress = @FromAddress,
                    FromDisplayName = @FromDisplayName,
                    SmtpUsername = @SmtpUsername,
                    SmtpPassword = @SmtpPassword,
                    ServicePollIntervalSeconds = @ServicePollIntervalSeconds,
                    RetryIntervalMinutes = @RetryIntervalMinutes,
                    MaxRetryAttempts = @MaxRetryAttempts,
                    ReAlertIntervalMinutes = @ReAlertIntervalMinutes,
                    SuppressDuplicateMinutes = @SuppressDuplicateMinutes,
                    SendCritical = @SendCritical,
                    SendWarning = @SendWarning,
                    SendInfo = @SendInfo,
                    QuietHoursEnabled = @QuietHoursEnabled,
                    QuietHoursStart = @QuietHoursStart,
                    QuietHoursEnd = @QuietHoursEnd,
                    TestRecipientAddress = @TestRecipientAddress,
                    UpdatedUtc = SYSUTCDATETIME();
            END
            ELSE
            BEGIN
                INSERT INTO dbo.AlertConfiguration
                    (IsEnabled, SmtpHost, SmtpPort, UseSsl, FromAddress, FromDisplayName, SmtpUsername, SmtpPassword,
                     ServicePollIntervalSeconds, RetryIntervalMinutes, MaxRetryAttempts, ReAlertIntervalMinutes,
                     SuppressDuplicateMinutes, SendCritical, SendWarning, SendInfo, QuietHoursEnabled, QuietHoursStart,
                     QuietHoursEnd, TestRecipientAddress)
                VALUES
                    (@IsEnabled, @SmtpHost, @SmtpPort, @UseSsl, @FromAddress, @FromDisplayName, @SmtpUsername, @SmtpPassword,
                     @ServicePollIntervalSeconds, @RetryIntervalMinutes, @MaxRetryAttempts, @ReAlertIntervalMinutes,
                     @SuppressDuplicateMinutes, @SendCritical, @SendWarning, @SendInfo, @QuietHoursEnabled, @QuietHoursStart,
                     @QuietHoursEnd, @TestRecipientAddress);
            END;
            """;

        // Quiet hours are converted to hh:mm text; a null time is stored as NULL.
        await connection.ExecuteAsync(sql, new
        {
            config.IsEnabled,
            config.SmtpHost,
            config.SmtpPort,
            config.UseSsl,
            config.FromAddress,
            config.FromDisplayName,
            config.SmtpUsername,
            config.SmtpPassword,
            config.ServicePollIntervalSeconds,
            config.RetryIntervalMinutes,
            config.MaxRetryAttempts,
            config.ReAlertIntervalMinutes,
            config.SuppressDuplicateMinutes,
            config.SendCritical,
            config.SendWarning,
            config.SendInfo,
            config.QuietHoursEnabled,
            QuietHoursStart = FormatQuietHour(config.QuietHoursStart),
            QuietHoursEnd = FormatQuietHour(config.QuietHoursEnd),
            config.TestRecipientAddress
        });
    }

    public async Task<IReadOnlyList<AlertRecipient>> GetAlertRecipientsAsync()
    {
        await using var connection = new SqlConnection(_connectionString);
        await connection.OpenAsync();

        // Recipients with the same display name keep a stable order by id.
        var recipients = await connection.QueryAsync<AlertRecipient>("""
            SELECT AlertRecipientId, DisplayName, EmailAddress, IsEnabled, SendCritical, SendWarning, SendInfo, CreatedUtc
            FROM dbo.AlertRecipient
            ORDER BY DisplayName, AlertRecipientId;
            """);
        return recipients.ToList();
    }

    public async Task<AlertRecipient?> GetAlertRecipientAsync(int alertRecipientId)
    {
        await using var connection = new SqlConnection(_connectionString);
        await connection.OpenAsync();

        // Returns null when the id is unknown.
        return await connection.QueryFirstOrDefaultAsync<AlertRecipient>("""
            SELECT AlertRecipientId, DisplayName, EmailAddress, IsEnabled, SendCritical, SendWarning, SendInfo, CreatedUtc
            FROM dbo.AlertRecipient
            WHERE AlertRecipientId = @AlertRecipientId;
            """,
            new { AlertRecipientId = alertRecipientId });
    }

    public async Task<int> CreateAlertRecipientAsync(AlertRecipient recipient)
    {
        await using var connection = new SqlConnection(_connectionString);
        await connection.OpenAsync();

        // Returns the identity of the inserted recipient.
        return await connection.ExecuteScalarAsync<int>("""
            INSERT INTO dbo.AlertRecipient (DisplayName, EmailAddress, IsEnabled, SendCritical, SendWarning, SendInfo)
            VALUES (@DisplayName, @EmailAddress, @IsEnabled, @SendCritical, @SendWarning, @SendInfo);
            SELECT CAST(SCOPE_IDENTITY() AS int);
            """,
            new { recipient.DisplayName, recipient.EmailAddress, recipient.IsEnabled, recipient.SendCritical, recipient.SendWarning, recipient.SendInfo });
    }

    public async Task UpdateAlertRecipientAsync(AlertRecipient recipient)
    {
        await using var connection = new SqlConnection(_connectionString);
        await connection.OpenAsync();

        // An unknown AlertRecipientId updates no rows and raises no error.
        await connection.ExecuteAsync("""
            UPDATE dbo.AlertRecipient
            SET DisplayName = @DisplayName,
                EmailAddress = @EmailAddress,
                IsEnabled = @IsEnabled,
                SendCritical = @SendCritical,
                SendWarning = @SendWarning,
                SendInfo = @SendInfo
            WHERE AlertRecipientId = @AlertRecipientId;
            """,
            new { recipient.AlertRecipientId, recipient.DisplayName, recipient.EmailAddress, recipient.IsEnabled, recipient.SendCritical, recipient.SendWarning, recipient.SendInfo });
    }

    public async Task SetAlertRecipientEnabledAsync(int alertRecipientId, bool isEnabled)
    {
        await using var connection = new SqlConnection(_connectionString);
        await connection.OpenAsync();

        await connection.ExecuteAsync(
            "UPDATE dbo.AlertRecipient SET IsEnabled = @IsEnabled WHERE AlertRecipientId = @AlertRecipientId;",
            new { AlertRecipientId = alertRecipientId, IsEnabled = isEnabled });
    }

    /// <summary>
    /// Quiet hours are stored as hh:mm text; blank or unreadable text reads as no time.
    /// </summary>
    private static TimeSpan? ParseQuietHour(string? value) =>
        TimeSpan.TryParse(value, CultureInfo.InvariantCulture, out var time) ? time : null;

    /// <summary>
    /// The hh format keeps only the hours part: 22:30 gives "22:30", and 1 day 02:00 gives "02:00".
    /// </summary>
    private static string? FormatQuietHour(TimeSpan? value) =>
        value?.ToString(@"hh\:mm", CultureInfo.InvariantCulture);
}
