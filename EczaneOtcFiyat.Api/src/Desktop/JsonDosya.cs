/*
 * Reads and writes one whole JSON state file in the app-data folder the way AppThemeService does:
 * a missing or unreadable file gives the default, and write errors are swallowed, so desktop state
 * never stops the app.
 */
using System.Text.Json;

namespace EczaneOtcFiyat.Api.Desktop;

internal static class JsonDosya
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>The given path, or the named file in the app-data folder.</summary>
    public static string Yol(string? path, string dosyaAdi) =>
        path ?? Path.Combine(DesktopAppBootstrap.GetAppDataDirectory(), dosyaAdi);

    public static T Oku<T>(string path, Func<T> varsayilan)
    {
        try
        {
            if (File.Exists(path) && JsonSerializer.Deserialize<T>(File.ReadAllText(path)) is { } deger)
                return deger;
        }
        catch
        {
            // Okunamayan dosya varsayılanla geçilir.
        }

        return varsayilan();
    }

    public static void Yaz<T>(string path, T deger)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(deger, JsonOptions));
        }
        catch
        {
            // Kalıcılık sessizce geçilir.
        }
    }
}
