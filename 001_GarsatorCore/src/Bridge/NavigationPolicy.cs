namespace Garsator.Core.Bridge;

/// <summary>
/// How the webview should treat one navigation, document or redirect.
/// </summary>
public static class NavigationPolicy
{
    public static Navigation Decide(Uri target, AppEnvironment env, bool devBuild)
    {
        // about:blank is the app's own boot document. data: and blob: are
        // same-origin documents, so taking their pointer cannot widen any
        // boundary.
        if (target.Scheme is "about" or "data" or "blob")
        {
            return Navigation.InWindow;
        }
        // Every other scheme is refused outright rather than handed to the system browser.
        if (target.Scheme is not "https" and not "http")
        {
            return Navigation.Block;
        }
        // Plain http leaves the app in release builds even for app-bound hosts, since this check
        // runs before the host checks.
        if (target.Scheme == "http" && !devBuild)
        {
            return Navigation.External;     // never type a token over the network in clear
        }

        string? repo = env.Url?.Host;
        // The repo host stays in the window even when it is not in the app-bound set.
        if (Hosts.IsAppBound(target.Host, devBuild, env.CustomUrl?.Host)
            || (repo is not null && string.Equals(target.Host, repo, StringComparison.OrdinalIgnoreCase)))
        {
            return Navigation.InWindow;
        }
        // Stripe leaves the window, not the app: keep the back-out pointer,
        // withdraw the bridge first, then let it run — in place, where the
        // user acts (#242 decision 1)
        if (target.Scheme == "https" && Hosts.IsStripe(target.Host))
        {
            return Navigation.InWindowWithoutBridge;
        }
        return Navigation.External;
    }
}
