/*
 * Keeps the SignalR connection to the central server's account hub (<LicenseServer:BaseUrl>hubs/account)
 * open while a session is held, with the session's access token, and closes it on sign-out; it
 * follows ILicenseAuthService.StateChanged once Start has run. A lost connection is retried after
 * 0, 2, 10 and 30 seconds, then every 30 seconds until it is back or the session ends. On every
 * (re)connect it registers this machine as a desktop worker (name, version, whether it relays phone
 * scans) and raises Connected. The server calls "Changed"(area) when an account area changes
 * ("depots", "all", ...), which is raised as Changed. As the mobile bridge's transport, the server's
 * "MobileScanRequested" (a paired phone's scan command) is raised as MobileScanRequested, and each
 * price update goes back through "SendMobilePriceUpdate". The connection's HTTP handler is the named
 * LicenseServer client's.
 */
using System.Reflection;
using EczaneOtcFiyat.Api.Services.Auth;
using EczaneOtcFiyat.Shared.Admin;
using EczaneOtcFiyat.Shared.Mobile;
using Microsoft.AspNetCore.SignalR.Client;

namespace EczaneOtcFiyat.Api.Desktop;

public sealed class AccountHubClient : IMobileBridgeTransport, IDisposable, IAsyncDisposable
{
    private const string HubPath = "hubs/account";

    private readonly ILicenseAuthService _auth;
    private readonly IHttpClientFactory _httpFactory;
    private readonly IHttpMessageHandlerFactory _handlerFactory;
    private readonly ILogger<AccountHubClient> _logger;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private HubConnection? _connection;
    private string? _token;
    private int _started;

    public AccountHubClient(
        ILicenseAuthService auth,
        IHttpClientFactory httpFactory,
        IHttpMessageHandlerFactory handlerFactory,
        ILogger<AccountHubClient> logger)
    {
        _auth = auth;
        _httpFactory = httpFactory;
        _handlerFactory = handlerFactory;
        _logger = logger;
    }

    /// <summary>Sunucu bir hesap alanının değiştiğini bildirdi ("depots", "all", ...).</summary>
    public event Action<string>? Changed;

    /// <summary>Hub bağlantısı kuruldu ya da yeniden kuruldu.</summary>
    public event Action? Connected;

    /// <summary>Eşleşmiş bir telefondan fiyat tarama komutu geldi.</summary>
    public event Action<MobilePriceScanCommandDto>? MobileScanRequested;

    public bool IsConnected => _connection?.State == HubConnectionState.Connected;

    /// <summary>Bu bilgisayar telefon taramalarını yanıtlar mı; kayıtta sunucuya bildirilir.</summary>
    public bool AllowsMobileRelay { get; set; } = true;

    /// <summary>Oturumu izlemeye başlar; oturum açıksa hemen bağlanır. İkinci çağrı bir şey yapmaz.</summary>
    public void Start()
    {
        if (Interlocked.Exchange(ref _started, 1) == 1)
            return;

        _auth.StateChanged += OnAuthChanged;
        OnAuthChanged();
    }

    /// <summary>Bu bilgisayarı hesabın masaüstü çalışanı olarak sunucuya bildirir (bağlı değilse bir şey yapmaz).</summary>
    public async Task RegisterDesktopWorkerAsync()
    {
        var connection = _connection;
        if (connection is not { State: HubConnectionState.Connected })
            return;

        try
        {
            await connection.InvokeAsync("RegisterDesktopWorker", new OnlineDesktopInfoDto
            {
                MachineName = Environment.MachineName,
                AppVersion = (Assembly.GetEntryAssembly() ?? typeof(AccountHubClient).Assembly).GetName().Version?.ToString() ?? string.Empty,
                AllowsMobileRelay = AllowsMobileRelay,
                ConnectedAtUtc = DateTimeOffset.UtcNow
            });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Masaüstü çalışanı hesap hub'ına kaydedilemedi.");
        }
    }

    /// <summary>Fiyat güncellemesini hub üzerinden telefona iletir (bağlı değilse bir şey yapmaz).</summary>
    public async Task SendMobilePriceUpdateAsync(MobilePriceUpdateDto update, CancellationToken cancellationToken)
    {
        var connection = _connection;
        if (connection is not { State: HubConnectionState.Connected })
            return;

        try
        {
            await connection.InvokeAsync("SendMobilePriceUpdate", update, cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Mobil fiyat güncellemesi hub'a gönderilemedi.");
        }
    }

    private void OnAuthChanged() => _ = FollowSessionAsync();

    /// <summary>
    /// Closes the connection when the session's token is gone or replaced, and opens one for the
    /// new token. A failed start clears the held token, so the next session change tries again.
    /// </summary>
    private async Task FollowSessionAsync()
    {
        await _gate.WaitAsync();
        try
        {
            var token = _auth.IsAuthenticated ? _auth.Current?.AccessToken : null;
            if (token == _token)
                return;

            if (_connection is { } old)
            {
                await old.DisposeAsync();
                _connection = null;
            }

            _token = token;
            if (token is null || Create() is not { } connection)
                return;

            try
            {
                await connection.StartAsync();
                _connection = connection;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Hesap hub'ına bağlanılamadı.");
                _token = null;
                await connection.DisposeAsync();
                return;
            }
        }
        finally
        {
            _gate.Release();
        }

        await OnConnectedAsync();
    }

    private HubConnection? Create()
    {
        var baseAddress = _httpFactory.CreateClient("LicenseServer").BaseAddress;
        if (baseAddress is null)
        {
            _logger.LogWarning("LicenseServer:BaseUrl ayarı yok; hesap hub'ına bağlanılmadı.");
            return null;
        }

        var connection = new HubConnectionBuilder()
            .WithUrl(new Uri(baseAddress, HubPath), options =>
            {
                options.AccessTokenProvider = () => Task.FromResult(_auth.Current?.AccessToken);
                options.HttpMessageHandlerFactory = _ => _handlerFactory.CreateHandler("LicenseServer");
            })
            .WithAutomaticReconnect(new KeepRetrying())
            .Build();
        connection.On<string>("Changed", area => Changed?.Invoke(area));
        connection.On<MobilePriceScanCommandDto>("MobileScanRequested", command => MobileScanRequested?.Invoke(command));
        connection.Reconnected += _ => OnConnectedAsync();
        return connection;
    }

    private async Task OnConnectedAsync()
    {
        await RegisterDesktopWorkerAsync();
        Connected?.Invoke();
    }

    public async ValueTask DisposeAsync()
    {
        _auth.StateChanged -= OnAuthChanged;
        if (_connection is { } connection)
            await connection.DisposeAsync();
    }

    public void Dispose() => DisposeAsync().AsTask().GetAwaiter().GetResult();

    /// <summary>The default reconnect steps, with the last one repeated for ever.</summary>
    private sealed class KeepRetrying : IRetryPolicy
    {
        private static readonly TimeSpan[] Delays = [TimeSpan.Zero, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(30)];

        public TimeSpan? NextRetryDelay(RetryContext retryContext) =>
            Delays[Math.Min(retryContext.PreviousRetryCount, Delays.Length - 1)];
    }
}
