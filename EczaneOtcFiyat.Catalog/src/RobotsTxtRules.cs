/*
 * Reads robots.txt text into Allow and Disallow path prefixes for one crawler, then answers
 * whether a path may be fetched. Parse keeps rules only from User-agent groups that match the
 * crawler. IsAllowed compares the longest matching prefix from each list.
 */
namespace EczaneOtcFiyat.Catalog;

public sealed class RobotsTxtRules
{
    private readonly List<string> _allows = [];
    private readonly List<string> _disallows = [];

    public bool IsAllowed(string path)
    {
        // Paths without a leading slash get one, so they can match prefixes such as "/private".
        var safe = path.StartsWith('/') ? path : "/" + path;
        var deny = LongestMatch(_disallows, safe);
        var allow = LongestMatch(_allows, safe);
        if (deny is null) return true;
        if (allow is null) return false;
        // If Allow "/shop/a" and Disallow "/shop" both match, the Allow is longer (7 against 5),
        // so the path is allowed. Equal lengths also allow.
        return allow.Length >= deny.Length;
    }

    private static string? LongestMatch(List<string> prefixes, string path)
        => prefixes.Where(prefix => prefix.Length == 0 || path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(x => x.Length)
            .FirstOrDefault();

    public static RobotsTxtRules Parse(string content, string userAgent)
    {
        var rules = new RobotsTxtRules();
        var applies = false; var grouped = false;
        // Only the name before the first slash is matched, so "Bot/1.0" becomes "Bot".
        var shortName = userAgent.Split('/', 2)[0];
        foreach (var raw in content.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            var line = raw.Trim();
            if (line.StartsWith('#') || !line.Contains(':')) continue;
            var idx = line.IndexOf(':'); var key = line[..idx].Trim(); var value = line[(idx + 1)..].Trim();
            // Consecutive User-agent lines form one group, which applies when any of them matches.
            if (key.Equals("User-agent", StringComparison.OrdinalIgnoreCase))
            { applies = (grouped && applies) || value == "*" || value.Contains(shortName, StringComparison.OrdinalIgnoreCase); grouped = true; continue; }
            // Any other directive ends the group, so a later User-agent line starts a new match.
            grouped = false;
            if (!applies) continue;
            // A blank Disallow allows everything, so it adds no rule.
            if (key.Equals("Disallow", StringComparison.OrdinalIgnoreCase)) { if (value.Length > 0) rules._disallows.Add(value); }
            else if (key.Equals("Allow", StringComparison.OrdinalIgnoreCase)) rules._allows.Add(value);
        }
        return rules;
    }
}
