/*
 * The depot settings that older versions kept on this computer in plain text, a JSON file in the
 * app-data folder shaped like the "DepoAyarlari" section ({"Ecza1": {"Username": ..., "Password":
 * ..., "LinkCode": ...}, ...}). DepotCredentialService reads it to move the values to the account
 * and then clears the sign-in values of the keys the account holds; other settings in the file
 * (a site address) stay.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using EczaneOtcFiyat.Api.Configuration;

namespace EczaneOtcFiyat.Api.Desktop;

public static class LocalDepotSettingsFile
{
    private static readonly string[] Alanlar = ["Username", "Password", "LinkCode"];

    public static string DefaultPath() => Path.Combine(DesktopAppBootstrap.GetAppDataDirectory(), "depo-ayarlari.json");

    /// <summary>Dosyadaki dolu depo bilgileri; dosya yoksa boş. Okuma hatası çağırana geçer.</summary>
    public static Dictionary<string, DepotCredentialValue> ReadCredentials(string path)
    {
        var result = new Dictionary<string, DepotCredentialValue>(StringComparer.OrdinalIgnoreCase);
        if (!File.Exists(path))
        {
            return result;
        }
        foreach (var (key, node) in JsonNode.Parse(File.ReadAllText(path))?.AsObject() ?? [])
        {
            if (node is JsonObject depo && DepotCredentialApplier.IsKnownKey(key))
            {
                var value = DepotCredentialValue.Create(Metin(depo, "Username"), Metin(depo, "Password"), Metin(depo, "LinkCode"));
                if (!value.IsEmpty)
                {
                    result[key] = value;
                }
            }
        }
        return result;
    }

    /// <summary>Verilen depoların giriş alanlarını dosyadan siler.</summary>
    public static void ClearCredentials(string path, IEnumerable<string> keys)
    {
        if (!File.Exists(path) || JsonNode.Parse(File.ReadAllText(path)) is not JsonObject root)
        {
            return;
        }
        var silinecek = keys.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var degisti = false;
        foreach (var (key, node) in root)
        {
            if (node is JsonObject depo && silinecek.Contains(key))
            {
                foreach (var alan in depo.Select(kv => kv.Key).Where(k => Alanlar.Contains(k, StringComparer.OrdinalIgnoreCase)).ToList())
                {
                    degisti |= depo.Remove(alan);
                }
            }
        }
        if (degisti)
        {
            File.WriteAllText(path, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }
    }

    private static string? Metin(JsonObject depo, string alan) =>
        depo.FirstOrDefault(kv => string.Equals(kv.Key, alan, StringComparison.OrdinalIgnoreCase)).Value is JsonValue v
        && v.TryGetValue<string>(out var s) ? s : null;
}
