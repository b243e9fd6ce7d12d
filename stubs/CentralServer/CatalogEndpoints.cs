/*
 * Catalogue endpoints of the central server stand-in, over the products in katalog.json: the name
 * search (the Catalog library's LocalCatalogIndex over the catalogue), the whole catalogue as the
 * desktop's offline snapshot (gzip JSON written with CatalogSnapshotCodec), and catalogue issue
 * reports, kept in memory per account. Each product's variant id is derived from its name, so the
 * snapshot is the same at every start. A request without a bearer token answers 401.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using EczaneOtcFiyat.Catalog;
using EczaneOtcFiyat.Shared.Catalog;

namespace EczaneOtcFiyat.Stubs.CentralServer;

public static class CatalogEndpoints
{
    private static readonly Dictionary<string, List<CatalogIssueReportRequest>> Bildirimler = new();

    private sealed record Veri(long Version, List<Urun> Urunler);

    private sealed record Urun(string Brand, string ProductName, string? DosageForm, string? PackageDisplay, int? UnitCount, string? Barcode);

    public static void MapCatalog(this WebApplication app)
    {
        var veri = JsonSerializer.Deserialize<Veri>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "katalog.json")))!;
        var snapshot = new CatalogSnapshotDto
        {
            Version = veri.Version,
            PublishedAt = File.GetLastWriteTimeUtc(Path.Combine(AppContext.BaseDirectory, "katalog.json")),
            Items = veri.Urunler.Select(u => new CatalogSnapshotItemDto
            {
                VariantId = new Guid(MD5.HashData(Encoding.UTF8.GetBytes(u.ProductName))),
                FamilyId = new Guid(MD5.HashData(Encoding.UTF8.GetBytes(u.Brand))),
                Brand = u.Brand,
                ProductName = u.ProductName,
                DosageForm = u.DosageForm,
                PackageDisplay = u.PackageDisplay,
                UnitCount = u.UnitCount,
                Barcode = u.Barcode,
                Barcodes = u.Barcode is null ? [] : [u.Barcode],
                BarcodeStatus = u.Barcode is null ? null : CatalogVerificationStatus.Verified,
                BrandNormalized = TurkishCatalogNormalizer.Normalize(u.Brand),
                NameNormalized = TurkishCatalogNormalizer.Normalize(u.ProductName),
                FamilyNormalized = TurkishCatalogNormalizer.Normalize(u.Brand),
                RegulatoryType = CatalogRegulatoryType.Unknown,
            }).ToList(),
        };
        var index = new LocalCatalogIndex(snapshot);
        var paket = CatalogSnapshotCodec.Encode(snapshot);

        app.MapGet("api/catalog/search", (HttpContext context, string? q) =>
            AuthEndpoints.AccountOf(context) is null ? Results.Unauthorized() : Results.Ok(index.Search(q ?? string.Empty)));

        app.MapGet("api/catalog/snapshot", (HttpContext context) =>
            AuthEndpoints.AccountOf(context) is null ? Results.Unauthorized() : Results.Bytes(paket, "application/gzip"));

        app.MapPost("api/catalog/issues", (HttpContext context, CatalogIssueReportRequest body) =>
        {
            if (AuthEndpoints.AccountOf(context) is not { } hesap)
                return Results.Unauthorized();
            lock (Bildirimler)
            {
                if (!Bildirimler.TryGetValue(hesap, out var liste))
                    Bildirimler[hesap] = liste = [];
                liste.Add(body);
                return Results.Ok(new { Count = liste.Count });
            }
        });
    }
}
