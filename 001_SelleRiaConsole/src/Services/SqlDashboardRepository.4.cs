using System.Linq;
using System.Net.Http.Json;
using SelleRia.Console.Models;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;

namespace SelleRia.Console.Services;

public sealed partial class SqlDashboardRepository : IDashboardRepository
{
    public async Task<(bool Success, string Message)> DeactivateLicenseAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = new SqlConnection(_connectionString);
        await connection.OpenAsync(cancellationToken);
        // Ensures the table exists and holds a row before it is read, so the "no record" branch
        // below is only reached if that call leaves the table empty.
        await EnsureLicenseSchemaAndTrialAsync(connection, cancellationToken);

        // The newest row (highest LicenseId) is treated as the current licence; a null LicenseType
        // is inferred from IsTrial so older rows still classify.
        const string selectSql = """
SELECT TOP (1)
    LicenseKey,
    LicenseType = ISNULL(LicenseType, CASE WHEN IsTrial = 1 THEN N'Trial' ELSE N'Professional' END),
    InstallId
FROM dbo.License
ORDER BY LicenseId DESC;
""";

        string currentLicenseKey;
        string currentLicenseType;
        string? installId;

        await using (var selectCmd = new SqlCommand(selectSql, connection))
        await using (var reader = await selectCmd.ExecuteReaderAsync(cancellationToken))
        {
            if (!await reader.ReadAsync(cancellationToken))
            {
                return (false, "No local license record was found.");
            }

            currentLicenseKey = GetString(reader, "LicenseKey");
            currentLicenseType = GetString(reader, "LicenseType");
            installId = GetString(reader, "InstallId");
        }

        // A blank key means nothing was activated; this is checked before the type so a keyless
        // row never reaches the server.
        if (string.IsNullOrWhiteSpace(currentLicenseKey))
        {
            return (false, "There is no activated license to deactivate.");
        }

        var isTrial = string.Equals(currentLicenseType, "Trial", StringComparison.OrdinalIgnoreCase);

        if (isTrial)
        {
            return (false, "Trial licenses do not need to be deactivated.");
        }

        // The server identifies the activation by key plus install ID, so neither can be sent
        // blank.
        if (string.IsNullOrWhiteSpace(installId))
        {
            return (false, "The local installation ID is missing. License deactivation cannot continue.");
        }

        // Tell the licensing server first. The local revert only happens after the
        // server confirms the deactivation.
        var deactivationRequest = new LicenseDeactivationRequest
        {
            LicenseKey = currentLicenseKey.Trim(),
            InstallId = installId.Trim()
        };

        try
        {
            using var httpClient = _licensingHttpFactory.CreateClient();
            // The trailing slash is forced so the relative paths below append to the base path
            // instead of replacing its last segment.
            httpClient.BaseAddress = new Uri($"{_licensingApiBaseUrl.TrimEnd('/')}/");
            httpClient.Timeout = TimeSpan.FromSeconds(30);

            using var response = await httpClient.PostAsJsonAsync(
                "api/license/deactivate",
                deactivationRequest,
                cancellationToken);

            LicenseDeactivationResponse? result;

            try
            {
                result = await response.Content.ReadFromJsonAsync<LicenseDeactivationResponse>(cancellationToken);
            }
            catch (System.Text.Json.JsonException)
            {
                result = null;
            }

            // A 2xx status alone is not enough: the body must parse and report Success. A server
            // message is preferred over the generic HTTP status text.
            if (!response.IsSuccessStatusCode || result is null || !result.Success)
            {
                return (false,
                    result?.Message
                    ?? $"License deactivation failed. Server returned HTTP {(int)response.StatusCode}.");
            }
        }
        catch (HttpRequestException)
        {
            return (false, "Could not reach the SelleRia licensing server. Check internet connectivity and try again.");
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return (false, "The licensing server did not respond in time. Please try again.");
        }

        // Reached only after the server confirmed success, so a failed or unreachable server
        // leaves the local paid licence untouched.
        await DowngradeToTrialAsync(connection, cancellationToken);
        return (true, "License deactivated successfully. SelleRia Console has reverted to Trial mode.");
    }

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

        // Only a minimal shape check; 320 is the usual maximum length of an address. Full
        // validation is left to the server.
        if (!email.Contains('@') || email.Length > 320)
        {
            return (false, "Please enter a valid email address.");
        }

        await using var connection = new SqlConnection(_connectionString);
        await connection.OpenAsync(cancellationToken);

        await EnsureLicenseSchemaAndTrialAsync(connection, cancellationToken);
        // The install ID must exist before the request so the server and the local row refer to
        // the same installation.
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
            using var httpClient = _licensingHttpFactory.CreateClient();
            httpClient.BaseAddress = new Uri($"{_licensingApiBaseUrl.TrimEnd('/')}/");
            httpClient.Timeout = TimeSpan.FromSeconds(30);

            using var response = await httpClient.PostAsJsonAsync(
                "api/license/register-trial",
                trialRequest,
                cancellationToken);

            TrialRegistrationResponse? trialResult;

            try
            {
                trialResult = await response.Content.ReadFromJsonAsync<TrialRegistrationResponse>(cancellationToken);
            }
            catch (System.Text.Json.JsonException)
            {
                trialResult = null;
            }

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
            return (false, "The licensing server did not respond in time. Please try again.");
        }

        // Contact details are written locally only after the server accepted the registration; any
        // earlier return leaves the row unchanged. The target is the same newest row that
        // deactivation reads.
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
