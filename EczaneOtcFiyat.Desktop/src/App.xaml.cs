/*
 * Starts the desktop program: builds the host from the appsettings.json next to the executable,
 * registers every service of the Api assembly through DesktopAppBootstrap, then the window, the
 * quick-access service (one instance, also as IDesktopQuickAccessService) and the Blazor WebView
 * services; starts the background parts and shows MainWindow. RequestExit is the one way out: it
 * marks the app as exiting, disposes the host and shuts the application down.
 */
using System.Windows;
using EczaneOtcFiyat.Api.Desktop;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace EczaneOtcFiyat.Desktop;

/// <summary>
/// Masaüstü uygulamasının girişi: servis kabını kurar ve ana pencereyi açar.
/// </summary>
public partial class App : Application
{
    private static IHost? _host;

    /// <summary>Uygulama kapanırken true; pencere kapanışı çıkışı ikinci kez istemez.</summary>
    public static bool IsExiting { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // The content root is the executable's folder, so appsettings.json is found whatever the
        // working directory.
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
        {
            Args = e.Args,
            ContentRootPath = AppContext.BaseDirectory,
        });

        builder.Services.AddEczaneOtcFiyatDesktop(builder.Configuration);
        builder.Services.AddSingleton<DesktopQuickAccessService>();
        builder.Services.AddSingleton<IDesktopQuickAccessService>(
            sp => sp.GetRequiredService<DesktopQuickAccessService>());
        builder.Services.AddSingleton<MainWindow>();
        builder.Services.AddWpfBlazorWebView();

        _host = builder.Build();
        DesktopAppBootstrap.StartBackgroundServices(_host.Services);

        _host.Services.GetRequiredService<MainWindow>().Show();
    }

    /// <summary>Uygulamadan çıkar: bayrağı koyar, servis kabını kapatır ve WPF'i durdurur.</summary>
    public static void RequestExit()
    {
        if (IsExiting)
            return;

        IsExiting = true;
        _host?.Dispose();
        _host = null;
        Current.Shutdown();
    }
}
