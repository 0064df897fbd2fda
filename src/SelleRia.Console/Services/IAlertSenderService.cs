namespace SelleRia.Console.Services;

/// <summary>
/// Sends a test email with the alert configuration saved in the database the connection string
/// names.
/// </summary>
public interface IAlertSenderService
{
    Task SendTestEmailAsync(string connectionString);
}
