using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Effects;
using Microsoft.Toolkit.Uwp.Notifications;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using Garsator.Core;
using Garsator.Core.Tunnel;
using Windows.UI.Notifications;

namespace Garsator.App;

// The shell's own facts: its log, its version and build, and its command line.
internal static class Shell
{
	private static readonly object logGate = new();

	// The user's own GARSATOR folder, beside the WebView2 profile and the settings.
	public static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GARSATOR");

	public static Version AppVersion { get; } = typeof(Shell).Assembly.GetName().Version ?? new Version(0, 0, 0);

#if DEBUG
	public const string Build = "debug";
#else
	public const string Build = "release";
#endif

	// Started with --dev: the development mode, the one that reads policies and URLs from outside.
	public static bool Dev { get; } = Environment.GetCommandLineArgs().Contains("--dev");

	// The value after a command-line switch; null when the switch or its value is missing.
	public static string? Arg(string name)
	{
		var args = Environment.GetCommandLineArgs();
		var at = Array.IndexOf(args, name);
		return at >= 0 && at + 1 < args.Length ? args[at + 1] : null;
	}

	public static void Log(string line)
	{
		lock (logGate)
		{
			try
			{
				Directory.CreateDirectory(Folder);
				File.AppendAllText(Path.Combine(Folder, "shell.log"), $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss.fff} {line}{Environment.NewLine}");
			}
			catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
		}
	}
}

public partial class App
{
	private const string InstanceName = "Local\\PriviNix.GARSATOR.Window";
	private const string ActivateName = "Local\\PriviNix.GARSATOR.Activate";

	private Mutex? instance;
	private EventWaitHandle? activate;

	protected override void OnStartup(StartupEventArgs e)
	{
		// The first caller owns the named mutex for the life of the process; created is false when
		// another copy already holds it.
		instance = new Mutex(true, InstanceName, out bool created);
		// Both copies open the same named auto-reset event, so one Set wakes exactly one wait in
		// the running copy.
		activate = new EventWaitHandle(false, EventResetMode.AutoReset, ActivateName);
		if (!created)
		{
			// A second launch raises the running window instead.
			activate.Set();
			Shutdown();
			return;
		}

		DispatcherUnhandledException += (_, ex) =>
		{
			Shell.Log($"[shell] unhandled: {ex.Exception}");
		};

		Shell.Log($"[shell] GARSATOR {Shell.AppVersion} ({Shell.Build}) starting, dev={Shell.Dev}");
		base.OnStartup(e);

		MainWindow window = new();
		MainWindow = window;
		window.Show();

		// The wait blocks, so it runs off the UI thread and marshals each wake-up back through the
		// dispatcher.
		new Thread(() =>
		{
			while (activate.WaitOne())
			{
				Dispatcher.BeginInvoke((Action)window.BringForward);
			}
		})
		{
			// Background, so the endless wait never keeps the process alive after the window
			// closes.
			IsBackground = true,
			Name = "activate",
		}.Start();
	}

	protected override void OnExit(ExitEventArgs e)
	{
		instance?.Dispose();
		base.OnExit(e);
	}
}

// System notifications about the state of the connection.
internal static class ConnectionAlertToast
{
	private const string Tag = "connection-alert";
	private const string Group = "vpn";

	private const string DroppedTitle = "GARSATOR lost its connection";
	private const string DroppedBody = "Your VPN is off. Open GARSATOR to reconnect.";

	// Told whether the clicked notification carried an alert.
	public static Action<bool>? Activated { get; set; }

	public static void Init()
	{
		try
		{
			// Only clicks carrying an "alert" argument report true; the drop notice adds no
			// arguments, so its clicks report false.
			ToastNotificationManagerCompat.OnActivated += e =>
			{
				bool alert = ToastArguments.Parse(e.Argument).Contains("alert");
				Activated?.Invoke(alert);
			};
		}
		catch (Exception ex)
		{
			Shell.Log("[notify] unavailable: " + ex.GetType().Name + ": " + ex.Message);
		}
	}

	// The user's word: off for Garsator in the system settings means we dare not ping them.
	public static bool Allowed
	{
		get
		{
			try { return ToastNotificationManagerCompat.CreateToastNotifier().Setting == NotificationSetting.Enabled; }
			catch (Exception ex)
			{
				Shell.Log("[notify] setting not read: " + ex.GetType().Name + ": " + ex.Message);
				// When the setting cannot be read, notifications are assumed allowed rather than
				// silently dropped.
				return true;
			}
		}
	}

	// Showing the same alert again replaces the one in the history rather than stacking up.
	public static void Post(AlertKind kind, string city, bool quietly)
	{
		(string title, string body) = ConnectionAlert.Words(kind, city);
		Show(new ToastContentBuilder()
			.AddArgument("alert", kind.ToString().ToLowerInvariant())
			.AddText(title)
			.AddText(body),
			quietly, kind.ToString().ToLowerInvariant() + (quietly ? ", quietly" : ""));
	}

	public static void Withdraw()
	{
		try
		{
			// Every notice shares one tag and group, so this removes whichever alert or drop
			// notice is showing.
			ToastNotificationManagerCompat.History.Remove(Tag, Group);
			Shell.Log("[notify] withdrawn");
		}
		catch (Exception ex)
		{
			Shell.Log("[notify] could not withdraw it: " + ex.GetType().Name + ": " + ex.Message);
		}
	}

	public static void Apply(DropNotice notice)
	{
		if (notice == DropNotice.Dropped)
		{
			Show(new ToastContentBuilder()
				.AddText(DroppedTitle)
				.AddText(DroppedBody),
				false, "GARSATOR lost its connection (dropped)");
		}
		else if (notice == DropNotice.Clear)
		{
			Withdraw();
		}
	}

	// The same alert again replaces the one already in the history, tag and group the same,
	// and suppress popup is the quieter one: just the history, no pop up.
	private static void Show(ToastContentBuilder toast, bool quietly, string what)
	{
		try
		{
			toast.Show(t =>
			{
				t.Tag = Tag;
				t.Group = Group;
				// With quietly set, the notice goes straight to the history without a popup.
				t.SuppressPopup = quietly;
			});
			Shell.Log("[notify] " + what);
		}
		catch (Exception ex)
		{
			Shell.Log("[notify] could not show it: " + ex.GetType().Name + ": " + ex.Message);
		}
	}
}
