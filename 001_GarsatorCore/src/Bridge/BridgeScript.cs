/*
 * Builds a self-invoking script by splicing NativeInfo's JSON and a lowercased host list into
 * JavaScript. When run, it acts only in the top frame under WebView2 on a listed host. It freezes
 * the native object onto window and routes each handler's messages through
 * chrome.webview.postMessage as {handler, body}. It also posts the theme-color meta content at
 * DOMContentLoaded and again whenever that content changes.
 */
using System.Text.Json;

namespace Garsator.Core.Bridge;

/// <summary>Builds the initialization script the WebView runs before any page script (AddScriptToExecuteOnDocumentCreatedAsync):
/// it exposes the native contract under the <c>window.garsatorNative</c> and <c>window.webkit.messageHandlers</c>
/// surface, but on the WebView2 channel.</summary>
public static class BridgeScript
{
    public static string Build(NativeInfo info, IEnumerable<string> trustedHosts)
    {
        // The serialized object is pasted in as a JavaScript object literal, so its key names
        // reach the page unchanged.
        var nativeJson = info.ToJson().ToJsonString();
        // Both sides are lowercased, so the match ignores case; "a.example.com" matches
        // "example.com" through the '.' prefix, "badexample.com" does not, and an empty list
        // exposes nothing.
        var hostsJson = JsonSerializer.Serialize(trustedHosts.Select(h => h.ToLowerInvariant()).ToArray());

        // With $$, only double braces interpolate, so the JavaScript's single braces stay literal.
        return $$"""
            (() => {
              if (window.top !== window || !window.chrome || !window.chrome.webview) return;
              const host = location.hostname.toLowerCase();
              const trusted = {{hostsJson}};
              if (!trusted.some((d) => host === d || host.endsWith('.' + d))) return;
              const post = (handler, body) => window.chrome.webview.postMessage({ handler, body });
              const native = {{nativeJson}};
              native.capabilities = Object.freeze(native.capabilities);
              Object.defineProperty(window, 'garsatorNative', { value: Object.freeze(native), writable: false, configurable: false });
              const messageHandlers = Object.freeze({
                native: Object.freeze({ postMessage: (message) => post('native', message) }),
                log: Object.freeze({ postMessage: (text) => post('log', String(text)) }),
              });
              Object.defineProperty(window, 'webkit', { value: Object.freeze({ messageHandlers }), writable: false, configurable: false });
              // The page's colour, for the title bar (BridgeMessage.Theme). main.js sets <meta name="theme-color">
              // before DOMContentLoaded and again on every night/day flip; read then and on each change, never written.
              const theme = () => { const m = document.querySelector('meta[name="theme-color"]'); if (m && m.content) post('theme', m.content); };
              document.addEventListener('DOMContentLoaded', () => {
                theme();
                const m = document.querySelector('meta[name="theme-color"]');
                if (m) new MutationObserver(theme).observe(m, { attributes: true, attributeFilter: ['content'] });
              }, { once: true });
            })();
            """;
    }
}
