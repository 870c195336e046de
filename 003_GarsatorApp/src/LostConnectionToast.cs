using System;
using Microsoft.Toolkit.Uwp.Notifications;
using Garsator.Core.Tunnel;

namespace Garsator.App;

/// <summary>
/// Shows a toast when the tunnel is lost and withdraws it once the tunnel works again.
/// Both kinds of loss share one tag and group, so a newer toast replaces the older one.
/// </summary>
internal static class LostConnectionToast
{
    /// <summary>One tag for both kinds of loss, since a tag holds one notification at a time.</summary>
    private const string Tag = "lost-connection";
    /// <summary>
    /// The group pairs with Tag: History.Remove in Fixed matches on both, so changing either leaves
    /// old toasts on screen.
    /// </summary>
    private const string Group = "vpn";
    private const string Title = "GARSATOR lost its connection";

    /// <summary>Every body says what to do about it.</summary>
    private const string StuckBody = "We could not find a working node. Open GARSATOR to reconnect.";

    private const string DroppedBody = "Your VPN is off. Open GARSATOR to reconnect.";

    /// <summary>Runs when you act on the toast.</summary>
    public static Action? Activated { get; set; }

    /// <summary>
    /// Subscribes to toast activation.
    /// </summary>
    public static void Init()
    {
        try
        {
            // The handler ignores the activation arguments, so every click runs the same Activated
            // action; with no action set, a click does nothing.
            ToastNotificationManagerCompat.OnActivated += _ => Activated?.Invoke();
        }
        catch (Exception e)
        {
            Shell.Log("[notify] unavailable: " + e.GetType().Name + ": " + e.Message);
        }
    }

    public static void Apply(DropNotice notice)
    {
        // Any failure is logged and swallowed, so a notification problem never reaches the caller.
        try
        {
            // Notice values other than these three fall through and change nothing.
            switch (notice)
            {
                case DropNotice.Stuck:
                    new ToastContentBuilder()
                        .AddText(Title).AddText(StuckBody).Show(t => { t.Tag = Tag; t.Group = Group; });
                    Shell.Log($"[notify] {Title} ({notice.ToString().ToLowerInvariant()})");
                    break;

                case DropNotice.Dropped:
                    new ToastContentBuilder()
                        .AddText(Title).AddText(DroppedBody).Show(t => { t.Tag = Tag; t.Group = Group; });
                    Shell.Log($"[notify] {Title} ({notice.ToString().ToLowerInvariant()})");
                    break;

                case DropNotice.Fixed:
                    // Removing by tag and group withdraws whichever loss toast is showing, since
                    // both kinds share them; with none shown nothing changes.
                    ToastNotificationManagerCompat.History.Remove(Tag, Group);
                    Shell.Log("[notify] withdrawn: the tunnel works again");
                    break;
            }
        }
        catch (Exception e)
        {
            Shell.Log("[notify] could not show it: " + e.GetType().Name + ": " + e.Message);
        }
    }
}
