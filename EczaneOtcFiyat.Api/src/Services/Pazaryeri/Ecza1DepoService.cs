/*
 * Looks up a barcode on Ecza1 over plain HTTP using a cookie session. This class supplies the form
 * login, the session-expiry test and the query. A query posts the barcode to the product search,
 * keeps at most three matching products and posts one listing request for each product that
 * reports listings, merging all sellers into one result. Every data request goes through
 * IstekGonderAsync with a message factory. Login success is judged only by the auth cookie in the
 * Ecza1CookieContainerHolder, and any options change calls OturumuSifirla.
 */
using System.Net;
using EczaneOtcFiyat.Api.Configuration;
using EczaneOtcFiyat.Api.Models;
using EczaneOtcFiyat.Api.Services.Common;
using EczaneOtcFiyat.Shared.ScraperHealth;
using Microsoft.Extensions.Options;

namespace EczaneOtcFiyat.Api.Services.Pazaryeri;

/// <summary>
/// Ecza1 — form girişiyle çerez oturumu, barkodla ürün arama ve ürün başına ilan listesi.
/// Yalnızca HTTP istekleri kullanılır.
/// </summary>
public sealed class Ecza1DepoService : PazaryeriDepoServiceBase
{
    private const string DefaultBaseUrl = "https://www.ecza1.com";
    private const string OturumCerezi = ".ECZA1AUTH";
    /// <summary>
    /// Caps how many products get their listings fetched, since each one costs an extra request.
    /// </summary>
    private const int MaxUrun = 3;

    private readonly IOptionsMonitor<DepoAyarlari> _options;
    private readonly Ecza1CookieContainerHolder _cookies;

    public Ecza1DepoService(
        HttpClient httpClient,
        Ecza1CookieContainerHolder cookies,
        IOptionsMonitor<DepoAyarlari> options,
        ILogger<Ecza1DepoService> logger,
        ScraperRuntimeConfigStore? runtimeConfig = null)
        : base(httpClient, logger, runtimeConfig)
    {
        _cookies = cookies;
        _options = options;
        // Ayarlar değişince mevcut oturumu at.
        _options.OnChange(_ => OturumuSifirla());
    }

    /// <summary>
    /// Reads CurrentValue on every access, so it always reflects the latest options. LoginAsync
    /// copies it once so that a single login never mixes old and new values.
    /// </summary>
    private DepoBaglantiAyarlari Ayarlar => _options.CurrentValue.Ecza1;
    public override FiyatKaynak Kaynak => FiyatKaynak.Ecza1;
    protected override string ServiceName => "Ecza1";

    public override bool HasConfiguredCredentials() =>
        DepoCredentialHelper.HasUsernamePassword(Ayarlar);

    /// <summary>
    /// A blank BaseUrl falls back to the default host. The trailing slash is trimmed so that
    /// joining site, "/" and a path never gives a double slash.
    /// </summary>
    private string SiteUrl =>
        string.IsNullOrWhiteSpace(Ayarlar.BaseUrl) ? DefaultBaseUrl : Ayarlar.BaseUrl.TrimEnd('/');

    protected override async Task LoginAsync(CancellationToken cancellationToken)
    {
        var ayarlar = Ayarlar;
        var site = SiteUrl; // tek okuma
        // The paths are relative, so they resolve against the HttpClient's base address. A runtime
        // override replaces the path for both the GET and the POST.
        var loginPath = RuntimeConfig?.GetEffectiveEndpoint(
                Kaynak, "Home/Login", r => r.LoginPathOverride)
            ?? "Home/Login";
        // 1) Giriş sayfası — sunucu hatasında dur.
        using (var sayfa = new HttpRequestMessage(HttpMethod.Get, loginPath))
        {
            using (var sayfaYanit = await HttpClient.SendAsync(sayfa, cancellationToken))
            {
                // The page body is never read. The response is disposed at once, and only a server
                // error stops the login.
                ScraperErrorClassifier.ThrowIfServerError(ServiceName, sayfaYanit.StatusCode);
            }
        }

        // The username is trimmed, but the password is posted unchanged.
        using var request = new HttpRequestMessage(HttpMethod.Post, loginPath)
        {
            Content = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["UserName"] = ayarlar.Username.Trim(),
                ["Password"] = ayarlar.Password,
            }),
        };

        // Origin ve Referer giriş sayfasına göre.
        HttpClientDefaults.ApplyOriginHeaders(request, site, $"{site}/{loginPath.TrimStart('/')}");
        // 429 geçici sınırlama olarak bildirilir.
        using var response = await HttpClient.SendAsync(request, cancellationToken);
        if (response.StatusCode == HttpStatusCode.TooManyRequests)
            throw new DepoGeciciHataException(
                "Ecza1 giriş isteği geçici olarak sınırlandı. Lütfen kısa süre sonra tekrar deneyin.",
                ScraperErrorKind.RateLimited, 429);
        ScraperErrorClassifier.ThrowIfServerError(ServiceName, response.StatusCode);

        // Başarı istemcinin iç durumundan değil, oturum çerezinin gerçekten oluştuğundan okunur.
        if (!AuthCerezVarMi(site))
        {
            // This check is reached after every non-error status, so a 200 response without a
            // valid cookie still counts as rejected credentials.
            throw GirisReddedildi(
                "Ecza1 giriş bilgisi reddedildi. Depo Ayarları'nda kullanıcı adı/GLN ve şifreyi kontrol edin.");
        }
        Logger.LogInformation("Ecza1 oturumu açıldı.");
    }

    protected override bool OturumGecersizMi(HamYanit yanit) =>
        // Oturum düşünce giriş sayfasına yönlendirir: 3xx veya HTML gelen cevap.
        base.OturumGecersizMi(yanit)
        || (int)yanit.Durum is >= 300 and < 400
        || (yanit.IcerikTuru?.Contains("html", StringComparison.OrdinalIgnoreCase) ?? false);

    /// <summary>
    /// Returns null when the search is not OK or finds no products. Otherwise it returns a result,
    /// even when every listing request fails or returns nothing.
    /// </summary>
    protected override async Task<PazaryeriUrunSonucu?> SorgulaAsync(string barkod, CancellationToken cancellationToken)
    {
        // A factory is passed instead of a message because a request message can be sent only
        // once, so each send gets a fresh one.
        var (arama, aramaGovde) = await IstekGonderAsync(() => AramaIstegi(barkod), cancellationToken);
        if (arama != HttpStatusCode.OK) return null;

        IReadOnlyList<Ecza1Urun> urunler;
        using (var doc = JsonOku(aramaGovde))
        {
            urunler = Ecza1Parser.Urunler(doc.RootElement);
        }

        // Aynı barkod birden çok üründe çıkabilir; ilk ürünlerin ilanları toplanır.
        if (urunler.Count == 0) return null;
        // The order follows the search response. Listings of all selected products are
        // concatenated, and a product that reports no listings is skipped without a request.
        var secilen = urunler.Take(MaxUrun).ToList();
        var ilanlar = new List<PazaryeriIlanOzeti>();
        foreach (var urun in secilen)
        {
            if (urun.IlanSayisi <= 0) continue;
            ilanlar.AddRange(await IlanlariAlAsync(urun.Id, cancellationToken));
        }

        // Başlık ve bağlantı en çok ilanı olan üründen gelir.
        var baslik = secilen.OrderByDescending(u => u.IlanSayisi).First();
        return new PazaryeriUrunSonucu(
            baslik.Baslik,
            null, // SFI yok
            $"{SiteUrl}/Shop/SiteProductListUserProducts?id={baslik.Id}",
            ilanlar);
    }

    private HttpRequestMessage AramaIstegi(string barkod)
    {
        var endpoint = RuntimeConfig?.GetEffectiveEndpoint(
                Kaynak, "Product/GetProductList", r => r.SearchEndpointOverride)
            ?? "Product/GetProductList";
        // Only the first page of 20 is requested, so at most 20 products reach the parser. The
        // barcode goes into SearchKey, while SearchText stays empty.
        var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
        {
            Content = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["PageSize"] = "20",
                ["PageNumber"] = "1",
                ["KategoriStr"] = "0",
                ["SearchText"] = string.Empty,
                ["SearchKey"] = barkod,
                ["SiteIdList"] = string.Empty,
                ["Menu"] = string.Empty,
                ["IsEqualUserId"] = "false",
                ["Sira"] = "0",
                ["ListName"] = "productgridlistTemp",
                ["MarkaStr"] = string.Empty,
                ["EczaciStr"] = string.Empty,
                ["AltKategoriStr"] = string.Empty,
            }),
        };
        AjaxBasliklari(request, "/Product/CategoryProductList");
        return request;
    }

    private async Task<IReadOnlyList<PazaryeriIlanOzeti>> IlanlariAlAsync(int urunId, CancellationToken cancellationToken)
    {
        var (detay, detayGovde) = await IstekGonderAsync(() => IlanIstegi(urunId), cancellationToken);
        // A failed detail request yields no listings for that product, instead of failing the
        // whole query.
        if (detay != HttpStatusCode.OK) return Array.Empty<PazaryeriIlanOzeti>();

        using var doc = JsonOku(detayGovde);
        return Ecza1Parser.Ilanlar(doc.RootElement);
    }

    private HttpRequestMessage IlanIstegi(int urunId)
    {
        var endpoint = RuntimeConfig?.GetEffectiveEndpoint(
                Kaynak, "Shop/SearchSiteProductListUserProducts", r => r.ListingsEndpointOverride)
            ?? "Shop/SearchSiteProductListUserProducts";
        // The product id is sent as id. productId and orderBy stay empty, and the four boolean
        // filters are sent as false.
        var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
        {
            Content = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["id"] = urunId.ToString(),
                ["productId"] = string.Empty,
                ["orderBy"] = string.Empty,
                ["IsMiadFilter"] = "false",
                ["IsCargo"] = "false",
                ["IsGreaterThan"] = "false",
                ["IsNotMinPrice"] = "false",
            }),
        };
        AjaxBasliklari(request, $"/Shop/SiteProductListUserProducts?id={urunId}");
        return request;
    }

    /// <summary>AJAX istekleri: gerekli XHR başlığı + kapsamına uyan Referer/Origin.</summary>
    private void AjaxBasliklari(HttpRequestMessage istek, string refererYol)
    {
        // Any Accept value already on the message is cleared first, so the JSON-first value is the
        // only one.
        istek.Headers.Accept.Clear();
        istek.Headers.Accept.ParseAdd("application/json, text/javascript, */*; q=0.01");
        istek.Headers.TryAddWithoutValidation("X-Requested-With", "XMLHttpRequest");
        // Origin is the site root and Referer is the given page path, both built from the current
        // SiteUrl.
        HttpClientDefaults.ApplyOriginHeaders(istek, SiteUrl, SiteUrl + refererYol);
    }

    private bool AuthCerezVarMi(string site)
    {
        try
        {
            // Looks up the cookie by name for the site root in the holder's container. A missing,
            // expired or blank cookie counts as no session.
            var cookie = _cookies.Container.GetCookies(new Uri(site + "/"))[OturumCerezi];
            return cookie != null && !cookie.Expired && !string.IsNullOrWhiteSpace(cookie.Value);
        }
        catch (UriFormatException)
        {
            // A malformed BaseUrl makes the Uri constructor throw. Treating that as no cookie
            // turns it into the rejected-login error in LoginAsync.
            return false;
        }
    }
}

/// <summary>Arama yanıtındaki ürün.</summary>
internal sealed record Ecza1Urun(int Id, string Baslik, int IlanSayisi, decimal? EnDusukFiyat);
