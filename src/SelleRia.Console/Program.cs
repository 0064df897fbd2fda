using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using SelleRia.Console.Services;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddRazorPages();
builder.Services.AddHttpClient();

// One repository instance serves the dashboard, the alert settings and the connection string.
builder.Services.AddSingleton<SqlDashboardRepository>();
// Each interface resolves the already registered concrete singleton. A plain AddSingleton<I,
// SqlDashboardRepository> registration would build a separate instance per interface.
builder.Services.AddSingleton<IDashboardRepository>(sp => sp.GetRequiredService<SqlDashboardRepository>());
builder.Services.AddSingleton<IAlertConfigurationService>(sp => sp.GetRequiredService<SqlDashboardRepository>());
builder.Services.AddSingleton<ISqlConnectionManager>(sp => sp.GetRequiredService<SqlDashboardRepository>());
builder.Services.AddSingleton<ITargetRepository, SqlTargetRepository>();
builder.Services.AddSingleton<IUserRepository, SqlUserRepository>();
builder.Services.AddSingleton<EmailTestService>();
// The sender resolves the same EmailTestService singleton that is registered just above.
builder.Services.AddSingleton<IAlertSenderService>(sp => sp.GetRequiredService<EmailTestService>());

builder.Services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme)
    .AddCookie(options =>
    {
        // The fallback policy covers every page, so the login and access-denied pages must carry
        // [AllowAnonymous] or they cannot be reached.
        options.LoginPath = "/Login";
        options.AccessDeniedPath = "/AccessDenied";
    });

// Every page asks for a signed-in user unless it carries [AllowAnonymous].
builder.Services.AddAuthorizationBuilder()
    .AddPolicy("AdminOnly", policy => policy.RequireRole("Admin"))
    .SetFallbackPolicy(new AuthorizationPolicyBuilder().RequireAuthenticatedUser().Build());

var app = builder.Build();

app.UseExceptionHandler("/Error");
app.UseStaticFiles();
app.UseRouting();
// Authentication must run before authorization so the fallback policy sees the signed-in user.
// Both come after routing so endpoint metadata such as [AllowAnonymous] is known.
app.UseAuthentication();
app.UseAuthorization();
app.MapRazorPages();

app.Run();
