using System.Net;
using System.Text.RegularExpressions;
using Dapper;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using SelleRia.Console.Services;

namespace SelleRia.Tests;

[CollectionDefinition("Console")]
public sealed class ConsoleCollection : ICollectionFixture<ConsoleFactory>
{
}

/// <summary>
/// The console as Program builds it, on MariaDB through the SQL Server stand-in (stubs/setup.sh makes
/// the database). Tests in the "Console" collection run one at a time and start from ResetAsync.
/// </summary>
public sealed class ConsoleFactory : WebApplicationFactory<Program>
{
    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    public string ConnectionString => Get<IConfiguration>().GetConnectionString("DefaultConnection")!;

    public async Task<int> ExecuteAsync(string sql, object? param = null)
    {
        await using var connection = new SqlConnection(ConnectionString);
        return await connection.ExecuteAsync(sql, param);
    }

    public async Task<T?> ScalarAsync<T>(string sql, object? param = null)
    {
        await using var connection = new SqlConnection(ConnectionString);
        return await connection.ExecuteScalarAsync<T>(sql, param);
    }

    /// <summary>
    /// Empties every table but leaves the seeded admin user; the console recreates the trial licence
    /// row on its next licence read.
    /// </summary>
    public async Task ResetAsync()
    {
        await ExecuteAsync("""
            DELETE FROM dbo.IncidentEvent;
            DELETE FROM dbo.Incident;
            DELETE FROM dbo.DriftFinding;
            DELETE FROM dbo.ConnectivityResult;
            DELETE FROM dbo.DnsResult;
            DELETE FROM dbo.RouteResult;
            DELETE FROM dbo.TracerouteResult;
            DELETE FROM dbo.BaselineSnapshot;
            DELETE FROM dbo.SnapshotRun;
            DELETE FROM dbo.ServerProfile;
            DELETE FROM dbo.AlertEvent;
            DELETE FROM dbo.ServiceHeartbeat;
            DELETE FROM dbo.AlertRecipient;
            DELETE FROM dbo.License;
            DELETE FROM dbo.LicenseUsed;
            DELETE FROM config.TargetEndpoint;
            DELETE FROM dbo.AppUser WHERE UserName <> N'admin';
            IF OBJECT_ID('dbo.AgentUpdatePackage', 'U') IS NOT NULL
                DELETE FROM dbo.AgentUpdatePackage;
            IF OBJECT_ID('dbo.AgentUpdateHistory', 'U') IS NOT NULL
                DELETE FROM dbo.AgentUpdateHistory;
            """);
    }

    /// <summary>
    /// Makes a user with the role and signs in through the login page; the client keeps the cookie
    /// and does not follow redirects.
    /// </summary>
    public async Task<HttpClient> SignInAsync(string roleName = "Admin")
    {
        var userName = $"{roleName.ToLowerInvariant()}-{Guid.NewGuid():N}";
        await Get<IUserRepository>().CreateUserAsync(userName, $"Test {roleName}", "Password-123", roleName, true, "tests");
        var client = CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        var response = await PostFormAsync(client, "/Login", new() { ["UserName"] = userName, ["Password"] = "Password-123" });
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        return client;
    }

    /// <summary>
    /// Opens the page first for its antiforgery token, then posts the fields (and the handler, if
    /// given) to it.
    /// </summary>
    public static async Task<HttpResponseMessage> PostFormAsync(HttpClient client, string url, Dictionary<string, string> fields, string? handler = null)
    {
        var page = await client.GetStringAsync(url);
        fields["__RequestVerificationToken"] = Regex.Match(page, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
        var target = handler is null ? url : $"{url}{(url.Contains('?') ? '&' : '?')}handler={handler}";
        return await client.PostAsync(target, new FormUrlEncodedContent(fields));
    }
}
