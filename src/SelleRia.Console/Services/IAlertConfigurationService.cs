using SelleRia.Console.Models;

namespace SelleRia.Console.Services;

/// <summary>
/// Reads and saves the single alert configuration row in the database the connection string names.
/// </summary>
public interface IAlertConfigurationService
{
    Task<AlertConfiguration> GetConfigurationAsync(string connectionString);
    Task SaveConfigurationAsync(string connectionString, AlertConfiguration config);
}
