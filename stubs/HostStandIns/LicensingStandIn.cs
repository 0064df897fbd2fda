// Stands in for the SelleRia licensing server (api/license/activate, deactivate, validate,
// register-trial): it refuses every request with HTTP 403 and grants nothing to anybody.
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;

namespace HostStandIns;

public static class LicensingStandIn
{
    public const string RefusalMessage = "The licensing server refused this request.";

    public static async Task<IAsyncDisposable> StartAsync(LicensingSettings settings)
    {
        var builder = WebApplication.CreateEmptyBuilder(new WebApplicationOptions());
        builder.WebHost.UseKestrelCore().ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, settings.Port));

        var app = builder.Build();
        app.Run(context =>
        {
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
            return context.Response.WriteAsJsonAsync(new { success = false, message = RefusalMessage });
        });

        await app.StartAsync();
        return app;
    }
}
