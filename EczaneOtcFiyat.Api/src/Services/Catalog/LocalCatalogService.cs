/*
 * Holds the local catalogue that the home screen completes partial barcodes and names scanned
 * products from: a LocalCatalogIndex built from the central server's catalogue snapshot (GET
 * api/catalog/snapshot, gzip JSON read with CatalogSnapshotCodec). The snapshot's bytes are kept in
 * the app-data folder, so the next start loads the kept one at once; Start fetches a fresh one now
 * and whenever a session opens. Signed out nothing is fetched, and a failed fetch keeps what is
 * held. Until some snapshot is loaded IsReady is false and the searches answer nothing.
 */
using EczaneOtcFiyat.Api.Desktop;
using EczaneOtcFiyat.Api.Services.Auth;
using EczaneOtcFiyat.Catalog;
using EczaneOtcFiyat.Shared.Catalog;

namespace EczaneOtcFiyat.Api.Services.Catalog;

/// <summary>Çevrimdışı katalog: eksik barkod tamamlama ve barkoddan ürün adı.</summary>
public interface ILocalCatalogService
{
    bool IsReady { get; }

    IReadOnlyList<CatalogSearchHitDto> Search(string query);

    IReadOnlyList<IncompleteBarcodeMatch> ResolveIncompleteBarcode(string scanned);
}

public sealed class LocalCatalogService : ILocalCatalogService
{
    private readonly IHttpClientFactory _httpFactory;
    private readonly ILicenseAuthService _auth;
    private readonly ILogger<LocalCatalogService> _logger;
    private readonly string _path;
    private volatile LocalCatalogIndex? _index;
    private int _started;

    public LocalCatalogService(IHttpClientFactory httpFactory, ILicenseAuthService auth,
        ILogger<LocalCatalogService> logger, string? path = null)
    {
        _httpFactory = httpFactory;
        _auth = auth;
        _logger = logger;
        _path = path ?? Path.Combine(DesktopAppBootstrap.GetAppDataDirectory(), "katalog-snapshot.json.gz");
        try
        {
            if (File.Exists(_path))
                _index = new LocalCatalogIndex(CatalogSnapshotCodec.Decode(File.ReadAllBytes(_path)));
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Kayıtlı katalog okunamadı.");
        }
    }

    public bool IsReady => _index is not null;

    public IReadOnlyList<CatalogSearchHitDto> Search(string query) => _index?.Search(query) ?? [];

    public IReadOnlyList<IncompleteBarcodeMatch> ResolveIncompleteBarcode(string scanned) =>
        _index?.ResolveIncompleteBarcode(scanned) ?? [];

    /// <summary>Taze katalogu şimdi ve her oturum açılışında indirir.</summary>
    public void Start()
    {
        if (Interlocked.Exchange(ref _started, 1) != 0)
            return;
        _auth.StateChanged += () => _ = YenileAsync();
        _ = YenileAsync();
    }

    /// <summary>Oturum açıksa sunucunun katalog paketini indirip yükler ve saklar.</summary>
    public async Task YenileAsync()
    {
        using var request = LicenseServerRequest.Create(_auth, HttpMethod.Get, "api/catalog/snapshot");
        if (request is null)
            return;

        try
        {
            using var response = await _httpFactory.CreateClient("LicenseServer").SendAsync(request);
            if (!response.IsSuccessStatusCode)
                return;

            var bytes = await response.Content.ReadAsByteArrayAsync();
            _index = new LocalCatalogIndex(CatalogSnapshotCodec.Decode(bytes));
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            await File.WriteAllBytesAsync(_path, bytes);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Katalog paketi indirilemedi.");
        }
    }
}
