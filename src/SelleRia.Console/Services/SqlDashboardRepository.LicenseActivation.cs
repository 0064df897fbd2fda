/*
 * Activates and deactivates this installation's license by calling a remote licensing HTTP API,
 * then mirroring the result into the current row of dbo.License, which is the row with the highest
 * LicenseId. Each method opens its own connection and runs EnsureLicenseSchemaAndTrialAsync on it
 * first. It then reads the install id and computes the machine fingerprint before any server call.
 * Activation posts the key and, only after a successful and complete reply, upserts that row as an
 * active non-trial license bound to this fingerprint. Deactivation asks the server first when the
 * row carries a fingerprint, and only after it confirms does it reset the row to an
 * already-expired trial sentinel and free the current year's dbo.LicenseUsed entry.
 */
using System;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.Win32;

namespace SelleRia.Console.Services;

public sealed partial class SqlDashboardRepository : IDashboardRepository
{
    /// <summary>
    /// Returns a success flag and a user-facing message; expected failures such as bad input, an
    /// unreachable server or a refusal are reported in the tuple. Database errors and caller
    /// cancellation are not caught here and propagate to the caller.
    /// </summary>
    public async Task<(bool Success, string Message)> ActivateLicenseAsync(
        string licenseKey,
        CancellationToken cancellationToken = default)
    {
        // Blank or whitespace-only input is rejected before any connection is opened, so nothing
        // is sent or written.
        if (string.IsNullOrWhiteSpace(licenseKey))
            return (false, "Please enter a license key.");

        // Normalized once and used for both the server request and the stored LicenseKey, so "
        // abc-123 " is sent and saved as "ABC-123".
        string normalizedLicenseKey = licenseKey.Trim().ToUpperInvariant();

        // Declared outside the try so the finally block can dispose it even when OpenAsync or a
        // later step throws.
        SqlConnection? connection = null;

        try
        {
            connection = new SqlConnection(_connectionString);

            await connection.OpenAsync(cancellationToken);

            // Runs before any query against dbo.License on this connection, so the install-id
            // lookup and the upsert below execute after it.
            await EnsureLicenseSchemaAndTrialAsync(connection, cancellationToken);

            string installId = await GetOrCreateInstallIdAsync(connection, cancellationToken);
            string machineFingerprint = GetMachineFingerprint();

            var request = new LicenseActivationRequest
            {
                LicenseKey = normalizedLicenseKey,
                InstallId = installId,
                InstallationId = installId,
                ProductCode = "SelleRia",
                ProductVersion = GetProductVersion(),
                MachineName = Environment.MachineName,
                MachineFingerprint = machineFingerprint
            };

            LicenseActivationResponse? activationResponse;

            try
            {
                var licensingClient = _httpClientFactory.CreateClient();
                licensingClient.BaseAddress = new Uri(_licensingApiBaseUrl.TrimEnd('/') + "/");
                // Bounds the whole request; exceeding it surfaces as a TaskCanceledException
                // handled below.
                licensingClient.Timeout = TimeSpan.FromSeconds(30);

                using HttpResponseMessage response = await licensingClient.PostAsJsonAsync(
                    "api/license/activate",
                    request,
                    cancellationToken);

                try
                {
                    // An unparseable body is treated like a missing one, so the failure message
                    // falls back to the HTTP status code instead of throwing.
                    activationResponse = await response.Content.ReadFromJsonAsync<LicenseActivationResponse>(cancellationToken);
                }
                catch (JsonException)
                {
                    activationResponse = null;
                }

                // All three must hold: a 2xx status, a parsed body and Success true. The server's
                // own Message is preferred when present, e.g. a 400 with a message returns that
                // text, and a 500 with no body returns "HTTP 500".
                if (!response.IsSuccessStatusCode || activationResponse == null || !activationResponse.Success)
                {
                    return (false, activationResponse?.Message
                        ?? $"License activation failed. Server returned HTTP {(int)response.StatusCode}.");
                }
            }
            catch (HttpRequestException)
            {
                return (
                    false,
                    "Could not reach the SelleRia licensing server. Check internet connectivity and try again.");
            }
            catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                return (false, "The licensing server did not respond in time. Please try again.");
            }

            // Past the try, activationResponse is known to be non-null and successful; these
            // checks stop an incomplete reply from being written, since the row needs both a type
            // and an expiry.
            if (string.IsNullOrWhiteSpace(activationResponse.LicenseType))
                return (false, "The licensing server returned an invalid response: missing license type.");

            if (activationResponse.ExpirationDate == null)
                return (false, "The licensing server returned an invalid response: missing expiration date.");

            // Keeps a single current license: if any row exists, the highest LicenseId is
            // overwritten in place and its InstallId and InstallDate are kept. Otherwise a new row
            // is inserted with this install id. Both branches mark it non-trial and active, and
            // stamp activation and validation times with the database's UTC clock.
            await using var cmd = new SqlCommand(
                """
                IF EXISTS (SELECT 1 FROM dbo.License)
                BEGIN
                    UPDATE dbo.License
                    SET
                        LicenseKey = @LicenseKey,
                        LicenseType = @LicenseType,
                        CustomerName = NULLIF(@CustomerName, N''),
                        ActivatedOn = SYSUTCDATETIME(),
                        IsTrial = 0,
                        IsActive = 1,
                        MaxTargets = @MaxTargets,
                        ExpirationDate = @ExpirationDate,
                        MachineFingerprint = @MachineFingerprint,
                        LastValidationUtc = SYSUTCDATETIME()
                    WHERE LicenseId = (SELECT TOP (1) LicenseId FROM dbo.License ORDER BY LicenseId DESC);
                END
                ELSE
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
                        LicenseType,
                        CustomerName,
                        ActivatedOn,
                        MachineFingerprint,
                        LastValidationUtc
                    )
                    VALUES
                    (
                        @LicenseKey,
                        @InstallId,
                        SYSUTCDATETIME(),
                        @ExpirationDate,
                        @MaxTargets,
                        0,
                        1,
                        SYSUTCDATETIME(),
                        @LicenseType,
                        NULLIF(@CustomerName, N''),
                        SYSUTCDATETIME(),
                        @MachineFingerprint,
                        SYSUTCDATETIME()
                    );
                END;
                """,
                connection);

            // AddWithValue infers each SQL type from the .NET value, so MaxTargets and
            // ExpirationDate go in with their runtime types.
            cmd.Parameters.AddWithValue("@LicenseKey", normalizedLicenseKey);
            cmd.Parameters.AddWithValue("@InstallId", installId);
            cmd.Parameters.AddWithValue("@LicenseType", activationResponse.LicenseType!);
            cmd.Parameters.AddWithValue("@MaxTargets", activationResponse.MaxTargets);
            // A null customer name becomes an empty string here, and NULLIF in the SQL turns that
            // empty string back into NULL, so both cases are stored as NULL.
            cmd.Parameters.AddWithValue("@CustomerName", activationResponse.CustomerName ?? string.Empty);
            cmd.Parameters.AddWithValue("@ExpirationDate", activationResponse.ExpirationDate.Value);
            cmd.Parameters.AddWithValue("@MachineFingerprint", machineFingerprint);

            await cmd.ExecuteNonQueryAsync(cancellationToken);

            // At or above EnterpriseTargetLimit the count is reported as unlimited; below it the
            // type and count are shown, e.g. a "Standard" license with MaxTargets 25 gives "Target
            // capacity is 25 targets."
            return activationResponse.MaxTargets >= EnterpriseTargetLimit
                ? (true, "Enterprise license activated successfully. Target capacity is unlimited.")
                : (true, $"{activationResponse.LicenseType} license activated successfully. Target capacity is {activationResponse.MaxTargets} targets.");
        }
        finally
        {
            if (connection != null)
                await connection.DisposeAsync();
        }
    }

    /// <summary>
    /// Unlike activation, every exception, including caller cancellation, is caught below and
    /// returned as a failure tuple. A failed server step returns before the local reset, so the row
    /// stays activated.
    /// </summary>
    public async Task<(bool Success, string Message)> DeactivateLicenseAsync(
        CancellationToken cancellationToken = default)
    {
        SqlConnection? connection = null;

        try
        {
            connection = new SqlConnection(_connectionString);

            await connection.OpenAsync(cancellationToken);

            await EnsureLicenseSchemaAndTrialAsync(connection, cancellationToken);

            // -----------------------------------------------------------------
            // Pull the current row. We need both the key and the fingerprint.
            // -----------------------------------------------------------------
            string? currentLicenseKey = null;
            string? storedFingerprint = null;
            // These stay null if no row is read; the early returns below cover that case.
            string? licenseType = null;

            // The reader is scoped to this block and closed before GetOrCreateInstallIdAsync
            // issues its own command on the same connection. Returning from inside the block also
            // disposes both. ISNULL turns NULL type and fingerprint into empty strings, which the
            // whitespace check below treats as missing.
            await using (var loadCmd = new SqlCommand(
                """
                SELECT TOP (1)
                    LicenseKey,
                    ISNULL(LicenseType, N'')             AS LicenseType,
                    ISNULL(MachineFingerprint, N'')      AS MachineFingerprint
                FROM dbo.License
                ORDER BY LicenseId DESC;
                """,
                connection))
            await using (var reader = await loadCmd.ExecuteReaderAsync(cancellationToken))
            {
                if (!await reader.ReadAsync(cancellationToken))
                    return (false, "No installed license was found to deactivate.");

                currentLicenseKey  = reader.IsDBNull(0) ? null : reader.GetString(0);
                licenseType        = reader.IsDBNull(1) ? "License" : reader.GetString(1);
                storedFingerprint  = reader.IsDBNull(2) ? null : reader.GetString(2);
            }

            // A row can exist with a NULL or blank key; that counts as nothing to deactivate.
            if (string.IsNullOrWhiteSpace(currentLicenseKey))
                return (false, "No installed license was found to deactivate.");

            // -----------------------------------------------------------------
            // Cannot deactivate the expired-fallback sentinel row.
            // -----------------------------------------------------------------
            if (string.Equals(
                    currentLicenseKey,
                    $"TRIAL-{DefaultExpiredTrialToken}",
                    StringComparison.OrdinalIgnoreCase))
            {
                // Matches the key that the reset below writes, compared case-insensitively, so a
                // second deactivation stops here without calling the server.
                return (
                    false,
                    "This installation is using the expired 30-day trial sentinel. " +
                    "No activated license is present to deactivate.");
            }

            // -----------------------------------------------------------------
            // If the row has no fingerprint at all, the server cannot be asked
            // to release the seat, so the license is only removed locally.
            // -----------------------------------------------------------------
            bool hasUsableFingerprint = !string.IsNullOrWhiteSpace(storedFingerprint);

            // -----------------------------------------------------------------
            // Call the server FIRST. Only after it confirms the deactivation
            // do we wipe the local row.
            // -----------------------------------------------------------------
            string installId = await GetOrCreateInstallIdAsync(connection, cancellationToken);
            // Computed fresh so it can be compared with the fingerprint stored at activation time.
            string machineFingerprint = GetMachineFingerprint();

            if (hasUsableFingerprint)
            {
                // Refuse up front if our locally computed fingerprint does not
                // match the one stored when the license was activated.
                if (!FingerprintsMatch(storedFingerprint!, machineFingerprint))
                {
                    // Both fingerprints pass through MaskFingerprint before they are put in the
                    // message.
                    return (
                        false,
                        "This installation does not match the machine that activated this license. " +
                        $"Stored fingerprint {MaskFingerprint(storedFingerprint!)} differs from " +
                        $"{MaskFingerprint(machineFingerprint)}. Deactivate from the activating machine, " +
                        "or contact MiroRex support to transfer the license.");
                }

                // Sends the key as stored in the row, which activation saved already normalized.
                var request = new LicenseDeactivationRequest
                {
                    LicenseKey         = currentLicenseKey!,
                    InstallId          = installId,
                    InstallationId     = installId,
                    ProductCode        = ProductCode,
                    ProductVersion     = GetProductVersion(),
                    MachineName        = Environment.MachineName,
                    MachineFingerprint = machineFingerprint
                };

                LicenseDeactivationResponse? deactivationResponse;

                try
                {
                    var licensingClient = _httpClientFactory.CreateClient();
                    // Same base-address and timeout handling as activation.
                    licensingClient.BaseAddress = new Uri(_licensingApiBaseUrl.TrimEnd('/') + "/");
                    licensingClient.Timeout = TimeSpan.FromSeconds(30);

                    using HttpResponseMessage response = await licensingClient.PostAsJsonAsync(
                        "api/license/deactivate",
                        request,
                        cancellationToken);

                    try
                    {
                        deactivationResponse = await response.Content
                            .ReadFromJsonAsync<LicenseDeactivationResponse>(cancellationToken);
                    }
                    catch (JsonException)
                    {
                        deactivationResponse = null;
                    }

                    // Any refusal returns before the SQL below runs, so the local row keeps the
                    // license when the server has not confirmed the release.
                    if (!response.IsSuccessStatusCode
                        || deactivationResponse == null
                        || !deactivationResponse.Success)
                    {
                        return (
                            false,
                            deactivationResponse?.Message
                            ?? $"License deactivation was refused by the server (HTTP {(int)response.StatusCode}).");
                    }
                }
                catch (HttpRequestException)
                {
                    return (
                        false,
                        "Could not reach the SelleRia licensing server. Check internet connectivity and try again.");
                }
                catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    // Caller cancellation is not matched by this filter; it reaches the outer
                    // catch for general exceptions instead.
                    return (
                        false,
                        "The licensing server did not respond in time. Please try again.");
                }
            }

            // -----------------------------------------------------------------
            // Deactivate and wipe back to the expired-trial fallback:
            //
            //   (a) Reset the dbo.License row to the expired-trial sentinel.
            //
            //   (b) Delete the current year's row from dbo.LicenseUsed so the
            //   yearly activation slot is available again.
            // -----------------------------------------------------------------
            await using (var deactivateCmd = new SqlCommand(
                $$"""
                BEGIN TRANSACTION;

                UPDATE dbo.License
                SET
                    LicenseKey           = N'TRIAL-{{DefaultExpiredTrialToken}}',
                    LicenseType          = N'Trial',
                    CustomerName         = NULL,
                    MaxTargets           = 10,
                    IsTrial              = 1,
                    IsActive             = 1,
                    ExpirationDate       = DATEADD(DAY, -1, SYSUTCDATETIME()),
                    ActivatedOn          = SYSUTCDATETIME(),
                    MachineFingerprint   = NULL,
                    LastValidationUtc    = NULL
                WHERE LicenseId = (
                    SELECT TOP (1) LicenseId
                    FROM dbo.License
                    ORDER BY LicenseId DESC
                );

                DELETE FROM dbo.LicenseUsed
                WHERE Year = DATEPART(YEAR, SYSUTCDATETIME());

                COMMIT TRANSACTION;
                """,
                connection))
            {
                // The UPDATE and the DELETE are wrapped in one explicit transaction in the batch.
                // The row gets an expiry of one day before now, so the trial sentinel is already
                // expired. Its fingerprint is cleared, and only rows for the current UTC year are
                // removed from dbo.LicenseUsed.
                await deactivateCmd.ExecuteNonQueryAsync(cancellationToken);
            }

            // The wording depends on whether the server was asked to release the seat. Without a
            // stored fingerprint, only the local row was reset. The year shown comes from the
            // application's UTC clock, while the DELETE used the database's UTC year.
            string successMessage = hasUsableFingerprint
                ? $"{licenseType} license deactivated. The server-side audit record has been released and " +
                  $"your CY{DateTime.UtcNow.Year} activation slot for this machine is now available again. " +
                  "This console has been reset to the expired 30-day trial sentinel."
                : $"{licenseType} license removed from this installation. " +
                  "Note: the installed activation row pre-dates fingerprint binding, so the server-side " +
                  "seat may not have been released. Contact MiroRex support to reconcile the record. " +
                  "This console has been reset to the expired 30-day trial sentinel.";

            return (true, successMessage);
        }
        catch (SqlException ex)
        {
            // SQL failures get their own prefix so they are told apart from other errors; the
            // message text is passed through unchanged.
            return (false, $"Database error during deactivation: {ex.Message}");
        }
        catch (Exception ex)
        {
            return (false, $"Unexpected error during deactivation: {ex.Message}");
        }
        finally
        {
            // Runs on every path, including the early returns, so the connection opened above is
            // always released.
            if (connection != null)
                await connection.DisposeAsync();
        }
    }
}
