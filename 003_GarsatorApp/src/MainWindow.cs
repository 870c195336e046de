/*
 * Hosts the web app in WebView2 and connects it to native services: the tunnel link,
 * notifications, sign-in, the title bar colour and updates. The constructor wires the bridge and
 * the alert with callbacks into the window, posts every tunnel and notification event onto the
 * dispatcher, starts the tunnel link and an update check, and leaves WebView2 to start on Loaded.
 * Navigations and popups go through NavigationPolicy: each one stays in the window, opens in the
 * system browser, or is dropped. Each tunnel state fans out, in a fixed order, to the bridge, the
 * connection alert, the drop watcher and the post-update reconnect. Closing the window is first
 * held once for the page's notice, then either quits or hides it.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Garsator.Core;
using Garsator.Core.Bridge;
using Garsator.Core.Tunnel;
using Garsator.Core.Updates;

namespace Garsator.App;

// The window: the web app in WebView2, the bridge to it, the service pipe, the notifications
// and the update check.
internal sealed class MainWindow : Window
{
	private readonly WebView2 web = new();
	/// <summary>
	/// Read once when the window is built; the trust, sign-in and navigation checks all use this
	/// value.
	/// </summary>
	private readonly AppEnvironment env = AppEnvironment.Parse(Settings.Current.Environment, Shell.Dev);
	private readonly TunnelLink tunnel = new();
	private readonly WebBridge bridge;
	private readonly DropWatcher drops = new();
	private readonly ConnectionAlert alert;
	private readonly UpdateReconnect reconnect = new(Shell.Arg("--reconnect"));
	/// <summary>
	/// Null until StartWebAsync creates it. NativeAuth reads it through a lambda, so its sign-in
	/// window shares the same profile folder.
	/// </summary>
	private CoreWebView2Environment? profile;
	private UpdateState update = UpdateState.Idle;

	[DllImport("dwmapi.dll")]
	private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);

	/// <summary>
	/// Unix time in seconds with a millisecond fraction; for example, 2500 ms after the epoch gives
	/// 2.5.
	/// </summary>
	private static double Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;

	public MainWindow()
	{
		Title = "GARSATOR";
		Width = 1100;
		Height = 760;
		MinWidth = 420;
		MinHeight = 560;
		Content = web;

		// web.CoreWebView2 is read lazily because it is null until StartWebAsync finishes.
		bridge = new WebBridge(() => web.CoreWebView2, Trusted, host => Hosts.MaySignIn(host, env, Shell.Dev), tunnel)
		{
			OpenExternal = OpenExternal,
			ThemeChanged = Paint,
			Auth = new NativeAuth(this, () => web.CoreWebView2?.Source, () => profile),
			UpdateAsked = OnUpdateAsked,
			CloseWindow = Close,
		};
		// The alert posts a notice, posting quietly when the window is open; it can withdraw
		// notices, and it reads and saves the last alert time through the settings.
		alert = new ConnectionAlert(
			(kind, open) => ConnectionAlertToast.Post(kind, "", quietly: open),
			ConnectionAlertToast.Withdraw,
			() => Settings.Current.LastAlertAt,
			at => { Settings.Current.LastAlertAt = at; Settings.Current.Save(); });

		ConnectionAlertToast.Init();
		// The handler posts its work through Dispatcher.BeginInvoke, so the window work runs on
		// the UI thread whatever thread raised the activation. Only an alert's click tells the
		// page.
		ConnectionAlertToast.Activated = isAlert => Dispatcher.BeginInvoke(() =>
		{
			BringForward();
			if (isAlert) bridge.Evaluate(PageCalls.OnAlertOpen());
		});
		// Both tunnel events are posted to the dispatcher, so their handlers touch the bridge and
		// the window only on the UI thread.
		tunnel.StateChanged += state => Dispatcher.BeginInvoke(() => OnTunnelState(state));
		tunnel.DisconnectAsked += () => Dispatcher.BeginInvoke(() => drops.PersonAskedToDisconnect(Now()));
		Activated += (_, _) => bridge.OnForeground();
		Closing += OnClosing;
		Loaded += async (_, _) => await StartWebAsync();
		// The pipe loop runs unawaited for the life of the window, and the update check starts at
		// once instead of waiting for the page.
		_ = tunnel.RunAsync();
		OnUpdateAsked("check");
	}

	// A second launch, or a notification's click: the window to the front.
	public void BringForward()
	{
		// Show comes first because OnClosing may have hidden the window instead of closing it.
		Show();
		if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
		Activate();
	}

	/// <summary>
	/// The host matches case-insensitively against the environment's host; the app-bound list also
	/// covers a custom URL's host.
	/// </summary>
	private bool Trusted(string host) =>
		Hosts.IsAppBound(host, Shell.Dev, env.CustomUrl?.Host) || string.Equals(host, env.Url.Host, StringComparison.OrdinalIgnoreCase);

	private async Task StartWebAsync()
	{
		try
		{
			// A null browser folder uses the installed runtime; user data is kept under the app
			// folder, so all webviews share one profile.
			profile = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Shell.Folder, "WebView2"));
			await web.EnsureCoreWebView2Async(profile);
		}
		catch (Exception e) when (e is WebView2RuntimeNotFoundException or COMException or InvalidOperationException)
		{
			// On failure, the window stays empty after the message; the lookup names a policy
			// blocking WebView2, if it finds one.
			var block = WebViewBlock.Find();
			Shell.Log($"[shell] WebView2 did not start: {e.Message}" + (block is null ? "" : $"; blocked by {block}"));
			MessageBox.Show(this, block is null ? $"WebView2 could not start: {e.Message}" : $"WebView2 is blocked on this PC: {block}", "GARSATOR");
			return;
		}
		var core = web.CoreWebView2;
		var info = new NativeInfo(env.Serialize(), Shell.AppVersion.ToString(3), Shell.Build, Vpn: true,
			Updates: true, Background: true, LoginItem: true, Alerts: true, Xray: true, Hysteria2: true, AmneziaWG: true);
		string[] trusted = [.. Hosts.AppBound, env.Url.Host, .. Shell.Dev ? new[] { "localhost", "127.0.0.1" } : []];
		await core.AddScriptToExecuteOnDocumentCreatedAsync(BridgeScript.Build(info, trusted));
		// The source is passed along so that Receive can refuse messages from pages outside the
		// trusted hosts.
		core.WebMessageReceived += (_, e) => bridge.Receive(e.Source, e.WebMessageAsJson);
		core.NavigationStarting += OnNavigationStarting;
		// No popup ever gets a WebView window. Targets that are not blocked, even in-window ones,
		// open in the system browser, and the rest are dropped.
		core.NewWindowRequested += (_, e) =>
		{
			e.Handled = true;
			if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var target) && NavigationPolicy.Decide(target, env, Shell.Dev) != Navigation.Block)
				OpenExternal(target);
		};
		// Navigation is last, so the first document already gets the injected script and the
		// handlers.
		core.Navigate(env.Url.ToString());
	}

	private void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
	{
		// A target that does not parse as an absolute URI is cancelled without being logged.
		if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var target))
		{
			e.Cancel = true;
			return;
		}
		switch (NavigationPolicy.Decide(target, env, Shell.Dev))
		{
			// A page outside the trusted hosts gets no bridge: the script and Receive both check the host.
			case Navigation.InWindow or Navigation.InWindowWithoutBridge:
				bridge.PageDidStartLoading();
				break;
			case Navigation.External:
				e.Cancel = true;
				OpenExternal(target);
				break;
			default:
				e.Cancel = true;
				// Only the scheme is logged, not the full address.
				Shell.Log($"[shell] navigation blocked: {target.Scheme}:");
				break;
		}
	}

	private static void OpenExternal(Uri target)
	{
		// Shell execution hands the URI to the system's default handler; a failure is logged with
		// the host only.
		try { Process.Start(new ProcessStartInfo(target.ToString()) { UseShellExecute = true }); }
		catch (Exception e) when (e is Win32Exception or InvalidOperationException)
		{
			Shell.Log($"[shell] could not open {target.Host}: {e.Message}");
		}
	}

	// The page's colour on the title bar, with dark title text where the colour is light.
	private void Paint(BridgeMessage.Theme theme)
	{
		var window = new WindowInteropHelper(this).Handle;
		// The handle is zero until the window has been shown, and the theme is then skipped.
		if (window == IntPtr.Zero) return;
		int dark = theme.IsDark ? 1 : 0;
		// The colour is packed with red in the low byte; for example, #1A2B3C gives 0x3C2B1A.
		int caption = theme.R | theme.G << 8 | theme.B << 16;
		DwmSetWindowAttribute(window, 20, ref dark, sizeof(int));     // DWMWA_USE_IMMERSIVE_DARK_MODE
		DwmSetWindowAttribute(window, 35, ref caption, sizeof(int));  // DWMWA_CAPTION_COLOR
	}

	private void OnTunnelState(TunnelState state)
	{
		// The page hears of the state before the notices and the reconnect act on it.
		bridge.OnTunnelState(state);
		// The alert's take-back withdraws every notice under the shared tag, so it goes before a drop notice.
		if (Settings.Current.ConnectionAlerts)
			alert.Next(state, IsVisible && WindowState != WindowState.Minimized, Now());
		ConnectionAlertToast.Apply(drops.Next(state, Now()));
		// When the update reconnect yields a protocol for this status, the page is asked to
		// reconnect that protocol.
		if (reconnect.Take(state.Status) is { } protocol)
		{
			Shell.Log($"[update] reconnecting {protocol} after the update");
			bridge.Evaluate(PageCalls.OnReconnect(protocol));
		}
	}

	// The X button: held once for the page's notice, then quits or keeps running in the background.
	private void OnClosing(object? sender, CancelEventArgs e)
	{
		// While the page's notice is pending, the first close is cancelled so the page can show
		// it.
		if (bridge.HoldCloseForNotice())
		{
			e.Cancel = true;
			return;
		}
		if (Settings.Current.QuitOnClose) return;
		// Without QuitOnClose, the window hides and the app keeps running.
		e.Cancel = true;
		Hide();
	}

	/// <summary>
	/// Called from the page through the bridge and once from the constructor. A guard that fails
	/// falls to the default case, so a second "check" during a check, or "install" with nothing
	/// available, only reports the current state.
	/// </summary>
	private async void OnUpdateAsked(string action)
	{
		switch (action)
		{
			case "check" when update.Status is not (UpdateStatus.Checking or UpdateStatus.Installing):
				SetUpdate(new UpdateState(UpdateStatus.Checking));
				SetUpdate(await CheckAsync());
				break;
			case "install" when update is { Status: UpdateStatus.Available, Version: { } version }:
				SetUpdate(update with { Status = UpdateStatus.Installing });
				// The service installs the update; a null result means success, and otherwise the
				// result is the failure text.
				var failure = await tunnel.UpdateAsync(version);
				if (failure is not null) Shell.Log($"[update] {failure}");
				// A success goes back to Idle. A failure keeps the version, with the status set to
				// Failed.
				SetUpdate(failure is null ? UpdateState.Idle : update with { Status = UpdateStatus.Failed });
				break;
			default:
				bridge.OnUpdateState(update);
				break;
		}
	}

	/// <summary>
	/// Keeps the field and the page in step; every state change goes through here.
	/// </summary>
	private void SetUpdate(UpdateState state)
	{
		update = state;
		bridge.OnUpdateState(state);
	}

	// The feed, read as the service reads it: a newer version is offered, a missing feed is current.
	private static async Task<UpdateState> CheckAsync()
	{
		try
		{
			// The 20-second timeout surfaces as TaskCanceledException, which the catch turns into
			// Failed.
			using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
			using var answer = await http.GetAsync(UpdateFeed.FeedUrl);
			// A status code meaning no feed counts as current before EnsureSuccessStatusCode could
			// throw on it.
			if (UpdateFeed.IsNoFeed((int)answer.StatusCode)) return new UpdateState(UpdateStatus.Current);
			answer.EnsureSuccessStatusCode();
			var info = UpdateFeed.Parse(await answer.Content.ReadAsStringAsync());
			// A feed body that does not parse is reported as Failed, not as Current.
			if (info is null) return new UpdateState(UpdateStatus.Failed);
			return info.IsNewerThan(Shell.AppVersion) ? new UpdateState(UpdateStatus.Available, info.Version) : new UpdateState(UpdateStatus.Current);
		}
		catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
		{
			Shell.Log($"[update] check failed: {e.Message}");
			return new UpdateState(UpdateStatus.Failed);
		}
	}
}
