/*
 * Hosts the Blazor interface in a borderless WPF window and paints its own caption: colours come
 * from AppThemeService, the pharmacy name, user and licence days come from the auth and access
 * services, and a width-driven layout pass runs through TitleBarYerlesimi. The public quick-access
 * methods move the window between three states: shown, minimized to the taskbar, and concealed
 * (minimized with no taskbar button). Each of them first hops onto the UI thread, so any thread
 * may call them. Closing while the overlay is open conceals the window instead; any other close
 * asks the app to exit. Once the native handle exists, a message hook limits the maximized size to
 * the monitor's work area and native icons are sent.
 */
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using EczaneOtcFiyat.Api.Desktop;
using EczaneOtcFiyat.Api.Services.Auth;
using EczaneOtcFiyat.Shared.Accounts;
using Microsoft.AspNetCore.Components.WebView.Wpf;
using Microsoft.Extensions.Configuration;
using Color = System.Windows.Media.Color;

namespace EczaneOtcFiyat.Desktop;

/// <summary>
/// Özel Windows başlık çubuğu ve yönetilen içerik penceresi.
/// Native başlık sadece oturum kimliğini ve pencere davranışlarını taşır;
/// gezinme ve ürün komutları Blazor header alanında kalır.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// Message and flag values for the user32 calls below: WM_SETICON takes ICON_SMALL or ICON_BIG
    /// as wParam, and MONITOR_DEFAULTTONEAREST makes MonitorFromWindow fall back to the nearest
    /// monitor instead of returning none.
    /// </summary>
    private const int WM_SETICON    = 0x0080;
    private const int WM_GETMINMAXINFO = 0x0024;
    private const int ICON_SMALL    = 0;
    private const int ICON_BIG      = 1;
    private const int MONITOR_DEFAULTTONEAREST = 0x00000002;

    /// <summary>
    /// With bInvert true, flips the caption and taskbar button highlight once to draw attention.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool FlashWindow(nint hWnd, bool bInvert);

    /// <summary>
    /// Used here to deliver WM_SETICON with an HICON as lParam.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

    /// <summary>
    /// Gives the monitor handle that AdjustMaximizedSize measures.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromWindow(IntPtr hwnd, int flags);

    /// <summary>
    /// Fills MONITORINFO, which requires cbSize to be set first.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFO lpmi);

    private readonly DesktopQuickAccessService _quickAccess;
    private readonly ILicenseAuthService _auth;
    private readonly UserAccessService _access;
    private readonly IssueReportUiService _issueReport;
    private readonly GecmisMenuService _gecmisMenu;
    private readonly AppThemeService _theme;
    private readonly IConfiguration _configuration;
    private static readonly CultureInfo Turkish = CultureInfo.GetCultureInfo("tr-TR");
    /// <summary>Pencere simge bellek başvuruları (küçük + büyük).</summary>
    private Icon? _windowIconSmall;
    private Icon? _windowIconLarge;
    /// <summary>
    /// Last non-minimized state, which RestoreWorkspace returns to. It starts as Maximized to match
    /// the XAML WindowState.
    /// </summary>
    private WindowState _restoreState = WindowState.Maximized;
    /// <summary>
    /// Set only through ForceClose; lets OnClosing pass the close through even while the overlay is
    /// open.
    /// </summary>
    private bool _forceClose;
    /// <summary>
    /// True while the window is minimized without a taskbar button for the overlay. It makes
    /// IsQuickAccessOpen false and is cleared by MinimizeToTaskbar, RestoreWorkspace and
    /// OnIsVisibleChanged.
    /// </summary>
    private bool _isConcealed;
    private readonly TitleBarYerlesimi _baslikYerlesimi;
    /// <summary>
    /// Re-entrancy flag for ApplyChromeDensity; it stays true only while a layout pass runs.
    /// </summary>
    private bool _yogunlukUygulaniyor;

    public MainWindow(
        IServiceProvider serviceProvider,
        DesktopQuickAccessService quickAccess,
        ILicenseAuthService auth,
        UserAccessService access,
        IssueReportUiService issueReport,
        GecmisMenuService gecmisMenu,
        AppThemeService theme,
        IConfiguration configuration)
    {
        _quickAccess = quickAccess;
        _auth = auth;
        _access = access;
        _issueReport = issueReport;
        _gecmisMenu = gecmisMenu;
        _theme = theme;
        _configuration = configuration;

        // Must run before anything below touches the named XAML elements, which only exist after
        // it.
        InitializeComponent();

        // Başlık dizilimi: markayı, eczane adını ve sağ işlemleri
        // pencerenin mevcut genişliğine göre yerleştirir.
        _baslikYerlesimi = new TitleBarYerlesimi(new TitleBarYerlesimi.Ogeler
        {
            SolAlan = LeftArea, SagAlan = RightArea,
            EczaneBlogu = PharmacyPanel, SolDugmeler = LeftActions,
            SagDugmeler = RightActions, MarkaResmi = BrandMark,
            MarkaBaslik = BrandTitle, MarkaAltBaslik = BrandSubtitle,
            EczaneLogo = PharmacyLogo, EczaneAdi = PharmacyNameText,
            KullaniciYazisi = UserText,
        });
        // Re-runs the layout when the caption grid's width changes. The layout pass can itself
        // resize the grid, and the flag in ApplyChromeDensity stops that from recursing.
        TitleBarGrid.SizeChanged += (_, __) => ApplyChromeDensity();

        // Components rendered in the WebView resolve services from the same container that built
        // this window.
        BlazorWebView.Services = serviceProvider;
        // Mounts Routes into the element matching "#app" in the host page set in XAML.
        BlazorWebView.RootComponents.Add(new RootComponent
        {
            Selector      = "#app",
            ComponentType = typeof(EczaneOtcFiyat.Api.Components.Routes),
        });

        // The managed icon can be set now, but the native HICONs need an HWND, so they wait for
        // SourceInitialized.
        ApplyManagedWindowIcon();
        LoadChromeImages();

        SourceInitialized += OnSourceInitialized;

        Loaded += OnLoadedAsync;
        Closing += OnClosing;
        IsVisibleChanged += OnIsVisibleChanged;
        Closed += OnWindowClosed;
        // Auth and theme events may arrive off the UI thread; both handlers marshal through the
        // Dispatcher.
        _auth.StateChanged += OnAuthChanged;
        _theme.Changed += OnThemeChanged;
        // Applied in the constructor so the first frame already has the right colours and content.
        // Layout uses the window width here because the caption grid has not been measured yet.
        ApplyWindowTheme(_theme.Current);
        RefreshChrome();
        ApplyChromeDensity();
    }

    /// <summary>
    /// Invoke blocks the raising thread until the brushes are applied.
    /// </summary>
    private void OnThemeChanged(AppThemeState state) =>
        Dispatcher.Invoke(() => ApplyWindowTheme(state));

    /// <summary>Seçili vurgu rengini ve açık/koyu temayı kabuk başlığına uygular.</summary>
    private void ApplyWindowTheme(AppThemeState state)
    {
        // Matches the accent key case-insensitively; an unknown or null key falls back to the
        // first accent.
        var accent = AppThemeService.Accents.FirstOrDefault(
                         a => string.Equals(a.Key, state.Accent, StringComparison.OrdinalIgnoreCase))
                     ?? AppThemeService.Accents[0];
        var primary = ParseColor(accent.PrimaryHex);
        var secondary = ParseColor(accent.SecondaryHex);

        BrandRunFiyat.Foreground = new SolidColorBrush(primary);
        // Horizontal gradient for the 2-pixel accent line: primary at the left edge, secondary 55%
        // of the way across, and primary again at the right edge.
        TitleBarAccentLine.Fill = new LinearGradientBrush(
            new GradientStopCollection
            {
                new GradientStop(primary, 0),
                new GradientStop(secondary, 0.55),
                new GradientStop(primary, 1),
            },
            new System.Windows.Point(0, 0),
            new System.Windows.Point(1, 0));

        // Both branches assign the same set of brushes, so switching themes leaves no stale colour
        // behind. The early return keeps the dark values below for dark themes.
        if (state.IsLight)
        {
            Background = new SolidColorBrush(ParseColor("#E2EAF3"));
            TitleBar.Background = new SolidColorBrush(ParseColor("#FFFFFF"));
            TitleBar.BorderBrush = new SolidColorBrush(ParseColor("#CBD5E1"));
            BrandRunFarma.Foreground = new SolidColorBrush(ParseColor("#020617"));
            BrandSubtitle.Foreground = new SolidColorBrush(ParseColor("#475569"));
            PharmacyNameText.Foreground = new SolidColorBrush(ParseColor("#020617"));
            UserText.Foreground = new SolidColorBrush(ParseColor("#334155"));
            LicenseDivider.Fill = new SolidColorBrush(ParseColor("#CBD5E1"));
            RemainingDaysButton.Foreground = new SolidColorBrush(ParseColor("#047857"));
            var captionForeground = new SolidColorBrush(ParseColor("#334155"));
            MinimizeButton.Foreground = captionForeground;
            MaximizeButton.Foreground = captionForeground;
            CloseButton.Foreground = captionForeground;
            return;
        }

        Background = new SolidColorBrush(ParseColor("#070B14"));
        // Vertical gradient running from the top of the caption to its bottom.
        TitleBar.Background = new LinearGradientBrush(
            ParseColor("#0D1425"), ParseColor("#080D18"),
            new System.Windows.Point(0, 0), new System.Windows.Point(0, 1));
        TitleBar.BorderBrush = new SolidColorBrush(ParseColor("#162238"));
        BrandRunFarma.Foreground = new SolidColorBrush(ParseColor("#F8FAFC"));
        BrandSubtitle.Foreground = new SolidColorBrush(ParseColor("#64748B"));
        PharmacyNameText.Foreground = new SolidColorBrush(ParseColor("#F8FAFC"));
        UserText.Foreground = new SolidColorBrush(ParseColor("#94A3B8"));
        LicenseDivider.Fill = new SolidColorBrush(ParseColor("#334155"));
        RemainingDaysButton.Foreground = new SolidColorBrush(ParseColor("#34D399"));
        var darkCaptionForeground = new SolidColorBrush(ParseColor("#94A3B8"));
        MinimizeButton.Foreground = darkCaptionForeground;
        MaximizeButton.Foreground = darkCaptionForeground;
        CloseButton.Foreground = darkCaptionForeground;
    }

    /// <summary>
    /// ColorConverter accepts "#RRGGBB" and "#AARRGGBB" strings and throws on anything it cannot
    /// parse.
    /// </summary>
    private static Color ParseColor(string hex) =>
        (Color)System.Windows.Media.ColorConverter.ConvertFromString(hex);

    /// <summary>
    /// A window minimized to the taskbar counts as not open, so ToggleForQuickAccess restores it
    /// rather than minimizing it again.
    /// </summary>
    public bool IsQuickAccessOpen => IsVisible && !_isConcealed && WindowState != WindowState.Minimized;

    /// <summary>
    /// Open → minimized to the taskbar; hidden, concealed or minimized → restored and focused.
    /// </summary>
    public void ToggleForQuickAccess()
    {
        // Invoke runs the same method synchronously on the UI thread, where CheckAccess passes.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(ToggleForQuickAccess);
            return;
        }

        if (IsQuickAccessOpen)
        {
            MinimizeToTaskbar();
            return;
        }

        RestoreWorkspace();
    }

    public void MinimizeToTaskbar()
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(MinimizeToTaskbar);
            return;
        }

        // Saves Normal or Maximized before minimizing so a later restore returns to it. Show comes
        // first so a hidden window exists before it is minimized.
        RememberRestoreState();
        _isConcealed = false;
        ShowInTaskbar = true;
        if (!IsVisible) Show();
        WindowState = WindowState.Minimized;
    }

    /// <summary>
    /// Same as MinimizeToTaskbar except that the window gets no taskbar button and is flagged as
    /// concealed.
    /// </summary>
    public void ConcealForQuickAccess()
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(ConcealForQuickAccess);
            return;
        }

        RememberRestoreState();
        _isConcealed = true;
        ShowInTaskbar = false;
        if (!IsVisible) Show();
        WindowState = WindowState.Minimized;
    }

    /// <summary>
    /// Restores first, so navigation and the activation notice reach a visible window. A blank path
    /// skips navigation, but NotifyActivated runs either way.
    /// </summary>
    public void ActivateForQuickAccess(string? path = null)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(() => ActivateForQuickAccess(path));
            return;
        }

        RestoreWorkspace();
        if (!string.IsNullOrWhiteSpace(path))
            _quickAccess.RequestNavigate(path);
        _quickAccess.NotifyActivated();
    }

    public void RestoreWorkspace()
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(RestoreWorkspace);
            return;
        }

        _isConcealed = false;
        ShowInTaskbar = true;
        Show();
        // A remembered Minimized state opens Maximized instead, so restoring never leaves the
        // window minimized.
        WindowState = _restoreState == WindowState.Minimized
            ? WindowState.Maximized
            : _restoreState;
        // Briefly setting Topmost lifts the window above other windows while Activate runs;
        // resetting it keeps the window from staying always on top.
        Topmost = true;
        Activate();
        Focus();
        Topmost = false;
        FocusWebView();
    }

    public void FlashAttention()
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(FlashAttention);
            return;
        }

        // The handle is zero before SourceInitialized, and then nothing flashes.
        var handle = new WindowInteropHelper(this).Handle;
        if (handle != IntPtr.Zero)
            FlashWindow(handle, true);
    }

    private void RememberRestoreState()
    {
        // Only Normal or Maximized is recorded, so _restoreState holds a state worth returning to.
        if (WindowState != WindowState.Minimized)
            _restoreState = WindowState;
    }

    /// <summary>
    /// Moves focus from the window to the WPF host and then to its inner WebView2 control, so
    /// keyboard input reaches the page.
    /// </summary>
    private void FocusWebView()
    {
        try
        {
            Focus();
            BlazorWebView.Focus();
            BlazorWebView.WebView?.Focus();
        }
        catch
        {
            // WebView henüz hazır olmayabilir.
        }
    }

    /// <summary>Gizleme davranışını atlayarak pencereyi kapatır.</summary>
    public void ForceClose()
    {
        _forceClose = true;
        Close();
    }

    // -------------------------------------------------------------------------
    // Olaylar
    // -------------------------------------------------------------------------

    private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Any show in a non-minimized state ends concealment, including shows that do not go
        // through RestoreWorkspace.
        if (IsVisible && WindowState != WindowState.Minimized)
            _isConcealed = false;
    }

    /// <summary>
    /// An app-wide exit or ForceClose always closes. Otherwise, with the overlay open, the close
    /// becomes a concealment; with it closed, the close proceeds and OnWindowClosed requests exit.
    /// </summary>
    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_forceClose || App.IsExiting)
            return;

        if (_quickAccess.IsOverlayOpen)
        {
            e.Cancel = true;
            ConcealForQuickAccess();
        }
    }

    private void OnWindowClosed(object? sender, EventArgs e)
    {
        // The HWND is gone, so the icon handles sent to it can be released.
        _auth.StateChanged -= OnAuthChanged;
        _theme.Changed -= OnThemeChanged;
        _windowIconSmall?.Dispose();
        _windowIconLarge?.Dispose();

        // Ana pencere kapanır ve hızlı erişim açık değilse uygulamadan çıkılır.
        if (!App.IsExiting && !_quickAccess.IsOverlayOpen)
        {
            // Skipped during an app-wide exit so exit is not requested twice, and skipped while
            // the overlay is open so the overlay keeps running.
            App.RequestExit();
        }
    }

    /// <summary>Native HWND hazır olunca simgeyi gönderir ve pencere iletisi kancasını ekler.</summary>
    private void OnSourceInitialized(object? sender, EventArgs e)
    {
        // The HWND exists from this point, so native icons can be sent and WndProc can see
        // WM_GETMINMAXINFO before the first maximize.
        ApplyNativeWindowIcon();
        (PresentationSource.FromVisual(this) as HwndSource)?.AddHook(WndProc);
    }

    /// <summary>
    /// Records the restore state for every state change, including those made by caption buttons
    /// and system commands. The maximize glyph shows ❐ while maximized and □ otherwise.
    /// </summary>
    private void MainWindow_OnStateChanged(object? sender, EventArgs e)
    {
        if (WindowState != WindowState.Minimized)
            _restoreState = WindowState;

        MaximizeButton.Content = WindowState == WindowState.Maximized ? "❐" : "□";
        ApplyChromeDensity();
    }

    private void MainWindow_OnSizeChanged(object? sender, SizeChangedEventArgs e) =>
        ApplyChromeDensity();

    private void OnMinimize(object? sender, RoutedEventArgs e) =>
        WindowState = WindowState.Minimized;

    /// <summary>
    /// Toggles between Maximized and Normal; a minimized window becomes Maximized.
    /// </summary>
    private void OnMaximizeRestore(object? sender, RoutedEventArgs e) =>
        WindowState = WindowState == WindowState.Maximized
            ? WindowState.Normal
            : WindowState.Maximized;

    private void OnCaptionClose(object? sender, RoutedEventArgs e) => Close();

    private void OnHome(object? sender, RoutedEventArgs e) =>
        _quickAccess.RequestNavigate("/");

    private void OnSettings(object? sender, RoutedEventArgs e) =>
        _quickAccess.RequestNavigate(_access.FirstSettingsPath);

    private void OnHistory(object? sender, RoutedEventArgs e) => ToggleHistoryMenu();

    private void OnOrders(object? sender, RoutedEventArgs e) =>
        _quickAccess.RequestNavigate("/siparislerim");

    private void OnDistributions(object? sender, RoutedEventArgs e) =>
        _quickAccess.RequestNavigate("/tevzilerim");

    /// <summary>
    /// Restores the workspace first so the history menu toggles inside a visible window.
    /// </summary>
    public void ToggleHistoryMenu()
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(ToggleHistoryMenu);
            return;
        }

        RestoreWorkspace();
        _gecmisMenu.Toggle();
    }

    private void OnIssueReport(object? sender, RoutedEventArgs e) => _issueReport.RequestOpen();

    /// <summary>
    /// Opens the account page at the configured LicenseServer:BaseUrl plus "/Hesap". TrimEnd keeps
    /// a base that ends in a slash from producing a double slash.
    /// </summary>
    private void OnAccountClick(object? sender, RoutedEventArgs e)
    {
        var baseUrl = _configuration["LicenseServer:BaseUrl"] ?? "https://lisans.example";
        var url = baseUrl.TrimEnd('/') + "/Hesap";
        try
        {
            // UseShellExecute hands the URL to the default browser. If that fails, the click does
            // nothing.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch
        {
            // Tarayıcı açılamadı.
        }
    }

    // -------------------------------------------------------------------------
    // Durum
    // -------------------------------------------------------------------------

    private void OnAuthChanged() => Dispatcher.Invoke(RefreshChrome);

    /// <summary>
    /// A locked session is treated like a signed-out one, so the pharmacy panel, user text and
    /// licence badge all stay hidden.
    /// </summary>
    private void RefreshChrome()
    {
        var authenticated = _auth.IsAuthenticated && !_auth.IsLocked;

        PharmacyPanel.Visibility = authenticated ? Visibility.Visible : Visibility.Collapsed;
        // Gezinme komutları Blazor başlığında; native başlıkta gösterilmez.
        LeftActions.Visibility = Visibility.Collapsed;
        RightActions.Visibility = Visibility.Collapsed;

        if (!authenticated)
        {
            PharmacyNameText.Text = string.Empty;
            UserText.Visibility = Visibility.Collapsed;
            RemainingDaysButton.Visibility = Visibility.Collapsed;
            ApplyChromeDensity();
            return;
        }

        OrdersButton.Visibility = _access.Has("orders.view")
            ? Visibility.Visible
            : Visibility.Collapsed;

        // Owners see no user line but get the licence badge. Others see "Name · Role", or only the
        // role when the name is blank.
        if (_access.IsOwner)
        {
            UserText.Visibility = Visibility.Collapsed;
        }
        else
        {
            var userName = _access.DisplayName;
            UserText.Text = string.IsNullOrWhiteSpace(userName)
                ? _access.RoleLabel
                : $"{userName} · {_access.RoleLabel}";
            UserText.Visibility = Visibility.Visible;
        }

        // A null session or a blank name gives empty text. Otherwise the trimmed name is
        // upper-cased with Turkish rules.
        var pharmacyName = _auth.Current?.PharmacyName?.Trim();
        PharmacyNameText.Text = string.IsNullOrWhiteSpace(pharmacyName)
            ? string.Empty
            : pharmacyName.ToUpper(Turkish);

        // Only owners get a label; a null label, meaning no end date, hides the button.
        var days = _access.IsOwner ? RemainingDaysLabel() : null;
        if (days is null)
        {
            RemainingDaysButton.Visibility = Visibility.Collapsed;
            ApplyChromeDensity();
        }
        else
        {
            RemainingDaysButton.Content = days;
            RemainingDaysButton.Visibility = Visibility.Visible;
            ApplyChromeDensity();
        }
    }

    /// <summary>
    /// The null check covers size events wired by InitializeComponent, which can fire before the
    /// layout object is assigned in the constructor.
    /// </summary>
    private void ApplyChromeDensity()
    {
        if (_baslikYerlesimi is null || _yogunlukUygulaniyor) return;
        // Yeniden girişi önler: yerleşim uygulanırken tetiklenen boyut değişimleri yok sayılır.
        _yogunlukUygulaniyor = true;
        try
        {
            // Başlık ızgarası henüz ölçülmediyse pencere genişliği kullanılır.
            var baslikGenisligi = TitleBarGrid.ActualWidth > 0
                ? TitleBarGrid.ActualWidth
                : ActualWidth;
            // Always gets a positive width once the grid is measured. The finally block clears the
            // flag even if Uygula throws, so later passes still run.
            _baslikYerlesimi.Uygula(baslikGenisligi);
        }
        finally
        {
            _yogunlukUygulaniyor = false;
        }
    }

    /// <summary>
    /// Ceiling counts a partial day as a whole one. For example, 36 hours left gives 1.5, which
    /// becomes 2 days. An end one hour ago gives about -0.04, which rounds to 0, and an end 3 days
    /// ago gives -3, which is clamped to 0.
    /// </summary>
    private string? RemainingDaysLabel()
    {
        var end = GetMembershipEnd();
        if (end is null)
            return null;

        var days = (int)Math.Ceiling((end.Value.ToLocalTime() - DateTimeOffset.Now).TotalDays);
        days = Math.Max(0, days);
        return days switch
        {
            0 => "Kalan Lisans Günü: 0 gün",
            1 => "Kalan Lisans Günü: 1 gün",
            _ => $"Kalan Lisans Günü: {days} gün",
        };
    }

    /// <summary>Badge shows the effective membership end (not a raw day count).</summary>
    private DateTimeOffset? GetMembershipEnd()
    {
        // Trialing uses the trial end and Active uses the licence expiry. Any other status prefers
        // the licence expiry and falls back to the trial end. A null result hides the badge.
        var session = _auth.Current;
        if (session is null)
            return null;

        return session.Status switch
        {
            AccountStatus.Trialing => session.TrialEndsAt,
            AccountStatus.Active => session.LicenseExpiresAt,
            _ => session.LicenseExpiresAt ?? session.TrialEndsAt,
        };
    }

    /// <summary>Başlık görsellerini <see cref="AppContext.BaseDirectory"/> altındaki wwwroot dosyalarından yükler.</summary>
    private void LoadChromeImages()
    {
        // The brand mark has one candidate path; the pharmacy logo tries the component package
        // path first, then the app's own wwwroot.
        BrandMark.Source = LoadImage(
            Path.Combine("wwwroot", "_content", "EczaneOtcFiyat.Api", "images", "brand-mark.png"));
        PharmacyLogo.Source = LoadImage(
            Path.Combine("wwwroot", "_content", "EczaneOtcFiyat.Api", "images", "eczane-logo.png"),
            Path.Combine("wwwroot", "images", "eczane-logo.png"));
    }

    /// <summary>
    /// Returns the first file that exists and decodes, or null, in which case the Image stays
    /// empty. The OnLoad cache reads the whole file during EndInit, so the file is not held open.
    /// Freeze makes the bitmap read-only and usable across threads.
    /// </summary>
    private static ImageSource? LoadImage(params string[] relativePaths)
    {
        foreach (var relative in relativePaths)
        {
            var path = Path.Combine(AppContext.BaseDirectory, relative);
            if (!File.Exists(path))
                continue;

            try
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.UriSource = new Uri(path, UriKind.Absolute);
                bitmap.EndInit();
                bitmap.Freeze();
                return bitmap;
            }
            catch
            {
                // Görsel okunamadı; sonraki yolu dene.
            }
        }

        return null;
    }

    /// <summary>
    /// RefreshChrome runs again here because the session may have changed since construction. The
    /// CoreWebView2 must be ready before ZoomFactor is set.
    /// </summary>
    private async void OnLoadedAsync(object sender, RoutedEventArgs e)
    {
        RefreshChrome();
        await BlazorWebView.WebView.EnsureCoreWebView2Async();

        // Zoom cancels display scaling for the page. For example, at 150% DpiScaleX is 1.5, so
        // ZoomFactor becomes about 0.667.
        var dpi = VisualTreeHelper.GetDpi(this);
        if (dpi.DpiScaleX > 1)
            BlazorWebView.WebView.ZoomFactor = 1.0 / dpi.DpiScaleX;
    }

    /// <summary>Pencere simgesini .ico dosyasından WPF tarafında ayarlar.</summary>
    private void ApplyManagedWindowIcon()
    {
        // Uses app-icon.ico next to the executable. If the file is missing or unreadable, the
        // default WPF icon stays.
        var iconPath = ResolveWindowIconPath();
        if (iconPath is null)
            return;

        try
        {
            // IgnoreImageCache forces a fresh read, and OnLoad releases the file once it is
            // decoded.
            Icon = BitmapFrame.Create(
                new Uri(iconPath, UriKind.Absolute),
                BitmapCreateOptions.IgnoreImageCache,
                BitmapCacheOption.OnLoad);
        }
        catch
        {
            // Okunamazsa varsayılan WPF simgesi kalır.
        }
    }

    /// <summary>Başlık ve görev çubuğu için native küçük/büyük HICON'ları gönderir.</summary>
    private void ApplyNativeWindowIcon()
    {
        var icoPath = ResolveWindowIconPath();
        if (icoPath is null) return;

        // Earlier icons are disposed before being replaced, so a repeated call does not leak
        // handles. Each Icon takes the image in the .ico closest to the requested size.
        _windowIconSmall?.Dispose();
        _windowIconLarge?.Dispose();
        _windowIconSmall = new Icon(icoPath, 32, 32);
        _windowIconLarge = new Icon(icoPath, 256, 256);

        var hwnd = new WindowInteropHelper(this).Handle;
        // Without an HWND the icons are kept but not sent; OnWindowClosed still disposes them.
        if (hwnd == IntPtr.Zero) return;

        // The small icon is used in the caption and the big one in the taskbar and Alt+Tab.
        SendMessage(hwnd, WM_SETICON, (IntPtr)ICON_SMALL, _windowIconSmall.Handle);
        SendMessage(hwnd, WM_SETICON, (IntPtr)ICON_BIG, _windowIconLarge.Handle);
    }

    private static string? ResolveWindowIconPath()
    {
        var icoPath = Path.Combine(AppContext.BaseDirectory, "app-icon.ico");

        return File.Exists(icoPath) ? icoPath : null;
    }

    /// <summary>
    /// Edits the MINMAXINFO in place but leaves handled false and returns zero, so WPF's own
    /// processing still sees every message.
    /// </summary>
    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WM_GETMINMAXINFO)
            AdjustMaximizedSize(hwnd, lParam);

        return IntPtr.Zero;
    }

    /// <summary>
    /// <c>WindowStyle.None</c> ile büyütülen pencerenin görev çubuğunu örtmemesi için
    /// en büyük boyutu ve konumu monitörün çalışma alanına sınırlar.
    /// </summary>
    private static void AdjustMaximizedSize(IntPtr hwnd, IntPtr lParam)
    {
        // Example: a 1920×1080 monitor at x=1920 with a 40-pixel taskbar at the bottom has work
        // (1920,0,3840,1040). That gives ptMaxPosition (0,0) relative to the monitor and ptMaxSize
        // 1920×1040. A 60-pixel taskbar on the left instead gives x=60 and width 1860.
        var monitor = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);
        if (monitor == IntPtr.Zero) return;

        var monitorInfo = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
        if (!GetMonitorInfo(monitor, ref monitorInfo)) return;

        var mmi =
            Marshal.PtrToStructure<MINMAXINFO>(lParam);

        var work    = monitorInfo.rcWork;
        var screen  = monitorInfo.rcMonitor;

        mmi.ptMaxPosition.x = work.left - screen.left;
        mmi.ptMaxPosition.y = work.top  - screen.top;
        mmi.ptMaxSize.x     = work.right  - work.left;
        mmi.ptMaxSize.y     = work.bottom - work.top;

        // Copies the edited struct back into the buffer Windows passed in lParam, which is how the
        // new limits take effect.
        Marshal.StructureToPtr(mmi, lParam, true);
    }

    /// <summary>
    /// These structs rely on sequential layout to match the native ones, so field order and types
    /// must not change.
    /// </summary>
    private struct POINT { public int x; public int y; }

    private struct MINMAXINFO
    {
        public POINT ptReserved;
        public POINT ptMaxSize;
        public POINT ptMaxPosition;
        public POINT ptMinTrackSize;
        public POINT ptMaxTrackSize;
    }

    private struct MONITORINFO
    {
        /// <summary>
        /// Set from Marshal.SizeOf before the call.
        /// </summary>
        public int cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public int dwFlags; // MONITORINFOF_PRIMARY
    }

    private struct RECT
    {
        public int left;
        public int top;
        public int right;
        public int bottom;
    }
}
