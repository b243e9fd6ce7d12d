/*
 * Defines the default brand and source lists used to seed the catalog. Brands pairs each display
 * name with a slug, and each source names the brands it covers by those slugs in BrandSlugs, so a
 * slug has to be spelled the same in both lists. Most sources come from three private factory
 * methods that fix the type, status, crawl flag, interval and priority for each kind of source.
 * The wholesaler and manual entries are written out in full because their settings differ.
 */
using EczaneOtcFiyat.Shared.Catalog;

namespace EczaneOtcFiyat.Catalog;

/// <summary>Varsayılan marka ve kaynak listesi.</summary>
public static class CatalogSeedData
{
    /// <summary>
    /// Slugs are lowercase ASCII, with spaces turned into hyphens and accents and apostrophes
    /// dropped, as in "Stérimar" to "sterimar" and "Nature's Supreme" to "natures-supreme". They
    /// are not always derived from the name ("Imuneks Farma" is "imuneks"), so keep each one as
    /// written rather than regenerating it.
    /// </summary>
    public static IReadOnlyList<CatalogBrandSeed> Brands { get; } =
    [
        new("Velavit", "velavit"),
        new("Bionorica", "bionorica"),
        new("CeraVe", "cerave"),
        new("La Roche-Posay", "la-roche-posay"),
        new("Vichy", "vichy"),
        new("Nature's Supreme", "natures-supreme"),
        new("Sebamed", "sebamed"),
        new("Mustela", "mustela"),
        new("TTO", "tto"),
        new("New Life", "new-life"),
        new("Vitafenix", "vitafenix"),
        new("Dercos", "dercos"),
        new("Solante", "solante"),
        new("ProZinc", "prozinc"),
        new("Bioxcin", "bioxcin"),
        new("Caudalie", "caudalie"),
        new("Assos", "assos"),
        new("Wellcare", "wellcare"),
        new("Sambucol", "sambucol"),
        new("Strepsils", "strepsils"),
        new("NBL", "nbl"),
        new("Stérimar", "sterimar"),
        new("Sinomarin", "sinomarin"),
        new("Lapitak", "lapitak"),
        new("Tuba", "tuba"),
        new("Bestiron", "bestiron"),
        new("Sorvagen", "sorvagen"),
        new("Newday", "newday"),
        new("BlefariTTO", "blefaritto"),
        new("Biotrue", "biotrue"),
        new("YouPlus", "youplus"),
        new("Otacı", "otaci"),
        new("b-good", "b-good"),
        new("Roll Bant", "roll-bant"),
        new("Curaprox", "curaprox"),
        new("Sanitabant", "sanitabant"),
        new("Solgar", "solgar"),
        new("VeNatura", "venatura"),
        new("Orzax", "orzax"),
        new("Ocean", "ocean"),
        new("Imuneks Farma", "imuneks"),
    ];

    /// <summary>
    /// A source whose name joins two labels with a slash covers two brand slugs, for example the
    /// entry listing "vichy" and "dercos". The three hand-built entries leave crawling disabled,
    /// and two of them set BaseUrl to null. They use priorities 1, 90 and 95, outside the 10, 15
    /// and 40 set by the factory methods. The wholesaler, the manual entry and the secondary search
    /// sources list no brand slugs.
    /// </summary>
    public static IReadOnlyList<CatalogSourceSeed> Sources { get; } =
    [
        Official("VELAVIT", "Velavit", "https://www.velavit.com/", ["velavit"]),
        Official("BIONORICA", "Bionorica", "https://www.bionorica.com.tr/", ["bionorica"]),
        Official("CERAVE", "CeraVe", "https://www.cerave.com.tr/", ["cerave"]),
        Official("LAROCHEPOSAY", "La Roche-Posay", "https://www.laroche-posay.com.tr/", ["la-roche-posay"]),
        Official("VICHY_OFFICIAL", "Vichy / Dercos", "https://www.vichy.com.tr/", ["vichy", "dercos"]),
        Official("NATURES_SUPREME", "Nature's Supreme", "https://www.naturessupreme.com/", ["natures-supreme"]),
        Official("SEBAMED", "Sebamed", "https://www.perrigo.com.tr/markalarimiz/sebamed", ["sebamed"]),
        Official("MUSTELA", "Mustela", "https://www.mustela.com.tr/", ["mustela"]),
        Official("TTO_OFFICIAL", "TTO / BlefariTTO", "https://tto.com.tr/", ["tto", "blefaritto"]),
        Official("NEWLIFE", "New Life", "https://newlife.com.tr/", ["new-life"]),
        Official("VITAFENIX", "Vitafenix", "https://www.vitafenix.com/", ["vitafenix"]),
        Official("SOLANTE", "Solante", "https://solante.com/", ["solante"]),
        Official("PROZINC", "ProZinc", "https://www.biotalab.com/", ["prozinc"]),
        Official("BIOXCIN", "Bioxcin", "https://www.bioxcin.com.tr/", ["bioxcin"]),
        Official("CAUDALIE", "Caudalie", "https://tr.caudalie.com/", ["caudalie"]),
        Official("ASSOS", "Assos", "https://assospharma.com/", ["assos"]),
        Official("WELLCARE", "Wellcare", "https://www.wellcaretr.com/tr", ["wellcare"]),
        Official("SAMBUCOL", "Sambucol", "https://www.sambucol.com.tr/", ["sambucol"]),
        Official("TUKETICI_SAGLIGI", "Strepsils / YouPlus", "https://www.tuketicisagligi.com.tr/", ["strepsils", "youplus"]),
        Official("NBL", "NBL", "https://nblturkiye.com/", ["nbl"]),
        Official("STERIMAR", "Stérimar", "https://www.sterimar.com.tr/", ["sterimar"]),
        Official("SINOMARIN", "Sinomarin", "https://www.sinomarin.com/", ["sinomarin"]),
        Official("LAPITAK", "Lapitak", "https://lapitak.com/", ["lapitak"]),
        Official("KURTSAN", "Tuba / Roll Bant", "https://www.kurtsan.com/tr/", ["tuba", "roll-bant"]),
        Official("BESTIRON", "Bestiron", "https://valensilac.com/", ["bestiron"]),
        Official("SORVAGEN", "Sorvagen", "https://www.sorvagen.com/", ["sorvagen"]),
        Official("NEWDAY", "Newday", "https://www.rcfarma.com/", ["newday"]),
        Official("BIOTRUE", "Biotrue", "https://www.bausch.com.tr/", ["biotrue"]),
        Official("OTACI", "Otacı", "https://otaci.com/", ["otaci"]),
        Official("BGOOD", "b-good", "https://bgood.com.tr/", ["b-good"]),
        Official("CURAPROX", "Curaprox", "https://curaproxturkiye.com/", ["curaprox"]),
        ActiveOfficial("SOLGAR_OFFICIAL", "Solgar", "https://solgar.com.tr/", ["solgar"]),
        ActiveOfficial("VENATURA_OFFICIAL", "VeNatura", "https://venatura.com.tr/", ["venatura"]),
        Official("ORZAX", "Orzax / Ocean", "https://www.orzax.com.tr/", ["orzax", "ocean"]),
        ActiveOfficial("IMUNEKS_OFFICIAL", "Imuneks Farma", "https://imuneksfarma.com/", ["imuneks"]),
        new CatalogSourceSeed(
            "SANCAK",
            "Sancak Ecza",
            "https://eticaret.sancakecza.com.tr/Drug/ManufacturerItems",
            CatalogSourceType.Wholesaler,
            CatalogSourceStatus.Active,
            false,
            TimeSpan.FromDays(7),
            1,
            []),
        new CatalogSourceSeed(
            "SANITABANT",
            "Sanitabant",
            null,
            CatalogSourceType.Distributor,
            CatalogSourceStatus.Manual,
            false,
            TimeSpan.FromDays(30),
            90,
            ["sanitabant"]),
        new CatalogSourceSeed(
            "MANUAL",
            "Manuel / link",
            null,
            CatalogSourceType.Distributor,
            CatalogSourceStatus.Manual,
            false,
            TimeSpan.FromDays(30),
            95,
            []),
        Secondary("DERMOKOZMETIKA", "Dermokozmetika", "https://www.dermokozmetika.com.tr/"),
        Secondary("DERMOECZANEM", "Dermoeczanem", "https://www.dermoeczanem.com/"),
        Secondary("ECZASEPETI", "Eczasepeti", "https://www.eczasepeti.com/"),
        Secondary("RECETE", "Reçete", "https://www.recete.com/"),
    ];

    /// <summary>
    /// Official manufacturer site awaiting review: status Review, crawling off, weekly interval,
    /// priority 10. Most entries in Sources use this.
    /// </summary>
    private static CatalogSourceSeed Official(string code, string name, string url, IReadOnlyList<string> brands) =>
        new(code, name, url, CatalogSourceType.ManufacturerOfficialWebsite, CatalogSourceStatus.Review, false,
            TimeSpan.FromDays(7), 10, brands);

    /// <summary>
    /// Same source type as Official, but already Active with crawling on and priority 15. The
    /// seven-day interval is the only setting shared with Official.
    /// </summary>
    private static CatalogSourceSeed ActiveOfficial(string code, string name, string url, IReadOnlyList<string> brands) =>
        new(code, name, url, CatalogSourceType.ManufacturerOfficialWebsite, CatalogSourceStatus.Active, true,
            TimeSpan.FromDays(7), 15, brands);

    /// <summary>
    /// Secondary search sources are Active and crawled every 12 hours, more often than the weekly
    /// official sites. They use priority 40 and are not tied to any brand slug.
    /// </summary>
    private static CatalogSourceSeed Secondary(string code, string name, string url) =>
        new(code, name, url, CatalogSourceType.SecondarySearchSource, CatalogSourceStatus.Active, true,
            TimeSpan.FromHours(12), 40, []);
}

/// <summary>
/// Positional record describing one seeded source. Status and CrawlEnabled are set independently:
/// the wholesaler entry is Active yet has CrawlEnabled false. BaseUrl is null for the manual
/// entries, and BrandSlugs may be empty.
/// </summary>
public sealed record CatalogSourceSeed(
    string Code,
    string Name,
    string? BaseUrl,
    CatalogSourceType SourceType,
    CatalogSourceStatus Status,
    bool CrawlEnabled,
    TimeSpan CrawlInterval,
    int Priority,
    IReadOnlyList<string> BrandSlugs);
