/*
 * One piece of price evidence from a central source, with source identity, trust data, the
 * observed amount and its validation and consensus outcomes.
 */
namespace EczaneOtcFiyat.Shared.Prices;

public sealed class CentralSourceEvidenceDto
{
    public Guid EvidenceId { get; set; }

    public Guid ObservationId { get; set; }

    public string SourceCode { get; set; } = string.Empty;

    public string SourceName { get; set; } = string.Empty;

    /// <summary>
    /// Source type, trust tier, price type and the status fields are free strings here, not enums,
    /// and they default to empty.
    /// </summary>
    public string SourceType { get; set; } = string.Empty;

    public string TrustTier { get; set; } = string.Empty;

    public int AuthorityLevel { get; set; }

    public string PriceType { get; set; } = string.Empty;

    public decimal Amount { get; set; }

    /// <summary>
    /// Defaults to "TRY" when not set, and Amount is read in this currency.
    /// </summary>
    public string Currency { get; set; } = "TRY";

    public DateTimeOffset ObservedAt { get; set; }

    public string? SourceUrl { get; set; }

    /// <summary>
    /// Flag kept beside ObservedAt; its meaning is set by whoever fills this object.
    /// </summary>
    public bool IsLive { get; set; }

    public string ValidationStatus { get; set; } = string.Empty;

    public string ConsensusEvidenceStatus { get; set; } = string.Empty;

    public string InclusionReason { get; set; } = string.Empty;
}
