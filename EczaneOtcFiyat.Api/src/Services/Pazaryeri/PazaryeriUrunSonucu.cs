/*
 * The page models the marketplace scrapers fill: one query's result (title, PSF when the site has
 * one, page link, listings) and Capsule's search candidates and product detail.
 */
using EczaneOtcFiyat.Api.Models;

namespace EczaneOtcFiyat.Api.Services.Pazaryeri;

public sealed record PazaryeriUrunSonucu(
    string UrunAdi,
    decimal? Psf,
    string? UrunSayfaUrl,
    IReadOnlyList<PazaryeriIlanOzeti> Ilanlar);

/// <summary>Capsule arama adayı.</summary>
public sealed record CapsuleAday(int Id, string Ad, string Slug, string? Gorsel, int UrunSayisi);

/// <summary>Capsule ürün detayı (SFI yalnızca pozitifse).</summary>
public sealed record CapsuleUrun(int Id, string Ad, string Slug, string? Barkod, decimal? Sfi);
