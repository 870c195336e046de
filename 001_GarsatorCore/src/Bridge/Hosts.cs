namespace Garsator.Core.Bridge;

/// <summary>
/// The host sets the shell decides from. App-bound is the bridge boundary.
/// </summary>
public static class Hosts
{
    public static readonly IReadOnlyList<string> AppBound = new[]
    {
        "product.example",
        "edge-account.example",
    };

    /// <summary>
    /// Stripe leaves the window with the bridge withdrawn, never as an ordinary
    /// tab. Being in this set is what puts a host into the bridge-free window.
    /// </summary>
    public static readonly IReadOnlyList<string> Stripe = new[]
    {
        "checkout.stripe.com",
        "billing.stripe.com",
    };

    /// <summary>
    /// Ordinal suffix match with a leading dot, so "xproduct.example" does not count as under
    /// "product.example". Callers lowercase first.
    /// </summary>
    private static bool Under(string host, string domain) =>
        host == domain || host.EndsWith("." + domain, StringComparison.Ordinal);

    /// <summary>
    /// Both bracketed and bare IPv6 loopback forms are listed, since host strings can arrive either
    /// way.
    /// </summary>
    private static bool IsLocal(string host) =>
        host is "localhost" or "127.0.0.1" or "[::1]" or "::1";

    public static bool IsAppBound(string host, bool devBuild, string? customHost = null)
    {
        if (string.IsNullOrEmpty(host))
        {
            return false;
        }
        // Lowercasing makes the match case-insensitive; the custom host is lowercased too so the
        // two compare alike.
        host = host.ToLowerInvariant();
        return AppBound.Any(d => Under(host, d))
            || (devBuild && IsLocal(host))
            || (devBuild && customHost is not null && host == customHost.ToLowerInvariant());
    }

    /// <summary>
    /// Exact names only: subdomains of these hosts are not allowed unless caught by the suffix rule
    /// below.
    /// </summary>
    private static readonly HashSet<string> FetchExact = new()
    {
        "backend.edge-account.example",
        "api.product.example",
        "app.product.example",
    };

    /// <summary>
    /// Hosts the native fetch relay may call on the page's behalf. The page's
    /// own CSP <c>connect-src</c> does not apply to native HTTP, so the set is
    /// enforced here as the only trust boundary left for fetch.
    ///
    /// <para><c>.edge-account.example</c> is deliberately open-ended: both Pages
    /// projects' per-deployment hostnames must pass. Whether a Pages deployment
    /// may sit in front of the paid path at all (308 to a hostname rendered from
    /// nothing trusted) is an architect decision, not a default to assume.</para>
    ///
    /// <para>Loopback hosts pass in dev builds only, as they do for navigation and sign-in.</para>
    /// </summary>
    public static bool IsFetchAllowed(string host, bool devBuild)
    {
        if (string.IsNullOrEmpty(host))
        {
            return false;
        }
        host = host.ToLowerInvariant();
        // Only subdomains pass the suffix check; the bare "edge-account.example" is not in the
        // exact set and so is refused.
        return FetchExact.Contains(host) || host.EndsWith(".edge-account.example", StringComparison.Ordinal)
            || (devBuild && IsLocal(host));
    }

    public static bool MaySignIn(string host, AppEnvironment env, bool devBuild)
    {
        if (string.IsNullOrEmpty(host))
        {
            return false;
        }
        host = host.ToLowerInvariant();
        // The repo host from the environment may sign in in any build, matched case-insensitively.
        if (env.Url is Uri repo && host == repo.Host.ToLowerInvariant())
        {
            return true;            // already app-bound
        }
        // Pages fronts the Worker, so the Worker is the sign-in target.
        // product.example stays on the list: it 301s to www (eTLD+1 cookies, #175).
        if (Under(host, "backend.edge-account.example") || Under(host, "product.example"))
        {
            return true;
        }
        return devBuild && IsLocal(host);
    }

    /// <summary>
    /// Exact membership only, so subdomains of the listed hosts are not treated as Stripe.
    /// </summary>
    public static bool IsStripe(string host) =>
        host is not null && Stripe.Contains(host.ToLowerInvariant());
}
