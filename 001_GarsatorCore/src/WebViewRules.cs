using System.Text.RegularExpressions;

namespace Garsator.Core;

/// <summary>
/// The read-back rules for blockers that may stop WebView2 on a shared computer. Core only:
/// they work on text, so they can be tested without the OS.
/// </summary>
public static class WebViewRules
{
    /// <summary>How a shell reports the read-back: never empty.</summary>
    public static string Summary(IReadOnlyList<string> rules)
    {
        // Rules whose text mentions WebView2, Edge's executable or its install folder are listed
        // in full ahead of any others.
        var web = rules.Where(r => Regex.IsMatch(r, @"webview|msedge|\\Microsoft\\Edge", RegexOptions.IgnoreCase)).ToList();
        // With no matching rule the first three are shown as a sample; an empty list still yields
        // "0 blocking rule(s), for example ".
        string hit = web.Count > 0
            ? "naming WebView2: " + string.Join(", ", web)
            : "for example " + string.Join(", ", rules.Take(3));
        return $"{rules.Count} blocking rule(s), {hit}";
    }

    /// <summary>
    /// The app names a blocker's XML denies, in document order.
    /// </summary>
    public static List<string> DenyNames(IEnumerable<string> ruleXml)
        => ruleXml.Where(x => x.Contains("Action=\"Deny\"", StringComparison.Ordinal))
                  .Select(x => Regex.Match(x, @"Name=""([^""]*)""").Groups[1].Value)
                  .ToList();
}
