// Stands in for the hosts the console reaches over the network (the SMTP server of the alert test
// email and the licensing server): settings, and starting both in one process.
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Microsoft.Extensions.Configuration;

namespace HostStandIns;

public sealed class SmtpSettings
{
    public int Port { get; set; }
    public string UserName { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string CertificatePath { get; set; } = string.Empty;
    public string? CertificatePassword { get; set; }
    public string MessageFolder { get; set; } = string.Empty;
}

public sealed class LicensingSettings
{
    public int Port { get; set; }
}

public sealed class StandInSettings
{
    public SmtpSettings Smtp { get; set; } = new();
    public LicensingSettings Licensing { get; set; } = new();

    /// <summary>
    /// Reads appsettings.json of stubs/HostStandIns and makes its relative paths full paths from that folder.
    /// </summary>
    public static StandInSettings Load()
    {
        var folder = typeof(StandInSettings).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .Single(a => a.Key == "SettingsFolder").Value!;
        var settings = new ConfigurationBuilder().SetBasePath(folder).AddJsonFile("appsettings.json").Build()
            .Get<StandInSettings>()!;
        settings.Smtp.CertificatePath = Path.GetFullPath(settings.Smtp.CertificatePath, folder);
        settings.Smtp.MessageFolder = Path.GetFullPath(settings.Smtp.MessageFolder, folder);
        return settings;
    }
}

public static class StandIns
{
    public static StandInSettings Settings { get; } = StandInSettings.Load();

    private static readonly Lazy<Task> Shared = new(() =>
        IsListening(Settings.Smtp.Port) && IsListening(Settings.Licensing.Port) ? Task.CompletedTask : StartAsync(Settings));

    /// <summary>
    /// Starts both stand-ins on 127.0.0.1; disposing the result stops them.
    /// </summary>
    public static async Task<IAsyncDisposable> StartAsync(StandInSettings settings)
    {
        var smtp = SmtpStandIn.Start(settings.Smtp);
        var licensing = await LicensingStandIn.StartAsync(settings.Licensing);
        return new Running(smtp, licensing);
    }

    /// <summary>
    /// For tests: starts both stand-ins once in this process, with the settings in appsettings.json,
    /// unless the program already serves both ports.
    /// </summary>
    public static Task EnsureStartedAsync() => Shared.Value;

    private static bool IsListening(int port)
    {
        try
        {
            using var client = new TcpClient();
            client.Connect(IPAddress.Loopback, port);
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    private sealed class Running(IAsyncDisposable smtp, IAsyncDisposable licensing) : IAsyncDisposable
    {
        public async ValueTask DisposeAsync()
        {
            await licensing.DisposeAsync();
            await smtp.DisposeAsync();
        }
    }
}
