/*
 * Keeps the signed-in account's order lines of the last seven days for the orders page. The lines
 * come from the central server (GET api/workspace/orders with the session's bearer token; signed
 * out, nothing is sent). This version reads no depot site itself, so a full refresh (YenileAsync)
 * is a server read that also stamps SonYenilemeUtc, and SunucudanYenileAsync re-reads the server's
 * lines alone. Lines of an unknown depot are left out. Start runs YenileAsync every
 * YenilemeAraligi while someone is signed in; signing out or another account drops what is held.
 * Changed is raised outside the lock after each change.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using EczaneOtcFiyat.Api.Configuration;
using EczaneOtcFiyat.Api.Models;
using EczaneOtcFiyat.Api.Services.Auth;
using EczaneOtcFiyat.Shared.ScraperHealth;
using EczaneOtcFiyat.Shared.Workspace;
using Microsoft.Extensions.Options;

namespace EczaneOtcFiyat.Api.Desktop;

/// <summary>
/// Hesabın depolardaki son siparişlerini merkezi sunucudan okur ve Siparişlerim sayfasına verir.
/// </summary>
public sealed class SiparisSyncService : IDisposable
{
    public static TimeSpan YenilemeAraligi { get; } = TimeSpan.FromMinutes(10);

    public static TimeZoneInfo TurkiyeSaati { get; } = TurkiyeSaatiBul();

    private static readonly TimeSpan GecmisSuresi = TimeSpan.FromDays(7);
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly IHttpClientFactory _httpFactory;
    private readonly ILicenseAuthService _auth;
    private readonly IOptionsMonitor<DepoAyarlari> _depoAyarlari;
    private readonly ILogger<SiparisSyncService> _logger;
    private readonly object _lock = new();
    private readonly CancellationTokenSource _dur = new();
    private IReadOnlyList<SiparisKaydi> _son = [];
    /// <summary>The account the held lines, times and error belong to; null when nothing is held.</summary>
    private Guid? _hesap;
    private int _yenileniyor;
    private int _started;

    public SiparisSyncService(IHttpClientFactory httpFactory, ILicenseAuthService auth,
        IOptionsMonitor<DepoAyarlari> depoAyarlari, ILogger<SiparisSyncService> logger)
    {
        _httpFactory = httpFactory;
        _auth = auth;
        _depoAyarlari = depoAyarlari;
        _logger = logger;
        _auth.StateChanged += OnAuthChanged;
    }

    public event Action? Changed;

    /// <summary>Son başarılı tam yenilemenin zamanı (UTC).</summary>
    public DateTime? SonYenilemeUtc { get; private set; }

    public bool Yenileniyor => Volatile.Read(ref _yenileniyor) == 1;

    public string? SonHata { get; private set; }

    /// <summary>Son yenilemede siparişler hiçbir kaynaktan okunamadı.</summary>
    public bool TumDepolarBasarisiz { get; private set; }

    /// <summary>Sipariş geçmişi okunan altı depodan (Selçuk, Nevzat, Alliance, Sancak, BEK, Farmazon) giriş bilgisi tanımlı olanlar.</summary>
    public int DesteklenenDepoSayisi
    {
        get
        {
            var d = _depoAyarlari.CurrentValue;
            return new DepoBaglantiAyarlari[] { d.SelcukEcza, d.NevzatEcza, d.AllianceDepo, d.SancakEcza, d.BekDepo, d.Farmazon }
                .Count(DepoCredentialHelper.HasUsernamePassword);
        }
    }

    /// <summary>Son okunan satırlar, yeniden eskiye.</summary>
    public IReadOnlyList<SiparisKaydi> GetSon()
    {
        lock (_lock) return _son;
    }

    public static string DepoAdi(FiyatKaynak kaynak) => kaynak switch
    {
        FiyatKaynak.SelcukEcza => "Selçuk",
        FiyatKaynak.NevzatEcza => "Nevzat",
        FiyatKaynak.AllianceDepo => "Alliance",
        FiyatKaynak.SancakEcza => "Sancak",
        FiyatKaynak.BekDepo => "BEK",
        _ => ScraperSourceCatalog.GetDisplayName(kaynak.ToString()),
    };

    /// <summary>Aynı ürünün tekrar siparişinin uyarıldığı süre; her depoda son 24 saat.</summary>
    public static TimeSpan UyariPenceresiOf(FiyatKaynak kaynak) => TimeSpan.FromHours(24);

    /// <summary>Tekrar sayımı için ürün adı: Türkçe harfler sadeleşir (İ/ı → I, Ş → S ...), büyük harf,
    /// harf ve rakam dışı karakterler tek boşluk.</summary>
    public static string NormalizeAd(string ad)
    {
        var sb = new StringBuilder(ad?.Length ?? 0);
        foreach (var ch in ad ?? string.Empty)
        {
            sb.Append(ch switch
            {
                'İ' or 'ı' => 'I',
                'Ş' or 'ş' => 'S',
                'Ğ' or 'ğ' => 'G',
                'Ü' or 'ü' => 'U',
                'Ö' or 'ö' => 'O',
                'Ç' or 'ç' => 'C',
                _ when char.IsLetterOrDigit(ch) => char.ToUpperInvariant(ch),
                _ => ' '
            });
        }
        return string.Join(' ', sb.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>Yenileme döngüsünü başlatır (bir kez).</summary>
    public void Start()
    {
        if (Interlocked.Exchange(ref _started, 1) == 0)
            _ = DonguAsync(_dur.Token);
    }

    /// <summary>Tam yenileme: siparişleri okur ve son yenileme zamanını yazar. Oturum yoksa bir şey göndermez.</summary>
    public async Task YenileAsync()
    {
        if (!_auth.IsAuthenticated || Interlocked.Exchange(ref _yenileniyor, 1) == 1)
            return;

        Changed?.Invoke();
        var basarili = false;
        try
        {
            basarili = await OkuAsync();
        }
        finally
        {
            lock (_lock)
            {
                TumDepolarBasarisiz = !basarili;
                if (basarili)
                    SonYenilemeUtc = DateTime.UtcNow;
            }
            Volatile.Write(ref _yenileniyor, 0);
        }
        Changed?.Invoke();
    }

    /// <summary>Hesabın sipariş satırlarını merkezi sunucudan yeniden okur.</summary>
    public Task SunucudanYenileAsync() => OkuAsync();

    private async Task<bool> OkuAsync()
    {
        var session = _auth.Current;
        var token = session?.AccessToken;
        if (session is null || string.IsNullOrWhiteSpace(token))
            return false;

        List<SiparisKaydi>? satirlar = null;
        string? hata = null;
        try
        {
            var http = _httpFactory.CreateClient("LicenseServer");
            using var request = new HttpRequestMessage(HttpMethod.Get, "api/workspace/orders");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var response = await http.SendAsync(request);
            if (response.IsSuccessStatusCode)
            {
                var body = await response.Content.ReadFromJsonAsync<WorkspaceOrderListDto>(JsonOptions);
                var sinir = DateTime.UtcNow - GecmisSuresi;
                satirlar = (body?.Items ?? []).Select(SiparisKaydi.Of).OfType<SiparisKaydi>()
                    .Where(s => s.ZamanUtc >= sinir)
                    .OrderByDescending(s => s.ZamanUtc)
                    .ToList();
            }
            else
            {
                hata = LicenseServerRequest.HataMetni(response.StatusCode);
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException or JsonException)
        {
            _logger.LogWarning(ex, "Siparişler sunucudan okunamadı.");
            hata = "Sunucuya ulaşılamadı.";
        }

        lock (_lock)
        {
            // A session that changed during the read has its own lines; this answer is dropped.
            if (_auth.Current?.AccessToken != token)
                return false;
            _hesap = session.AccountId;
            if (satirlar is not null)
                _son = satirlar;
            SonHata = hata is null ? null : "Siparişler okunamadı: " + hata;
        }
        Changed?.Invoke();
        return hata is null;
    }

    private async Task DonguAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(YenilemeAraligi);
        try
        {
            while (await timer.WaitForNextTickAsync(ct))
            {
                if (_auth.IsAuthenticated)
                    await YenileAsync();
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void OnAuthChanged()
    {
        var hesap = _auth.IsAuthenticated ? _auth.Current!.AccountId : (Guid?)null;
        lock (_lock)
        {
            if (_hesap is null || _hesap == hesap)
                return;
            _hesap = null;
            _son = [];
            SonYenilemeUtc = null;
            SonHata = null;
            TumDepolarBasarisiz = false;
        }
        Changed?.Invoke();
    }


    private static TimeZoneInfo TurkiyeSaatiBul()
    {
        try
        {
            return TimeZoneInfo.FindSystemTimeZoneById("Europe/Istanbul");
        }
        catch (Exception ex) when (ex is TimeZoneNotFoundException or InvalidTimeZoneException)
        {
            // Türkiye 2016'dan beri yıl boyu UTC+3'tedir.
            return TimeZoneInfo.CreateCustomTimeZone("Turkey", TimeSpan.FromHours(3), "Türkiye", "Türkiye");
        }
    }

    public void Dispose()
    {
        _dur.Cancel();
        _auth.StateChanged -= OnAuthChanged;
    }
}
