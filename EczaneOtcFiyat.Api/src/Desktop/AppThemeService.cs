/*
 * Keeps one app-wide theme state (mode, accent palette, density), loads it from a JSON file in the
 * app-data directory when the service is built, and falls back to defaults if that fails. Each
 * setter normalizes its input to a known value and passes a copied state to Update. Update swaps
 * the state under a lock, then saves the file and raises Changed so every open page can restyle.
 * Read and write errors are swallowed, so the theme never stops the app.
 */
using System.Text.Json;

namespace EczaneOtcFiyat.Api.Desktop;

public sealed record AppThemePreset(string Key, string Label, string PrimaryHex, string SecondaryHex, string Description);

/// <summary>
/// Record value equality lets Update spot a no-op change by comparing the three strings.
/// </summary>
public sealed record AppThemeState(string Mode, string Accent, string Density)
{
    public bool IsLight => string.Equals(Mode, "light", StringComparison.OrdinalIgnoreCase);
    public bool IsTouch => string.Equals(Density, "touch", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Uygulama geneli görsel teması — karanlık/açık mod, vurgu paleti ve dokunmatik yoğunluğu.
/// </summary>
/// <remarks>
/// Hangi Blazor sayfasında olursa olsun seçim aynı <see cref="Changed"/> olayıyla yayınlanır,
/// böylece her sayfa kendi içinden geçiş yapmak zorunda kalmaz.
/// </remarks>
public sealed class AppThemeService
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    private AppThemeState _current;
    /// <summary>
    /// Guards only the _current field; Save and the event run after the lock is released.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>
    /// 5 hazır vurgu paleti — koyu ve açık arka plana uygun okunaklı tonlar.
    /// </summary>
    public static IReadOnlyList<AppThemePreset> Accents { get; } =
    [
        new("emerald", "FarmaFiyat Zümrüt", "#10B981", "#38BDF8", "Kurumsal zümrüt yeşili ve gökyüzü mavisi"),
        new("ocean", "Okyanus Mavisi", "#0EA5E9", "#6366F1", "Temiz medikal mavi ve derin kobalt"),
        new("indigo", "Kraliyet İndigo", "#6366F1", "#A855F7", "Modern yazılım stüdyosu mor-indigo"),
        new("amber", "Sıcak Kehribar", "#F59E0B", "#10B981", "Yüksek görünürlüklü sıcak altın vurgu"),
        new("crimson", "Eczane Kırmızısı", "#EF4444", "#F97316", "Klasik eczane kırmızısı ve mercan")
    ];

    public AppThemeService()
    {
        _current = Load();
    }

    public AppThemeState Current
    {
        get
        {
            lock (_gate)
            {
                return _current;
            }
        }
    }

    public event Action<AppThemeState>? Changed;

    public void SetMode(string mode)
    {
        // Any value other than "light", null included, becomes "dark".
        string normalized = string.Equals(mode, "light", StringComparison.OrdinalIgnoreCase) ? "light" : "dark";
        Update(Current with { Mode = normalized });
    }

    public void SetAccent(string accent)
    {
        // A null or unknown key matches no preset and falls back to "emerald"; "Ocean" is stored
        // as "ocean", so lookups elsewhere can compare exact keys.
        string normalized = Accents.Any(a => string.Equals(a.Key, accent, StringComparison.OrdinalIgnoreCase))
            ? accent.ToLowerInvariant()
            : "emerald";
        Update(Current with { Accent = normalized });
    }

    public void SetDensity(string density)
    {
        // Any value other than "normal" becomes "touch", the default density.
        string normalized = string.Equals(density, "normal", StringComparison.OrdinalIgnoreCase) ? "normal" : "touch";
        Update(Current with { Density = normalized });
    }

    private void Update(AppThemeState next)
    {
        lock (_gate)
        {
            // Setting the current value again ends here, with no file write and no Changed event.
            if (_current == next)
            {
                return;
            }

            _current = next;
        }

        // The file is written before handlers run, so a handler that reads the file sees the new
        // choice.
        Save(next);
        Changed?.Invoke(next);
    }

    private static string FilePath => Path.Combine(DesktopAppBootstrap.GetAppDataDirectory(), "app-theme.json");

    private static AppThemeState Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                // A file that holds the JSON literal null deserializes to null and falls through
                // to the defaults.
                AppThemeState? loaded = JsonSerializer.Deserialize<AppThemeState>(File.ReadAllText(FilePath));
                if (loaded is not null)
                {
                    // Applies the same normalization as the setters, so a hand-edited "LIGHT" or
                    // unknown accent still yields a valid state.
                    string mode = string.Equals(loaded.Mode, "light", StringComparison.OrdinalIgnoreCase) ? "light" : "dark";
                    string accent = Accents.Any(a => string.Equals(a.Key, loaded.Accent, StringComparison.OrdinalIgnoreCase))
                        ? loaded.Accent.ToLowerInvariant()
                        : "emerald";
                    string density = string.Equals(loaded.Density, "normal", StringComparison.OrdinalIgnoreCase) ? "normal" : "touch";
                    return new AppThemeState(mode, accent, density);
                }
            }
        }
        catch
        {
            // Ayar okunamazsa varsayılan ile devam et.
        }

        return new AppThemeState("dark", "emerald", "touch");
    }

    private static void Save(AppThemeState state)
    {
        try
        {
            string? directory = Path.GetDirectoryName(FilePath);
            // Skips directory creation when no parent directory can be taken from the path.
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            File.WriteAllText(FilePath, JsonSerializer.Serialize(state, JsonOptions));
        }
        catch
        {
            // Tema kalıcılığı sessizce geçilir.
        }
    }
}
