/*
 * Backs the orders page. It keeps the latest order list from SiparisSync in _satirlar and narrows
 * it in three steps on each render: free-text search (AramaSonuclari), then depot (_depo), then
 * status category (_durumFiltre). The list is read in OnInitialized and re-read whenever the
 * service raises Changed, and that subscription is removed in Dispose. Status text is reduced to a
 * category by substring matching for both counting and filtering. Repeat orders are counted
 * against the full, unfiltered list.
 */
using System.Globalization;
using System.Text;
using EczaneOtcFiyat.Api.Desktop;
using EczaneOtcFiyat.Api.Models;
using Microsoft.AspNetCore.Components;

namespace EczaneOtcFiyat.Api.Components.Pages;

/// <summary>
/// Depolardan çekilen siparişleri tek sayfada listeler; veriyi <see cref="SiparisSyncService"/> sağlar.
/// </summary>
public partial class Siparislerim : IDisposable
{
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    [Inject] private SiparisSyncService SiparisSync { get; set; } = default!;

    /// <summary>
    /// Replaced whole on each Changed event; while it is empty, the markup shows the loading, error
    /// or no-orders panels instead of the table.
    /// </summary>
    private IReadOnlyList<SiparisKaydi> _satirlar = Array.Empty<SiparisKaydi>();
    /// <summary>
    /// Null means all depots; set by DepoSec and cleared by FiltreleriTemizle.
    /// </summary>
    private FiyatKaynak? _depo;
    private DurumFiltre _durumFiltre;
    private string _arama = string.Empty;

    private bool AramaVar => !string.IsNullOrWhiteSpace(_arama);

    /// <summary>Arama sonrası tüm satırlar — KPI sayıları ile depo pill sayıları bu listeden türer.</summary>
    private IEnumerable<SiparisKaydi> AramaSonuclari =>
        AramaVar ? _satirlar.Where(s => AramaUyar(s.UrunAdi, _arama) || AramaUyar(s.Sube, _arama) || AramaUyar(s.SiparisNo, _arama))
                 : _satirlar;

    /// <summary>Depo + durum + arama filtreleriyle eşleşen satırlar.</summary>
    private IEnumerable<SiparisKaydi> Gorunen
    {
        get
        {
            // The query stays lazy and closes over the fields, so it uses their values at the
            // moment the markup enumerates it.
            var liste = _depo is { } d ? AramaSonuclari.Where(s => s.Kaynak == d) : AramaSonuclari;
            if (_durumFiltre != DurumFiltre.Tumu)
            {
                liste = liste.Where(s => DurumKategorisi(s.Durum) == _durumFiltre);
            }
            return liste;
        }
    }

    /// <summary>Sırasız-kelime araması: her kelime alanda (ürün adı, şube veya sipariş no) geçmeli (sıra gözetmez).
    /// Türkçe karakterler ve büyük/küçük harf nötrlenir.</summary>
    internal static bool AramaUyar(string alan, string sorgu)
    {
        // Both sides go through AramaMetni, so a query of only punctuation yields no words and
        // matches everything. Example: "Parol 500" becomes parol and 500, and "PAROL 500 MG
        // TABLET" normalises to text containing both, so it matches in any word order.
        var kelimeler = AramaMetni(sorgu).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (kelimeler.Length == 0) { return true; }
        var alanMetni = AramaMetni(alan);
        return kelimeler.All(k => alanMetni.Contains(k, StringComparison.Ordinal));
    }

    /// <summary>Arama için normalizasyon: İ/ı → i, Ş → s vb., harf ve rakam dışı karakterler boşluğa sadeleşir.</summary>
    private static string AramaMetni(string? metin)
    {
        if (string.IsNullOrWhiteSpace(metin)) { return string.Empty; }
        var sb = new StringBuilder(metin.Length);
        foreach (var ch in metin)
        {
            sb.Append(ch switch
            {
                'İ' or 'I' or 'ı' or 'i' => 'i',
                'Ş' or 'ş' => 's',
                'Ğ' or 'ğ' => 'g',
                'Ü' or 'ü' => 'u',
                'Ö' or 'ö' => 'o',
                'Ç' or 'ç' => 'c',
                _ when char.IsLetterOrDigit(ch) => char.ToLowerInvariant(ch),
                _ => ' '
            });
        }
        return sb.ToString();
    }

    protected override void OnInitialized()
    {
        _satirlar = SiparisSync.GetSon();
        SiparisSync.Changed += OnChanged;

        // After a refresh within YenilemeAraligi, only SunucudanYenileAsync runs; otherwise
        // YenileAsync runs. Neither is awaited, so the cached rows render at once.
        if (SiparisSync.SonYenilemeUtc is { } son && DateTime.UtcNow - son <= SiparisSyncService.YenilemeAraligi)
        {
            _ = SiparisSync.SunucudanYenileAsync();
        }
        else
        {
            _ = SiparisSync.YenileAsync();
        }
    }

    /// <summary>
    /// Changed may be raised outside the renderer's context, so the re-read and StateHasChanged go
    /// through InvokeAsync.
    /// </summary>
    private void OnChanged() => InvokeAsync(() =>
    {
        _satirlar = SiparisSync.GetSon();
        StateHasChanged();
    });

    private Task YenileAsync() => SiparisSync.YenileAsync();

    private void DepoSec(FiyatKaynak? kaynak) => _depo = kaynak;

    /// <summary>
    /// Clicking the active card again returns to Tumu.
    /// </summary>
    private void DurumFiltreSec(DurumFiltre filtre) =>
        _durumFiltre = _durumFiltre == filtre ? DurumFiltre.Tumu : filtre;

    private void FiltreleriTemizle()
    {
        _arama = string.Empty;
        _depo = null;
        _durumFiltre = DurumFiltre.Tumu;
    }

    /// <summary>Depo durum metnini panodaki dört anlamlı kutuya indirger.
    /// Sırayla: sevk → fatura → bekleme → hiçbiri.</summary>
    private static DurumFiltre DurumKategorisi(string? durum)
    {
        // Order matters: text containing both sevk and fatura counts as Sevk. Text matching none
        // returns Tumu, so it is counted only in the total card; a row with no status text is read
        // as empty text.
        durum ??= string.Empty;
        if (durum.Contains("sevk", StringComparison.OrdinalIgnoreCase))
        {
            return DurumFiltre.Sevk;
        }
        if (durum.Contains("fatura", StringComparison.OrdinalIgnoreCase))
        {
            return DurumFiltre.Faturalandi;
        }
        if (durum.Contains("bekl", StringComparison.OrdinalIgnoreCase)
            || durum.Contains("hazır", StringComparison.OrdinalIgnoreCase))
        {
            return DurumFiltre.Hazirlaniyor;
        }
        return DurumFiltre.Tumu;
    }

    /// <summary>UTC olarak okunan sipariş zamanlarını Türkiye saati olarak gösterir.</summary>
    private static DateTime Yerel(DateTime utc) =>
        TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), SiparisSyncService.TurkiyeSaati);

    /// <summary>Gün ayırıcı metni: Bugün / Dün / tarih.</summary>
    private static string GunMetni(DateTime gun)
    {
        // Today is taken in Turkey time to match the local dates the rows are grouped by.
        var bugun = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, SiparisSyncService.TurkiyeSaati).Date;
        if (gun == bugun)
        {
            return "Bugün · " + gun.ToString("dd MMMM", Tr);
        }
        if (gun == bugun.AddDays(-1))
        {
            return "Dün · " + gun.ToString("dd MMMM", Tr);
        }
        return gun.ToString("dd MMMM yyyy, dddd", Tr);
    }

    /// <summary>
    /// Satır, deposunun uyarı penceresi içindeyse true.
    /// </summary>
    private static bool Son24Saat(SiparisKaydi satir) => satir.PenceredeMi(SiparisSyncService.UyariPenceresiOf(satir.Kaynak));

    /// <summary>Aynı üründen bu depoda uyarı penceresi içinde kaç kez geçilmiş. 1 = ilk kez.</summary>
    private int TekrarSayisi(SiparisKaydi satir)
    {
        // A row outside its depot's window, cancelled, or with a zero Miktar plus MalFazlasi total
        // gets 0 and no badge.
        if (!Son24Saat(satir) || satir.Iptal || satir.Miktar + satir.MalFazlasi <= 0)
        {
            return 0;
        }
        var ad = SiparisSyncService.NormalizeAd(satir.UrunAdi);
        // The count includes the row itself, and the markup shows a badge only above 1. Example:
        // three qualifying orders with one normalised name at one depot each show 3×.
        return _satirlar.Count(s => s.Kaynak == satir.Kaynak
            && Son24Saat(s)
            && !s.Iptal
            && s.Miktar + s.MalFazlasi > 0
            && SiparisSyncService.NormalizeAd(s.UrunAdi) == ad);
    }

    private static string DepoRenkSinifi(FiyatKaynak kaynak) => kaynak switch
    {
        FiyatKaynak.BekDepo => "depot-bek",
        FiyatKaynak.SelcukEcza => "depot-selcuk",
        FiyatKaynak.AllianceDepo => "depot-alliance",
        FiyatKaynak.SancakEcza => "depot-sancak",
        FiyatKaynak.NevzatEcza => "depot-nevzat",
        FiyatKaynak.Farmazon or FiyatKaynak.FarmazonRx => "depot-farmazon",
        _ => "depot-other"
    };

    /// <summary>Durum rozetinin renk sınıfı.</summary>
    private static string DurumSinifi(string? durum)
    {
        // Cancel and reject texts are checked first, so they stay red whatever else they contain.
        // Fatura comes before sevk here, so text with both gets the blue class. No status text gets
        // the grey class.
        durum ??= string.Empty;
        if (durum.Contains("ptal", StringComparison.OrdinalIgnoreCase)) { return "is-kirmizi"; }
        if (durum.Contains("ret ed", StringComparison.OrdinalIgnoreCase)) { return "is-kirmizi"; }
        if (durum.Contains("fatura", StringComparison.OrdinalIgnoreCase)) { return "is-mavi"; }
        if (durum.Contains("sevk", StringComparison.OrdinalIgnoreCase)) { return "is-yesil"; }
        if (durum.Contains("bekl", StringComparison.OrdinalIgnoreCase)
            || durum.Contains("hazır", StringComparison.OrdinalIgnoreCase)) { return "is-sari"; }
        return "is-gri";
    }

    /// <summary>
    /// Unsubscribing stops the service from calling OnChanged on a disposed page.
    /// </summary>
    public void Dispose() => SiparisSync.Changed -= OnChanged;

    private enum DurumFiltre
    {
        Tumu = 0,
        Hazirlaniyor = 1,
        Sevk = 2,
        Faturalandi = 3,
    }
}
