/*
 * The account's depot sign-in values as one immutable snapshot keyed by depot name (the DepoAyarlari
 * property and FiyatKaynak name, case-insensitive), and the applier that writes a snapshot into a
 * DepoAyarlari instance: each key the snapshot holds gets its values, each removed key is emptied,
 * keys of no depot are ignored.
 */
using EczaneOtcFiyat.Shared.Auth;

namespace EczaneOtcFiyat.Api.Configuration;

/// <summary>Bir deponun giriş değerleri; boş alanlar null tutulur, böylece "" ile null eşittir.</summary>
public sealed record DepotCredentialValue(string? Username, string? Password, string? LinkCode)
{
    public bool IsEmpty => Username is null && Password is null && LinkCode is null;

    /// <summary>Boş/boşluk alanları null yapar; kullanıcı adı ve kod kırpılır, şifre olduğu gibi kalır.</summary>
    public static DepotCredentialValue Create(string? username, string? password, string? linkCode) => new(
        string.IsNullOrWhiteSpace(username) ? null : username.Trim(),
        string.IsNullOrWhiteSpace(password) ? null : password,
        string.IsNullOrWhiteSpace(linkCode) ? null : linkCode.Trim());
}

/// <summary>Hesabın depo bilgilerinin değişmez anlık görüntüsü.</summary>
public sealed class DepotCredentialSnapshot
{
    public static DepotCredentialSnapshot Empty { get; } = new(new Dictionary<string, DepotCredentialValue>(StringComparer.OrdinalIgnoreCase));

    public DepotCredentialSnapshot(Dictionary<string, DepotCredentialValue> items)
    {
        Items = new Dictionary<string, DepotCredentialValue>(items, StringComparer.OrdinalIgnoreCase);
    }

    public IReadOnlyDictionary<string, DepotCredentialValue> Items { get; }

    public IEnumerable<string> Keys => Items.Keys;

    public bool IsEmpty => Items.Count == 0;

    public bool Has(string key) => Items.ContainsKey(key);

    /// <summary>Boş değerler ve anahtarsız kayıtlar alınmaz; aynı anahtarın sonuncusu geçerlidir.</summary>
    public static DepotCredentialSnapshot FromDtos(IEnumerable<DepotCredentialDto> dtos)
    {
        var items = new Dictionary<string, DepotCredentialValue>(StringComparer.OrdinalIgnoreCase);
        foreach (var dto in dtos)
        {
            var value = DepotCredentialValue.Create(dto.Username, dto.Password, dto.LinkCode);
            if (!string.IsNullOrWhiteSpace(dto.DepotKey) && !value.IsEmpty)
            {
                items[dto.DepotKey.Trim()] = value;
            }
        }
        return new DepotCredentialSnapshot(items);
    }

    public bool SameAs(DepotCredentialSnapshot other) =>
        Items.Count == other.Items.Count
        && Items.All(kv => other.Items.TryGetValue(kv.Key, out var v) && v == kv.Value);
}

/// <summary>Anlık görüntüyü DepoAyarlari'ya yazar.</summary>
public static class DepotCredentialApplier
{
    private static readonly Dictionary<string, Func<DepoAyarlari, DepoBaglantiAyarlari>> Depolar = new(StringComparer.OrdinalIgnoreCase)
    {
        [nameof(DepoAyarlari.BekDepo)] = d => d.BekDepo,
        [nameof(DepoAyarlari.SelcukEcza)] = d => d.SelcukEcza,
        [nameof(DepoAyarlari.NevzatEcza)] = d => d.NevzatEcza,
        [nameof(DepoAyarlari.AllianceDepo)] = d => d.AllianceDepo,
        [nameof(DepoAyarlari.SancakEcza)] = d => d.SancakEcza,
        [nameof(DepoAyarlari.Farmazon)] = d => d.Farmazon,
        [nameof(DepoAyarlari.Ecza1)] = d => d.Ecza1,
        [nameof(DepoAyarlari.FarmaBorsa)] = d => d.FarmaBorsa,
        [nameof(DepoAyarlari.Capsule)] = d => d.Capsule,
        [nameof(DepoAyarlari.Novadan)] = d => d.Novadan,
    };

    public static bool IsKnownKey(string key) => Depolar.ContainsKey(key);

    public static void Apply(DepoAyarlari options, DepotCredentialSnapshot snapshot, IReadOnlyCollection<string>? removedKeys)
    {
        foreach (var key in removedKeys ?? [])
        {
            if (Depolar.TryGetValue(key, out var depo))
            {
                Yaz(depo(options), DepotCredentialValue.Create(null, null, null));
            }
        }
        foreach (var (key, value) in snapshot.Items)
        {
            if (Depolar.TryGetValue(key, out var depo))
            {
                Yaz(depo(options), value);
            }
        }
    }

    private static void Yaz(DepoBaglantiAyarlari ayar, DepotCredentialValue value)
    {
        ayar.Username = value.Username ?? string.Empty;
        ayar.Password = value.Password ?? string.Empty;
        if (ayar is AllianceBaglantiAyarlari alliance)
        {
            alliance.LinkCode = value.LinkCode ?? string.Empty;
        }
    }

    /// <summary>Yapılandırma anahtarları ("Ecza1:Username" ...) ve değerleri; bilinmeyen depo alınmaz.</summary>
    internal static IEnumerable<KeyValuePair<string, string?>> ConfigurationValues(DepotCredentialSnapshot snapshot)
    {
        foreach (var (key, value) in snapshot.Items.Where(kv => IsKnownKey(kv.Key)))
        {
            yield return new($"{key}:Username", value.Username ?? string.Empty);
            yield return new($"{key}:Password", value.Password ?? string.Empty);
            yield return new($"{key}:LinkCode", value.LinkCode ?? string.Empty);
        }
    }
}
