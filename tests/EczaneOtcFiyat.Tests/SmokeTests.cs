using EczaneOtcFiyat.Catalog;

namespace EczaneOtcFiyat.Tests;

public class SmokeTests
{
    [Fact]
    public void Classify_name_is_queried_in_catalog()
    {
        Assert.True(CatalogSearchCoordinator.ShouldQueryCatalog(SearchIntent.Classify("parol")));
    }
}
