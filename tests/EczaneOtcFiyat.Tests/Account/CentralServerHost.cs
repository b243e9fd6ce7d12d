using EczaneOtcFiyat.Api.Desktop;
using EczaneOtcFiyat.Api.Services.Auth;
using EczaneOtcFiyat.Api.Services.Catalog;
using EczaneOtcFiyat.Stubs.CentralServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace EczaneOtcFiyat.Tests.Account;

/// <summary>Hosts the central server stand-in in-process and points the desktop services at it.</summary>
public static class CentralServerHost
{
    public static async Task<WebApplication> StartAsync()
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseTestServer();
        builder.Services.AddAccount();
        var app = builder.Build();
        app.MapAuth();
        app.MapAccount();
        app.MapHealth();
        app.MapDepots();
        app.MapCatalog();
        app.MapMobile();
        await app.StartAsync();
        return app;
    }

    /// <summary>The program's registrations, with the given session and the stand-in behind "LicenseServer".</summary>
    public static IServiceCollection AddDesktopOn(this IServiceCollection services, Func<HttpMessageHandler> handler, ILicenseAuthService auth)
    {
        var config = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["LicenseServer:BaseUrl"] = "http://localhost/" })
            .Build();
        services.AddLogging();
        services.AddEczaneOtcFiyatDesktop(config);
        services.AddSingleton(auth);
        services.AddHttpClient("LicenseServer").ConfigurePrimaryHttpMessageHandler(handler);
        // The fetched catalogue goes to a temporary file, not the user's app-data folder.
        services.AddSingleton(sp => ActivatorUtilities.CreateInstance<LocalCatalogService>(sp,
            Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".json.gz")));
        return services;
    }
}
