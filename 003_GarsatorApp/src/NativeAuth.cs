/*
 * Runs a social sign-in that the page asked for and answers it exactly once. Start arms a deadline
 * and a one-shot Answer; Run fetches the providers' settings from the page's own origin, hashes
 * the page's nonce, and picks the flow. Google opens the system browser with a PKCE challenge and
 * a random state, then takes loopback connections on a free port until one carries the redirect,
 * and exchanges the code over HTTP. Apple runs in a window owned by the main window, on the main
 * profile, and intercepts the navigation back to the app. Success, failure, the window closing or
 * the timeout: whichever answers first wins, and the rest are dropped.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Garsator.Core.Bridge;

namespace Garsator.App;

/// <summary>
/// The page's social sign-in: Google through its desktop flow (the system browser and a loopback
/// redirect, the code exchanged here), Apple through its web flow in a window of its own. The
/// providers' settings come from the worker beside the page; each sign-in answers exactly once,
/// within <see cref="SocialAuth.Timeout"/>.
/// </summary>
sealed class NativeAuth(Window owner, Func<string?> pageSource, Func<CoreWebView2Environment?> profile)
{
    /// <summary>Where the worker beside the page serves the providers' settings.</summary>
    const string ProvidersPath = "/api/auth/providers";

    /// <summary>
    /// Shared by the providers fetch and the Google token exchange, so the 15-second timeout bounds
    /// each request.
    /// </summary>
    static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(15) };

    public void Start(AuthRequest.Begin begin, Action<JsonObject> reply)
    {
        // The answered flag and the deadline are local to one sign-in, so two sign-ins in flight
        // never share a gate.
        var answered = 0;
        var deadline = new CancellationTokenSource(SocialAuth.Timeout);
        void Answer(JsonObject result)
        {
            // Exchange returns the old value, so only the first caller sees 0 and goes on.
            if (Interlocked.Exchange(ref answered, 1) != 0) return;
            owner.Dispatcher.BeginInvoke(() => reply(result));
            // Cancelling once answered stops Run's waits and closes the Apple window. That close
            // raises another answer, which is dropped here.
            deadline.Cancel();
        }
        // The deadline fires after SocialAuth.Timeout with a timed-out error. It also fires when
        // Answer cancels it, but by then the flag is already set.
        deadline.Token.Register(() => Answer(SocialAuth.Error(begin.Provider, "cancelled", "timed out")));
        _ = Run(begin, Answer, deadline.Token);
    }

    async Task Run(AuthRequest.Begin begin, Action<JsonObject> answer, CancellationToken cancel)
    {
        try
        {
            // Settings come from the page's origin, so a page with no absolute source cannot sign
            // in.
            if (!Uri.TryCreate(pageSource(), UriKind.Absolute, out var page))
            {
                answer(SocialAuth.Error(begin.Provider, "failed", "no page to sign in for"));
                return;
            }
            // The leading slash resolves the path against the page's origin, replacing the page's
            // own path.
            var providers = await http.GetStringAsync(new Uri(page, ProvidersPath), cancel);
            // Only the hash of the nonce goes to the provider.
            var hashedNonce = SocialAuth.Sha256Hex(begin.Nonce);
            // Any provider other than Google takes the Apple path; Apple runs on the dispatcher
            // because it creates a window.
            if (begin.Provider == AuthRequest.Google)
                await Google(providers, hashedNonce, answer, cancel);
            else
                await owner.Dispatcher.InvokeAsync(() => Apple(providers, page, hashedNonce, answer, cancel)).Task.Unwrap();
        }
        catch (OperationCanceledException) { }
        catch (Exception e) when (e is HttpRequestException or IOException or SocketException)
        {
            answer(SocialAuth.Error(begin.Provider, "failed", e.Message));
        }
    }

    static async Task Google(string providers, string hashedNonce, Action<JsonObject> answer, CancellationToken cancel)
    {
        var google = JsonNode.Parse(providers)?["google"];
        var clientId = google?["clientId"]?.GetValue<string>();
        if (!SocialAuth.Enabled(providers, AuthRequest.Google) || string.IsNullOrEmpty(clientId))
        {
            answer(SocialAuth.Error(AuthRequest.Google, "unavailable", "Google sign-in is not enabled"));
            return;
        }
        // Port 0 lets the system pick a free loopback port; the listener is disposed when Google
        // returns.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var redirect = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";
        var verifier = SocialAuth.RandomUrlSafe(48);
        var state = SocialAuth.RandomUrlSafe(32);
        Process.Start(new ProcessStartInfo(GoogleDesktopFlow.AuthorizeUrl(clientId, redirect, SocialAuth.CodeChallenge(verifier), state, hashedNonce).ToString()) { UseShellExecute = true });

        Dictionary<string, string>? query = null;
        // A connection that does not carry the redirect gets a 404, and the loop waits for the
        // next one. The state check happens only after a request parses.
        while (query is null)
        {
            using var browser = await listener.AcceptTcpClientAsync(cancel);
            var stream = browser.GetStream();
            var head = new StringBuilder();
            var buffer = new byte[4096];
            // Reads stop at the blank line ending the headers, at 16384 characters, or when the
            // browser closes the connection.
            while (!head.ToString().Contains("\r\n\r\n") && head.Length < 16384)
            {
                var read = await stream.ReadAsync(buffer, cancel);
                if (read == 0) break;
                head.Append(Encoding.ASCII.GetString(buffer, 0, read));
            }
            query = GoogleDesktopFlow.ParseRedirect(head.ToString());
            var page = query is null ? "HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"
                : "HTTP/1.1 200 OK\r\nContent-Type: text/plain; charset=utf-8\r\nConnection: close\r\n\r\nYou can close this tab and return to GARSATOR.";
            await stream.WriteAsync(Encoding.UTF8.GetBytes(page), cancel);
        }
        // A state that differs from the one sent fails here, before any token exchange.
        var (code, failure) = GoogleDesktopFlow.Interpret(query, state);
        if (failure is not null)
        {
            answer(failure);
            return;
        }
        // The client secret is read from the settings as a nullable value and passed on as it is.
        var form = GoogleDesktopFlow.TokenForm(clientId, google?["clientSecret"]?.GetValue<string>(), code!, verifier, redirect);
        using var exchange = await http.PostAsync(GoogleDesktopFlow.TokenEndpoint, new FormUrlEncodedContent(form), cancel);
        // The reply is built from the status and body; for example, a 400 gives "token exchange
        // 400".
        answer(GoogleDesktopFlow.TokenReply((int)exchange.StatusCode, await exchange.Content.ReadAsStringAsync(cancel)));
    }

    async Task Apple(string providers, Uri page, string hashedNonce, Action<JsonObject> answer, CancellationToken cancel)
    {
        // ParseConfig gives null when Apple is off, and also when the page's host does not match
        // the configured return.
        if (AppleWebFlow.ParseConfig(providers, page) is not { } config)
        {
            answer(SocialAuth.Error(AuthRequest.Apple, "unavailable", "Apple sign-in is not enabled"));
            return;
        }
        var state = SocialAuth.RandomUrlSafe(32);
        var view = new WebView2();
        var window = new Window { Title = "Sign in with Apple", Width = 520, Height = 680, Owner = owner, Content = view };
        // Closing always answers "cancelled". After a successful return the close comes after the
        // real answer, so that answer stands.
        window.Closed += (_, _) => answer(SocialAuth.Error(AuthRequest.Apple, "cancelled", "the sign-in window was closed"));
        // The deadline or an earlier answer closes the window on its own dispatcher.
        cancel.Register(() => window.Dispatcher.BeginInvoke(window.Close));
        window.Show();
        // Using the main profile puts the sign-in under the same user data folder as the page.
        await view.EnsureCoreWebView2Async(profile());
        view.CoreWebView2.NavigationStarting += (_, e) =>
        {
            var ok = Uri.TryCreate(e.Uri, UriKind.Absolute, out var target);
            // The return navigation is cancelled so it never loads here; Interpret checks the
            // state carried in the URL.
            if (ok && AppleWebFlow.IsReturn(target!, config))
            {
                e.Cancel = true;
                answer(AppleWebFlow.Interpret(target!, state));
                window.Close();
            }
            // Only Apple's own pages and the redirect load in this window.
            else if (!ok || !AppleWebFlow.MayLoad(target!, config)) e.Cancel = true;
        };
        // Navigation starts only after the handler is attached, so the return cannot slip past it.
        view.CoreWebView2.Navigate(AppleWebFlow.AuthorizeUrl(config, state, hashedNonce).ToString());
    }
}
