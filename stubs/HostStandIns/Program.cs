// Runs the host stand-ins (the SMTP server of the alert test email and the licensing server) until Ctrl+C or SIGTERM.
using System.Runtime.InteropServices;

namespace HostStandIns;

internal static class Program
{
    private static async Task Main()
    {
        var settings = StandIns.Settings;
        await using var running = await StandIns.StartAsync(settings);
        Console.WriteLine($"SMTP stand-in on 127.0.0.1:{settings.Smtp.Port} (STARTTLS, user {settings.Smtp.UserName}), messages in {settings.Smtp.MessageFolder}");
        Console.WriteLine($"Licensing stand-in on http://127.0.0.1:{settings.Licensing.Port} (refuses every request)");

        var stop = new TaskCompletionSource();
        using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, signal => { signal.Cancel = true; stop.TrySetResult(); });
        using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, signal => { signal.Cancel = true; stop.TrySetResult(); });
        await stop.Task;
    }
}
