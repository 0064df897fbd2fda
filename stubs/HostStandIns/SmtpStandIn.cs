// Stands in for the SMTP server that the alert test email goes through: STARTTLS with the localhost
// certificate, AUTH for the one user of the settings, each message written to a folder as an .eml file.
using System.Buffers;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using SmtpServer;
using SmtpServer.Authentication;
using SmtpServer.Protocol;
using SmtpServer.Storage;

namespace HostStandIns;

public static class SmtpStandIn
{
    public static IAsyncDisposable Start(SmtpSettings settings)
    {
        var certificate = X509CertificateLoader.LoadPkcs12FromFile(settings.CertificatePath, settings.CertificatePassword);
        var options = new SmtpServerOptionsBuilder()
            .ServerName("localhost")
            .Endpoint(endpoint => endpoint
                .Endpoint(new IPEndPoint(IPAddress.Loopback, settings.Port))
                .IsSecure(false)
                .Certificate(certificate)
                .AuthenticationRequired(true)
                .AllowUnsecureAuthentication(false))
            .Build();

        var services = new SmtpServer.ComponentModel.ServiceProvider();
        services.Add(new FolderMessageStore(settings.MessageFolder));
        services.Add(new SettingsUserAuthenticator(settings.UserName, settings.Password));

        var server = new SmtpServer.SmtpServer(options, services);
        var stopping = new CancellationTokenSource();
        var running = server.StartAsync(stopping.Token);
        if (running.IsFaulted)
        {
            running.GetAwaiter().GetResult();
        }

        return new Running(stopping, running);
    }

    private sealed class Running(CancellationTokenSource stopping, Task running) : IAsyncDisposable
    {
        public async ValueTask DisposeAsync()
        {
            stopping.Cancel();
            try
            {
                await running;
            }
            catch (OperationCanceledException)
            {
            }

            stopping.Dispose();
        }
    }

    private sealed class SettingsUserAuthenticator(string expectedUser, string expectedPassword) : IUserAuthenticator
    {
        public Task<bool> AuthenticateAsync(ISessionContext context, string user, string password, CancellationToken cancellationToken) =>
            Task.FromResult(user == expectedUser && password == expectedPassword);
    }

    private sealed class FolderMessageStore(string folder) : MessageStore
    {
        public override async Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction, ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
        {
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, $"{DateTime.UtcNow:yyyyMMdd-HHmmss-fff}-{Guid.NewGuid():N}.eml");
            await using var file = File.Create(path);
            foreach (var segment in buffer)
            {
                await file.WriteAsync(segment, cancellationToken);
            }

            return SmtpResponse.Ok;
        }
    }
}
