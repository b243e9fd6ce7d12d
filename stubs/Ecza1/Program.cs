/*
 * Stand-in for the Ecza1 marketplace site (https://www.ecza1.com), so that Ecza1DepoService can be
 * run and tested on this machine. It serves the four requests the service sends:
 *   GET  Home/Login                               the login page (HTML)
 *   POST Home/Login                               form UserName/Password; on the credentials in
 *                                                 "Ecza1:KullaniciAdi"/"Ecza1:Sifre" it sets the
 *                                                 .ECZA1AUTH session cookie, otherwise the page again
 *   POST Product/GetProductList                   form SearchKey (barcode) or SearchText (name),
 *                                                 PageSize, PageNumber -> { Data: [ { Id, Name,
 *                                                 UserProductCount, MinPrice } ], TotalCount }
 *   POST Shop/SearchSiteProductListUserProducts   form id -> { Data: [ { UserName, PharmacyName,
 *                                                 IsWarehouse, Stock, ExpirationDate, Price,
 *                                                 Campaign } ] }, cheapest first
 * over the products and listings in ecza1-urunler.json. Without a live session the two data
 * requests redirect to the login page, as the site does. It listens where appsettings.json "Urls"
 * says (http://127.0.0.1:5082).
 */
using System.Collections.Concurrent;
using System.Text.Json;

namespace EczaneOtcFiyat.Stubs.Ecza1;

public static class Program
{
    private const string OturumCerezi = ".ECZA1AUTH";
    /// <summary>The site's own field names, as written (no camelCase).</summary>
    private static readonly JsonSerializerOptions Json = new();

    public static void Main(string[] args) => Olustur(WebApplication.CreateBuilder(args)).Run();

    /// <summary>Uygulamayı kurar; testler TestServer'lı bir builder verir.</summary>
    public static WebApplication Olustur(WebApplicationBuilder builder)
    {
        var app = builder.Build();
        var urunler = JsonSerializer.Deserialize<Veri>(
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "ecza1-urunler.json")))!.Urunler;
        var oturumlar = new ConcurrentDictionary<string, DateTimeOffset>();

        bool OturumVar(HttpRequest r) =>
            r.Cookies.TryGetValue(OturumCerezi, out var t) && oturumlar.ContainsKey(t);

        app.MapGet("/Home/Login", () => GirisSayfasi(null));

        app.MapPost("/Home/Login", async (HttpContext ctx) =>
        {
            var form = await ctx.Request.ReadFormAsync();
            // A new login always drops the old session first.
            if (ctx.Request.Cookies.TryGetValue(OturumCerezi, out var eski)) oturumlar.TryRemove(eski, out _);
            ctx.Response.Cookies.Delete(OturumCerezi);
            var cfg = ctx.RequestServices.GetRequiredService<IConfiguration>();
            if (form["UserName"] != cfg["Ecza1:KullaniciAdi"] || form["Password"] != cfg["Ecza1:Sifre"]
                || string.IsNullOrEmpty(cfg["Ecza1:KullaniciAdi"]))
                return GirisSayfasi("Kullanıcı adı veya şifre hatalı.");
            var token = Guid.NewGuid().ToString("N");
            oturumlar[token] = DateTimeOffset.UtcNow;
            ctx.Response.Cookies.Append(OturumCerezi, token, new CookieOptions { HttpOnly = true, Path = "/" });
            return Results.Redirect("/");
        });

        app.MapPost("/Product/GetProductList", async (HttpContext ctx) =>
        {
            if (!OturumVar(ctx.Request)) return Results.Redirect("/Home/Login");
            var form = await ctx.Request.ReadFormAsync();
            var anahtar = new string(form["SearchKey"].ToString().Where(char.IsDigit).ToArray());
            var metin = form["SearchText"].ToString().Trim();
            var bulunan = urunler
                .Where(u => (anahtar.Length > 0 && u.Barkod == anahtar)
                    || (metin.Length > 0 && u.Name.Contains(metin, StringComparison.CurrentCultureIgnoreCase)))
                .ToList();
            var boyut = int.TryParse(form["PageSize"], out var b) && b > 0 ? b : 20;
            var sayfa = int.TryParse(form["PageNumber"], out var s) && s > 0 ? s : 1;
            return Results.Json(new
            {
                Data = bulunan.Skip((sayfa - 1) * boyut).Take(boyut).Select(u => new
                {
                    u.Id,
                    u.Name,
                    UserProductCount = u.Ilanlar.Count(i => i.Stock > 0),
                    MinPrice = u.Ilanlar.Where(i => i.Stock > 0).Select(i => (decimal?)i.Price).Min(),
                }),
                TotalCount = bulunan.Count,
            }, Json);
        });

        app.MapPost("/Shop/SearchSiteProductListUserProducts", async (HttpContext ctx) =>
        {
            if (!OturumVar(ctx.Request)) return Results.Redirect("/Home/Login");
            var form = await ctx.Request.ReadFormAsync();
            var urun = int.TryParse(form["id"], out var id) ? urunler.FirstOrDefault(u => u.Id == id) : null;
            return Results.Json(new { Data = urun?.Ilanlar.OrderBy(i => i.Price).ToList() ?? [] }, Json);
        });

        return app;
    }

    private static IResult GirisSayfasi(string? hata) => Results.Content(
        "<!DOCTYPE html><html><body><h1>Ecza1 Giriş</h1>"
        + (hata is null ? "" : $"<p class=\"error\">{hata}</p>")
        + "<form method=\"post\" action=\"/Home/Login\"><input name=\"UserName\"><input name=\"Password\" type=\"password\">"
        + "<button>Giriş</button></form></body></html>",
        "text/html; charset=utf-8");

    private sealed record Veri(List<Urun> Urunler);

    private sealed record Urun(int Id, string Barkod, string Name, List<Ilan> Ilanlar);

    private sealed record Ilan(string UserName, string? PharmacyName, bool IsWarehouse, int Stock,
        string? ExpirationDate, decimal Price, string? Campaign);
}
