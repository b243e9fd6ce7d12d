/*
 * Runs the mobile devices settings page: it loads the relay setting and the linked phone list at
 * start, saves the relay toggle, and requests a pairing code that it shows as an SVG QR with a
 * live countdown. The countdown loop runs off the render thread and sends each update through
 * InvokeAsync. Every fifth tick it also reloads the device list, so a newly paired phone shows up.
 * Each async handler sets a busy flag and clears it in finally. Dispose unhooks the hub event and
 * stops the countdown.
 */
using EczaneOtcFiyat.Api.Desktop;
using EczaneOtcFiyat.Api.Services.Auth;
using EczaneOtcFiyat.Api.Services.Common;
using EczaneOtcFiyat.Shared.Mobile;
using Microsoft.AspNetCore.Components;

namespace EczaneOtcFiyat.Api.Components.Pages;

public partial class AyarlarMobil : ComponentBase, IDisposable
{
    [Inject] private DesktopSettingsService Settings { get; set; } = default!;
    [Inject] private AccountHubClient Hub { get; set; } = default!;
    [Inject] private MobileDevicesClient MobileClient { get; set; } = default!;

    private bool _allowsRelay = true;
    private bool _savingRelay;

    private bool _creatingCode;
    private bool _loadingDevices;
    private Guid? _revokingId;

    private MobilePairingCodeResponse? _pairingCode;
    private string? _qrSvg;
    private int _remainingSeconds;
    private string? _qrError;
    private string? _devicesError;
    private List<MobileDeviceDto> _devices = new();

    private PeriodicTimer? _countdownTimer;
    private CancellationTokenSource? _countdownCts;

    protected override async Task OnInitializedAsync()
    {
        _allowsRelay = Settings.LoadAllowsMobileRelay();
        Hub.Connected += OnHubConnected;
        await LoadDevicesAsync();
    }

    /// <summary>
    /// Connected may fire off the render thread, so the re-render goes through InvokeAsync; the
    /// returned task is discarded.
    /// </summary>
    private void OnHubConnected() => _ = InvokeAsync(StateHasChanged);

    private async Task OnRelayToggledAsync(ChangeEventArgs e)
    {
        // Takes the checkbox value as a bool, otherwise parses its text; a null or unparsable
        // value counts as false.
        var enabled = e.Value is bool b ? b : bool.TryParse(e.Value?.ToString(), out var parsed) && parsed;
        _allowsRelay = enabled;
        _savingRelay = true;
        try
        {
            await Settings.SaveAllowsMobileRelayAsync(enabled);
            // The hub flag is set before re-registering so the registration carries the new value.
            Hub.AllowsMobileRelay = enabled;
            await Hub.RegisterDesktopWorkerAsync();
        }
        finally
        {
            _savingRelay = false;
        }
    }

    private async Task CreateQrAsync()
    {
        _creatingCode = true;
        _qrError = null;
        try
        {
            var (response, error) = await MobileClient.CreatePairingCodeAsync();
            if (response is null)
            {
                _qrError = error ?? "QR kodu oluşturulamadı.";
                return;
            }

            _pairingCode = response;
            _qrSvg = QrCodeSvgGenerator.GenerateSvg(response.QrPayload);
            // Rounds up and never goes below 1, so the QR shows even if it arrives near expiry;
            // for example, 119.2 s left gives 120, shown as 02:00.
            _remainingSeconds = Math.Max(1, (int)Math.Ceiling((response.ExpiresAt - DateTimeOffset.UtcNow).TotalSeconds));
            StartCountdown();
        }
        finally
        {
            _creatingCode = false;
        }
    }

    private void StartCountdown()
    {
        // Cancels any running countdown first, so creating a new QR never leaves two loops
        // ticking.
        StopCountdown();
        _countdownCts = new CancellationTokenSource();
        var token = _countdownCts.Token;
        _countdownTimer = new PeriodicTimer(TimeSpan.FromSeconds(1));
        // Kept in a local so the loop keeps its own timer after StopCountdown nulls the field.
        var timer = _countdownTimer;

        _ = Task.Run(async () =>
        {
            var ticks = 0;
            try
            {
                while (await timer.WaitForNextTickAsync(token))
                {
                    ticks++;
                    // Computed from ExpiresAt on every tick instead of counting down, so late
                    // ticks cause no drift; a null code counts as expired.
                    var remaining = _pairingCode is null
                        ? 0
                        : Math.Max(0, (int)Math.Ceiling((_pairingCode.ExpiresAt - DateTimeOffset.UtcNow).TotalSeconds));

                    await InvokeAsync(async () =>
                    {
                        _remainingSeconds = remaining;
                        // Reloads the device list about every 5 seconds while the code is valid.
                        if (ticks % 5 == 0)
                            await LoadDevicesAsync();
                        StateHasChanged();
                    });

                    // The last render at zero hides the countdown and the QR; the loop then ends.
                    if (remaining <= 0)
                        break;
                }
            }
            catch (OperationCanceledException)
            {
            }
        }, token);
    }

    private void StopCountdown()
    {
        _countdownCts?.Cancel();
        _countdownCts?.Dispose();
        _countdownCts = null;
        _countdownTimer?.Dispose();
        _countdownTimer = null;
    }

    private async Task LoadDevicesAsync()
    {
        _loadingDevices = true;
        _devicesError = null;
        try
        {
            var (devices, error) = await MobileClient.ListDevicesAsync();
            if (error is not null)
            {
                _devicesError = error;
                return;
            }

            // A null list with no error is shown as empty.
            _devices = devices ?? new List<MobileDeviceDto>();
        }
        finally
        {
            _loadingDevices = false;
        }
    }

    private async Task RevokeAsync(Guid deviceId)
    {
        _revokingId = deviceId;
        _devicesError = null;
        try
        {
            var (ok, error) = await MobileClient.RevokeDeviceAsync(deviceId);
            if (!ok)
            {
                _devicesError = error ?? "Cihaz bağlantısı kesilemedi.";
                return;
            }

            // Removes the row locally instead of fetching the list again.
            _devices.RemoveAll(x => x.Id == deviceId);
        }
        finally
        {
            _revokingId = null;
        }
    }

    /// <summary>
    /// For example, 125 seconds gives "02:05".
    /// </summary>
    private static string FormatRemaining(int totalSeconds)
    {
        var minutes = totalSeconds / 60;
        var seconds = totalSeconds % 60;
        return $"{minutes:00}:{seconds:00}";
    }

    public void Dispose()
    {
        Hub.Connected -= OnHubConnected;
        StopCountdown();
    }
}
