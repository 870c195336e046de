/*
 * Looks through registry locations that can stop WebView2's process from running or installing:
 * Software Restriction Policies and Edge WebView2 policies in both hives, AppLocker exe rules,
 * Image File Execution Options debugger redirection, and an Edge Update install policy. The public
 * Find picks which hives to read, and the private overload turns each hit into a sentence, joins
 * them with "; ", or returns null when nothing matched.
 */
using Microsoft.Win32;
using Garsator.Core;

namespace Garsator.App;

/// <summary>A Software Restriction Policy or AppLocker rule that blocks WebView2, which shows only as a blank window.</summary>
static class WebViewBlock
{
    const string Exe = "msedgewebview2.exe";

    /// <summary>
    /// A null result means either no block was found or the store could not be read; callers cannot
    /// tell the two apart.
    /// </summary>
    public static string? Find()
    {
        try
        {
            // The hive roots are overridable only with --dev, the one mode the shell reads policies from outside.
            using var roots = Shell.Dev && Shell.Arg("--garsator-policy-root") is { } root
                ? Registry.CurrentUser.OpenSubKey(root) : null;
            // When no override root is open, both keys stay null and the real LocalMachine and
            // CurrentUser hives are used; the same happens if the override root lacks an HKLM or
            // HKCU subkey.
            using var machineRoot = roots?.OpenSubKey("HKLM");
            using var userRoot = roots?.OpenSubKey("HKCU");
            return Find(machineRoot ?? Registry.LocalMachine, userRoot ?? Registry.CurrentUser);
        }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException
            or System.IO.IOException or ArgumentException)
        {
            // An unreadable policy store is a blind spot, not a block.
            Shell.Log($"[shell] WebView2 policies not read: {e.Message}");
            return null;
        }
    }

    static string? Find(RegistryKey machine, RegistryKey user)
    {
        var found = new List<string>();
        foreach (var (hive, label) in new[] { (machine, "HKLM"), (user, "HKCU") })
        {
            using (var srp = hive.OpenSubKey(@"SOFTWARE\Policies\Microsoft\Windows\Safer\CodeIdentifiers"))
            {
                if (srp is not null)
                {
                    // DefaultLevel 0 is Disallowed: only programs a rule allows run.
                    if (srp.GetValue("DefaultLevel") is int level && level == 0)
                        found.Add($"Software Restriction Policies ({label}) block every program not allowed");
                    // Path rules are reported by their ItemData text and hash rules by their
                    // FriendlyName, each falling back to the rule's subkey name when that value is
                    // absent.
                    var rules = Values(srp, @"0\Paths", "ItemData").Concat(Values(srp, @"0\Hashes", "FriendlyName")).ToList();
                    if (rules.Count > 0)
                        found.Add($"Software Restriction Policies ({label}): {WebViewRules.Summary(rules)}");
                }
            }
            using var webview = hive.OpenSubKey(@"SOFTWARE\Policies\Microsoft\Edge\WebView2");
            foreach (var manifest in webview?.GetSubKeyNames() ?? Array.Empty<string>())
            {
                using var url = webview!.OpenSubKey(manifest);
                foreach (var target in url?.GetValueNames() ?? Array.Empty<string>())
                {
                    // A policy for every program or for this one.
                    if (target == "*" || target.Equals("GARSATOR.exe", StringComparison.OrdinalIgnoreCase))
                        found.Add($"Edge WebView2 policy {manifest} ({label}) for {target}: {url!.GetValue(target)}");
                }
            }
        }
        // AppLocker is read from the machine hive only, and any rule subkey counts as a finding
        // even without deny names; EnforcementMode 0 is reported as audit only.
        using (var applocker = machine.OpenSubKey(@"SOFTWARE\Policies\Microsoft\Windows\SrpV2\Exe"))
            if (applocker is { SubKeyCount: > 0 })
            {
                var deny = WebViewRules.DenyNames(Values(applocker, "", "Value"));
                found.Add($"AppLocker ({applocker.SubKeyCount} program rules, only what they allow runs" +
                    (deny.Count > 0 ? $"; deny: {WebViewRules.Summary(deny)}" : "") +
                    (applocker.GetValue("EnforcementMode") is int mode && mode == 0 ? "; audit only" : "") + ")");
            }
        // The empty prefix and WOW6432Node cover the 64-bit and 32-bit registry views, so a
        // debugger redirect in either one is reported.
        foreach (var prefix in new[] { "", "WOW6432Node\\" })
        {
            using var key = machine.OpenSubKey($@"SOFTWARE\{prefix}Microsoft\Windows NT\CurrentVersion\Image File Execution Options\{Exe}");
            if (key?.GetValue("Debugger") is string debugger)
                found.Add($"Image File Execution Options send {Exe} to {debugger}");
        }
        using (var updater = machine.OpenSubKey(@"SOFTWARE\Policies\Microsoft\EdgeUpdate"))
            if (updater?.GetValue("Install{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}") is int allowed && allowed == 0)
                found.Add("an Edge Update policy forbids installing WebView2");
        return found.Count == 0 ? null : string.Join("; ", found);
    }

    /// <summary>
    /// Lists one value from each subkey under parent\path, or under parent itself when path is
    /// empty; in that case key stays null, so the using disposes nothing and parent stays open for
    /// the caller. Values are read without expanding environment names, so %VAR% text is kept as
    /// written.
    /// </summary>
    static List<string> Values(RegistryKey parent, string path, string value)
    {
        using var key = path.Length == 0 ? null : parent.OpenSubKey(path);
        var node = path.Length == 0 ? parent : key;
        var rules = new List<string>();
        foreach (var name in node?.GetSubKeyNames() ?? Array.Empty<string>())
        {
            using var sub = node!.OpenSubKey(name);
            rules.Add(sub?.GetValue(value, null, RegistryValueOptions.DoNotExpandEnvironmentNames)?.ToString() ?? name);
        }
        return rules;
    }
}
