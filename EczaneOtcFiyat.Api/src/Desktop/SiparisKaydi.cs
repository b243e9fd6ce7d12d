/*
 * One order line as the orders page shows it, mapped from the central server's
 * WorkspaceOrderLineDto: the depot as a FiyatKaynak, the order time in UTC and in Turkey time, and
 * the texts the table prints. A time of exactly midnight in Turkey time means the depot gave only
 * the day; BEK gives no time at all, so its time is when the program first saw the order.
 */
using System.Globalization;
using EczaneOtcFiyat.Api.Models;
using EczaneOtcFiyat.Shared.Workspace;

namespace EczaneOtcFiyat.Api.Desktop;

/// <summary>Siparişlerim tablosunun tek satırı (sunucudaki sipariş kaleminin istemci karşılığı).</summary>
public sealed record SiparisKaydi
{
    public FiyatKaynak Kaynak { get; init; }
    public string SiparisNo { get; init; } = string.Empty;
    public string Sube { get; init; } = string.Empty;
    public string UrunAdi { get; init; } = string.Empty;
    public int Miktar { get; init; }
    public int MalFazlasi { get; init; }
    public string Durum { get; init; } = string.Empty;
    public string? FaturaNo { get; init; }
    public DateTime ZamanUtc { get; init; }

    public DateTime ZamanYerel => TimeZoneInfo.ConvertTimeFromUtc(ZamanUtc, SiparisSyncService.TurkiyeSaati);

    /// <summary>İptal edilen ya da depo tarafından reddedilen satır.</summary>
    public bool Iptal => Durum.Contains("ptal", StringComparison.OrdinalIgnoreCase)
        || Durum.Contains("ret ed", StringComparison.OrdinalIgnoreCase);

    /// <summary>Depo yalnızca sipariş gününü bildirdi.</summary>
    public bool SaatBilinmiyor => ZamanYerel.TimeOfDay == TimeSpan.Zero;

    /// <summary>BEK saat bildirmez; saat, uygulamanın siparişi ilk gördüğü andır.</summary>
    public bool Yaklasik => Kaynak == FiyatKaynak.BekDepo && !SaatBilinmiyor;

    public string SaatMetni => SaatBilinmiyor ? "—" : (Yaklasik ? "~" : "") + ZamanYerel.ToString("HH:mm", CultureInfo.InvariantCulture);

    public string DepoAdi => SiparisSyncService.DepoAdi(Kaynak);

    public string AdetMetni => MalFazlasi > 0 ? $"{Miktar}+{MalFazlasi}" : Miktar.ToString(CultureInfo.InvariantCulture);

    /// <summary>Sipariş, şu andan geriye <paramref name="pencere"/> içinde verilmiş mi.</summary>
    public bool PenceredeMi(TimeSpan pencere) => ZamanUtc >= DateTime.UtcNow - pencere;

    /// <summary>Sunucu satırını çevirir; kaynağı bilinen bir depo değilse null.</summary>
    public static SiparisKaydi? Of(WorkspaceOrderLineDto dto) =>
        Enum.TryParse<FiyatKaynak>(dto.Kaynak, true, out var kaynak)
            ? new SiparisKaydi
            {
                Kaynak = kaynak,
                SiparisNo = dto.SiparisNo ?? string.Empty,
                Sube = dto.Sube ?? string.Empty,
                UrunAdi = dto.UrunAdi ?? string.Empty,
                Miktar = dto.Miktar,
                MalFazlasi = dto.MalFazlasi,
                Durum = dto.Durum ?? string.Empty,
                FaturaNo = string.IsNullOrWhiteSpace(dto.FaturaNo) ? null : dto.FaturaNo,
                ZamanUtc = DateTime.SpecifyKind(dto.OrderedAtUtc, DateTimeKind.Utc),
            }
            : null;
}
