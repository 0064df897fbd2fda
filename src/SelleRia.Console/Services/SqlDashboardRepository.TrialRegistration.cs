/*
 * Registers a trial license by first validating the name and email, then opening a SQL connection,
 * ensuring the license schema and an install id exist, and posting the details to the licensing
 * API. Only after the server confirms success are the contact details and machine fingerprint
 * written to the newest License row. Validation failures, unreachable servers, timeouts and
 * rejected responses come back as false with a user-facing message. Database errors are not
 * caught.
 */
using System.Linq;
using System.Net.Http.Json;
using SelleRia.Console.Models;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;

namespace SelleRia.Console.Services;

public sealed partial class SqlDashboardRepository : IDashboardRepository
{
    public async Task<(bool Success, string Message)> RegisterTrialAsync(
        string name,
        string? company,
        string email,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return (false, "Please enter your name.");
        }

        if (string.IsNullOrWhiteSpace(email))
        {
            return (false, "Please enter your email address.");
        }

        // This is a minimal check: any value containing '@' passes, so "a@" is accepted. It runs
        // on the untrimmed input, so the 320-character limit counts surrounding spaces.
        if (!email.Contains('@') || email.Length > 320)
        {
            return (false, "Please enter a valid email address.");
        }

        await using var connection = new SqlConnection(_connectionString);
        await connection.OpenAsync(cancellationToken);

        await EnsureLicenseSchemaAndTrialAsync(connection, cancellationToken);
        var installId = await GetOrCreateInstallIdAsync(connection, cancellationToken);

        var machineFingerprint = GetMachineFingerprint();

        var trialRequest = new TrialRegistrationRequest
        {
            Name = name.Trim(),
            Company = company?.Trim() ?? string.Empty,
            Email = email.Trim(),
            InstallId = installId,
            MachineFingerprint = machineFingerprint,
            MachineName = Environment.MachineName,
            ProductCode = "SelleRia",
            ProductVersion = GetProductVersion()
        };

        try
        {
            using var httpClient = _httpClientFactory.CreateClient();
            // The base address must end in a slash so the relative path is appended to its last
            // segment. Without it, a base ending in "/lic" would lose "lic" when the path is
            // resolved.
            httpClient.BaseAddress = new Uri($"{_licensingApiBaseUrl.TrimEnd('/')}/");
            httpClient.Timeout = TimeSpan.FromSeconds(30);

            using var response = await httpClient.PostAsJsonAsync(
                "api/license/register-trial",
                trialRequest,
                cancellationToken);

            TrialRegistrationResponse? trialResult;

            // A body that is not JSON, such as an HTML error page, counts as no result, so the
            // HTTP status message below is used.
            try
            {
                trialResult = await response.Content.ReadFromJsonAsync<TrialRegistrationResponse>(cancellationToken);
            }
            catch (System.Text.Json.JsonException)
            {
                trialResult = null;
            }

            // The server's own message is preferred. The status code is reported only when no
            // message was parsed, so a 500 with an unreadable body yields "...Server returned HTTP
            // 500."
            if (!response.IsSuccessStatusCode || trialResult is null || !trialResult.Success)
            {
                return (false,
                    trialResult?.Message
                    ?? $"Trial registration failed. Server returned HTTP {(int)response.StatusCode}.");
            }
        }
        catch (HttpRequestException)
        {
            return (false, "Could not reach the SelleRia licensing server. Check internet connectivity and try again.");
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // The filter catches only the 30-second client timeout. A cancellation requested by
            // the caller is not caught and propagates.
            return (false, "The licensing server did not respond in time. Please try again.");
        }

        // The update targets only the row with the highest LicenseId. If the table has no rows,
        // nothing changes, but success is still returned. NULLIF stores an empty company as NULL.
        const string updateSql = """
UPDATE dbo.License
SET
    CustomerName = @ContactName,
    TrialContactName = @ContactName,
    TrialCompany = NULLIF(@CompanyName, N''),
    TrialEmail = @EmailAddress,
    TrialRegisteredOn = SYSUTCDATETIME(),
    MachineFingerprint = @MachineFingerprint
WHERE LicenseId = (SELECT TOP (1) LicenseId FROM dbo.License ORDER BY LicenseId DESC);
""";

        await using var updateCmd = new SqlCommand(updateSql, connection);

        updateCmd.Parameters.AddWithValue("@ContactName", name.Trim());
        updateCmd.Parameters.AddWithValue("@CompanyName", company?.Trim() ?? string.Empty);
        updateCmd.Parameters.AddWithValue("@EmailAddress", email.Trim());
        updateCmd.Parameters.AddWithValue("@MachineFingerprint", machineFingerprint);

        await updateCmd.ExecuteNonQueryAsync(cancellationToken);

        return (true, "Trial registration completed successfully.");
    }
}
