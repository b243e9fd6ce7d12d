/*
 * The one place that knows the desktop program's wiring. GetAppDataDirectory names the per-user
 * folder where the desktop state files live; AddEczaneOtcFiyatDesktop registers every service of
 * this assembly on a service collection from the configuration; StartBackgroundServices starts the
 * parts that run on their own once the root provider exists. The WPF window and the WebView share
 * that one root provider, so the services they share are singletons.
 */
using EczaneOtcFiyat.Api.Configuration;
using EczaneOtcFiyat.Api.Desktop.FiyatKoprusu;
using EczaneOtcFiyat.Api.Services.Auth;
using EczaneOtcFiyat.Api.Services.Catalog;
using EczaneOtcFiyat.Api.Services.Common;
using EczaneOtcFiyat.Api.Services.Orchestration;
using EczaneOtcFiyat.Api.Services.Pazaryeri;
using EczaneOtcFiyat.Shared;
using EczaneOtcFiyat.Shared.ScraperHealth;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;

namespace EczaneOtcFiyat.Api.Desktop;

public static class DesktopAppBootstrap
{
    /// <summary>Kullanıcıya özel uygulama veri klasörü (yoksa oluşturulur).</summary>
    public static string GetAppDataDirectory()
    {
        var path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), UrunBilgisi.Ad);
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
        // The options read the host's section with the account's synced depot values on top.
        var depotSource = new DepotConfigurationSource();
        services.AddSingleton(depotSource);
        services.Configure<DepoAyarlari>(new ConfigurationBuilder().AddConfiguration(configuration).Add(depotSource).Build().GetSection("DepoAyarlari"));
        services.AddSingleton<ScraperRuntimeConfigStore>();
        services.AddSingleton<KaynakSaglikServisi>();
        services.AddSingleton<Ecza1CookieContainerHolder>();
        // Ecza1: the site address from settings (the catalogue's default when unset) and the
        // shared cookie container, since login success is read from that container.
        services.AddHttpClient(nameof(Ecza1DepoService), (sp, client) =>
            {
                var url = sp.GetRequiredService<IOptionsMonitor<DepoAyarlari>>().CurrentValue.Ecza1.BaseUrl;
                if (string.IsNullOrWhiteSpace(url)) url = ScraperSourceCatalog.Find("Ecza1")!.DefaultSiteUrl;
                client.BaseAddress = new Uri(url.TrimEnd('/') + "/");
            })
            .ConfigurePrimaryHttpMessageHandler(sp => new SocketsHttpHandler
            {
                CookieContainer = sp.GetRequiredService<Ecza1CookieContainerHolder>().Container,
                AllowAutoRedirect = false,
                AutomaticDecompression = System.Net.DecompressionMethods.All,
            });
        services.AddSingleton(sp => ActivatorUtilities.CreateInstance<Ecza1DepoService>(sp,
            sp.GetRequiredService<IHttpClientFactory>().CreateClient(nameof(Ecza1DepoService))));
        services.AddSingleton<IDepoFiyatService>(sp => sp.GetRequiredService<Ecza1DepoService>());
        services.AddScoped<IFiyatOrchestrationService, FiyatOrchestrationService>();
        services.AddSingleton<IAccountService, AccountService>();
        services.AddSingleton<AccountHubClient>();
        services.AddSingleton<IMobileBridgeTransport>(sp => sp.GetRequiredService<AccountHubClient>());
        services.AddSingleton<MobileDevicesClient>();
        services.AddSingleton<SiparisSyncService>();
        services.AddSingleton<IEczaneOtomasyonFiyatService, EczaneOtomasyonFiyatService>();
        services.AddSingleton<IssueReportUiService>();
        services.AddSingleton<GecmisMenuService>();
        services.AddSingleton<DepoKartGorunumService>();
        services.AddSingleton<ScraperConfigSyncService>();
        services.AddSingleton<DepotCredentialsClient>();
        services.AddSingleton<IDepotCredentialCache, DepotCredentialCache>();
        services.AddSingleton<Services.Tebrp.ITebrpHesapDeposu, Services.Tebrp.TebrpHesapDeposu>();
        services.AddSingleton<DepotCredentialService>();
        services.AddSingleton<IDepotCredentialGateway>(sp => sp.GetRequiredService<DepotCredentialService>());
        // Only the desktop program and its WebView stand-in register through here.
        services.AddSingleton(sp => new DesktopSettingsService(sp.GetRequiredService<IDepotCredentialGateway>()) { IsDesktopApp = true });
        services.AddSingleton<ICatalogSearchClient, CatalogSearchClient>();
        services.AddSingleton<LocalCatalogService>();
        services.AddSingleton<ILocalCatalogService>(sp => sp.GetRequiredService<LocalCatalogService>());
        services.AddSingleton<UrunSonucTahtaService>();
        services.AddSingleton<AramaKayitService>();
        services.AddSingleton<FiyatGecmisiService>();
        services.AddSingleton<FavoriUrunlerService>();
        services.AddSingleton<FavoriFiyatIzlemeService>();
        services.AddSingleton<IDesktopBarcodeLookupService, DesktopBarcodeLookupService>();
        services.AddSingleton<TevziUrunlerService>();
        services.AddSingleton<EczaneYazilimService>();
        services.AddSingleton<BotanikFiyatKopruService>();
        services.AddSingleton<MobilePriceBridgeService>();

        return services;
    }

    /// <summary>Kök sağlayıcı kurulduktan sonra arka plan parçalarını başlatır.</summary>
    public static void StartBackgroundServices(IServiceProvider provider)
    {
        provider.GetRequiredService<DepotCredentialService>().Start();
        provider.GetRequiredService<AccountHubClient>().AllowsMobileRelay = provider.GetRequiredService<DesktopSettingsService>().LoadAllowsMobileRelay();
        provider.GetRequiredService<AccountHubClient>().Start();
        provider.GetRequiredService<MobilePriceBridgeService>().Start();
        _ = provider.GetRequiredService<ILicenseAuthService>().RefreshSessionAsync();
        provider.GetRequiredService<SiparisSyncService>().Start();
        provider.GetRequiredService<ScraperConfigSyncService>().Start();
        provider.GetRequiredService<LocalCatalogService>().Start();
    }
}
