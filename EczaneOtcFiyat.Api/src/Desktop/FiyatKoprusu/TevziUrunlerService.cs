/*
 * Keeps the distribution (tevzi) list: the products the pharmacist marks on the board to share
 * out, with their names and the time they were added, in tevzi.json in the app-data folder (the
 * shared WorkspaceTevziItemDto shape). The board's Tevzi button toggles a product. Changed is
 * raised outside the lock after each change.
 */
using EczaneOtcFiyat.Shared.Workspace;

namespace EczaneOtcFiyat.Api.Desktop.FiyatKoprusu;

/// <summary>Tevzi listesi.</summary>
public sealed class TevziUrunlerService
{
    private readonly object _gate = new();
    private readonly string _path;
    private readonly List<WorkspaceTevziItemDto> _urunler;

    public TevziUrunlerService(string? path = null)
    {
        _path = JsonDosya.Yol(path, "tevzi.json");
        _urunler = JsonDosya.Oku<List<WorkspaceTevziItemDto>>(_path, () => []);
    }

    public event Action? Changed;

    public bool IsTevzi(string barkod) { lock (_gate) return _urunler.Any(u => u.Barkod == barkod); }

    /// <summary>Tevzideyse çıkarır, değilse ekler.</summary>
    public Task ToggleAsync(string barkod, string urunAdi)
    {
        lock (_gate)
        {
            if (_urunler.RemoveAll(u => u.Barkod == barkod) == 0)
                _urunler.Add(new WorkspaceTevziItemDto
                {
                    Barkod = barkod, UrunAdi = urunAdi, AddedAtUtc = DateTime.UtcNow, UpdatedAtUtc = DateTime.UtcNow
                });
            JsonDosya.Yaz(_path, _urunler);
        }

        Changed?.Invoke();
        return Task.CompletedTask;
    }
}
