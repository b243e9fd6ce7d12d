/*
 * Says which price sources the screens show and in which order: every source of the catalogue
 * (ScraperSourceCatalog.All), in catalogue order. This version offers no screen that hides or
 * reorders them, so nothing is stored and the choice never changes; Changed is there for the views
 * that redraw on a change and is never raised.
 */
using EczaneOtcFiyat.Api.Models;
using EczaneOtcFiyat.Shared.ScraperHealth;

namespace EczaneOtcFiyat.Api.Desktop;

/// <summary>Gösterilen kaynaklar, gösterim sırasıyla.</summary>
public sealed record DepoKartGorunumAyari(IReadOnlyList<FiyatKaynak> Kaynaklar)
{
    public IEnumerable<FiyatKaynak> GetVisibleOrderedSources() => Kaynaklar;
}

/// <summary>Depo kartlarının görünürlüğü ve sırası.</summary>
public sealed class DepoKartGorunumService
{
    public DepoKartGorunumAyari Current { get; } = new(ScraperSourceCatalog.All
        .Select(s => Enum.TryParse<FiyatKaynak>(s.Key, out var k) ? k : (FiyatKaynak?)null)
        .OfType<FiyatKaynak>()
        .ToList());

    public event Action? Changed { add { } remove { } }
}
