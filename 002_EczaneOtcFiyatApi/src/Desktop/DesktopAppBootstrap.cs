/*
 * The one place that knows the desktop program's wiring. GetAppDataDirectory names the per-user
 * folder where the desktop state files live; AddEczaneOtcFiyatDesktop registers every service of
 * this assembly on a service collection from the configuration; StartBackgroundServices starts the
 * parts that run on their own once the root provider exists. The WPF window and the WebView share
 * that one root provider, so the services they share are singletons.
 */
using EczaneOtcFiyat.Api.Services.Auth;
using Microsoft.Extensions.Configuration;

namespace EczaneOtcFiyat.Api.Desktop;

public static class DesktopAppBootstrap
{
    /// <summary>Kullanıcıya özel uygulama veri klasörü (yoksa oluşturulur).</summary>
    public static string GetAppDataDirectory()
    {
        var path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EczaneOtcFiyat");
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>Bu derlemenin bütün servislerini kaydeder.</summary>
    public static IServiceCollection AddEczaneOtcFiyatDesktop(this IServiceCollection services, IConfiguration configuration)
    {
        services.AddHttpClient("LicenseServer", http =>
        {
            if (Uri.TryCreate(configuration["LicenseServer:BaseUrl"], UriKind.Absolute, out var baseUrl))
                http.BaseAddress = baseUrl;
        });
        services.AddSingleton<ILicenseAuthService, LicenseAuthService>();
        services.AddSingleton<UserAccessService>();
        services.AddSingleton<AppThemeService>();
        services.AddSingleton<IEczaneOtomasyonFiyatService, EczaneOtomasyonFiyatService>();
        services.AddSingleton<IssueReportUiService>();
        services.AddSingleton<GecmisMenuService>();

        return services;
    }

    /// <summary>Kök sağlayıcı kurulduktan sonra arka plan parçalarını başlatır.</summary>
    public static void StartBackgroundServices(IServiceProvider provider)
    {
        _ = provider.GetRequiredService<ILicenseAuthService>().RefreshSessionAsync();
    }
}
