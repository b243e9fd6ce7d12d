/*
 * Dispatches a source code to its page parser and returns every result as a list, so
 * single-product and multi-product parsers are handled alike. Parse returns ParseMany's first
 * item, or null when the list is empty.
 */
namespace EczaneOtcFiyat.Catalog;

public static class SecondaryParserRegistry
{
    public static SecondaryProduct? Parse(string sourceCode, string pageContent, string canonicalUrl) =>
        ParseMany(sourceCode, pageContent, canonicalUrl).FirstOrDefault();

    /// <summary>
    /// The code is upper-cased with the invariant culture before matching, so "recete" selects
    /// ReceteCatalog. Any unmatched code goes to GenericSecondaryParser as originally given.
    /// </summary>
    public static IReadOnlyList<SecondaryProduct> ParseMany(string sourceCode, string pageContent, string canonicalUrl) =>
        sourceCode.ToUpperInvariant() switch
        {
            DermokozmetikaSecondaryParser.SourceCode => Wrap(DermokozmetikaSecondaryParser.Parse(pageContent, canonicalUrl)),
            DermoeczanemCatalog.SourceCode => Wrap(DermoeczanemCatalog.Parse(pageContent, canonicalUrl)),
            EczasepetiCatalog.SourceCode => Wrap(EczasepetiCatalog.Parse(pageContent, canonicalUrl)),
            ReceteCatalog.SourceCode => Wrap(ReceteCatalog.Parse(pageContent, canonicalUrl)),
            VenaturaOfficialParser.SourceCode => Wrap(VenaturaOfficialParser.Parse(pageContent, canonicalUrl)),
            SolgarOfficialParser.SourceCode => SolgarOfficialParser.ParseMany(pageContent, canonicalUrl),
            ImuneksOfficialParser.SourceCode => ImuneksOfficialParser.ParseMany(pageContent, canonicalUrl),
            _ => Wrap(GenericSecondaryParser.Parse(sourceCode, pageContent, canonicalUrl))
        };

    private static IReadOnlyList<SecondaryProduct> Wrap(SecondaryProduct? product) =>
        product is null ? [] : [product];

    /// <summary>
    /// Holds four of the seven codes the switch recognizes; the three official brand sources are
    /// not included.
    /// </summary>
    public static IReadOnlyList<string> ActiveSourceCodes { get; } =
    [
        DermokozmetikaSecondaryParser.SourceCode,
        DermoeczanemCatalog.SourceCode,
        EczasepetiCatalog.SourceCode,
        ReceteCatalog.SourceCode
    ];
}
