/*
 * The source health enums. The health service and the banner name three states differently; those
 * names are aliases, so each state has one value; a parser's "site structure changed" is a structure
 * change. Unknown and None are 0: an unset DTO reads as
 * "not queried" and "no error".
 */
namespace EczaneOtcFiyat.Shared.ScraperHealth;

public enum ScraperSourceStatus
{
    Unknown,
    Healthy,
    Degraded,
    Unavailable,
    StructureError,
    Maintenance,
    AuthExpired,
    Available = Healthy,
    SelectorBroken = StructureError,
    AuthRequired = AuthExpired
}

public enum ScraperErrorKind
{
    None,
    TerminalUnavailable,
    Timeout,
    TerminalServerError,
    RateLimited,
    AuthExpired,
    StructureChange,
    CloudflareRequired,
    DisabledByConfig,
    Disabled,
    ParserChanged = StructureChange
}

public enum ScraperAnnouncementSeverity
{
    Info,
    Warning,
    Fix
}
