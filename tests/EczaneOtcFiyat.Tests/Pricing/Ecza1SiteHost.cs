/*
 * Hosts the Ecza1 stand-in in-process (TestServer) and builds the program's services on it through
 * AddEczaneOtcFiyatDesktop. The handler in front of the site keeps cookies in the Ecza1 cookie
 * container (as the real handler does), counts login posts and lets a test answer a request itself.
 */
using System.Net;
using EczaneOtcFiyat.Api.Desktop;
using EczaneOtcFiyat.Api.Services.Pazaryeri;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace EczaneOtcFiyat.Tests.Pricing;

internal sealed class Ecza1SiteHost : IAsyncDisposable
{
    private WebApplication _app = null!;
    public int GirisSayisi;
    public Func<HttpRequestMessage, HttpResponseMessage?>? Araya;

    public static async Task<Ecza1SiteHost> BaslatAsync()
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
        builder.WebHost.UseTestServer();
        builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Ecza1:KullaniciAdi"] = "gln", ["Ecza1:Sifre"] = "sifre",
        });
        var host = new Ecza1SiteHost { _app = Stubs.Ecza1.Program.Olustur(builder) };
        await host._app.StartAsync();
        return host;
    }

    public ServiceProvider Saglayici(string? kullanici, string? sifre)
    {
        var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["DepoAyarlari:Ecza1:BaseUrl"] = "http://localhost",
            ["DepoAyarlari:Ecza1:Username"] = kullanici,
            ["DepoAyarlari:Ecza1:Password"] = sifre,
        }).Build();
        var services = new ServiceCollection().AddLogging().AddEczaneOtcFiyatDesktop(config);
        Ecza1Istemcisi(services);
        var sp = services.BuildServiceProvider();
        sp.GetRequiredService<Ecza1DepoService>().MinIstekAraligiTest = TimeSpan.Zero;
        return sp;
    }

    /// <summary>Points the program's Ecza1 client at this site.</summary>
    public void Ecza1Istemcisi(IServiceCollection services) =>
        services.AddHttpClient(nameof(Ecza1DepoService)).ConfigurePrimaryHttpMessageHandler(Isleyici);

    /// <summary>The handler in front of the site, for a service provider built on the program's registrations.</summary>
    public HttpMessageHandler Isleyici(IServiceProvider sp) =>
        new CerezIsleyici(this, sp.GetRequiredService<Ecza1CookieContainerHolder>().Container)
        {
            InnerHandler = _app.GetTestServer().CreateHandler(),
        };

    public ValueTask DisposeAsync() => _app.DisposeAsync();

    private sealed class CerezIsleyici(Ecza1SiteHost site, CookieContainer cerezler) : DelegatingHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var uri = request.RequestUri!;
            if (request.Method == HttpMethod.Post && uri.AbsolutePath == "/Home/Login")
                Interlocked.Increment(ref site.GirisSayisi);
            if (site.Araya?.Invoke(request) is { } ozel)
                return ozel;
            var cerez = cerezler.GetCookieHeader(uri);
            if (cerez.Length > 0)
                request.Headers.Add("Cookie", cerez);
            var yanit = await base.SendAsync(request, ct);
            if (yanit.Headers.TryGetValues("Set-Cookie", out var basliklar))
                foreach (var b in basliklar)
                    cerezler.SetCookies(uri, b);
            return yanit;
        }
    }
}
