namespace Garsator.Core.Tunnel;

/// <summary>
/// Keeps a trouble alert from repeating. A connection that stays bad raises the same
/// alert again when the next status arrives, and again as soon as the window reopens,
/// so a broken VPN would badger the user with one banner per poll. An alert stays
/// raised until the trouble clears, and while it is up the next one only goes out after
/// <see cref="Quiet"/> has passed - the cooldown is the caller's, so it survives the
/// shell being closed and reopened.
/// </summary>
public sealed class ConnectionAlert
{
    /// <summary>A long cooldown, not none: a connection can stay broken for hours.</summary>
    public const double Quiet = 1800;

    private readonly Action<AlertKind, bool> post;
    private readonly Action withdraw;
    private readonly Func<double?> lastPostAt;
    private readonly Action<double> posted;
    /// <summary>
    /// The kind currently raised; null when no trouble is up.
    /// </summary>
    private AlertKind? raised;
    private bool showing;

    /// <param name="post">Raises the alert. The flag is whether GARSATOR is open, so the title bar marks it - a hidden window is owed a balloon.</param>
    /// <param name="withdraw">Takes it back away.</param>
    /// <param name="lastPostAt">
    /// When an alert last went out, in seconds; null when none has. The cooldown lives
    /// with the caller, so it survives GARSATOR being closed and opened again.
    /// </param>
    /// <param name="posted">Records when an alert goes out, once it has gone out, so the cooldown survives a restart.</param>
    public ConnectionAlert(Action<AlertKind, bool> post, Action withdraw, Func<double?> lastPostAt, Action<double> posted)
    {
        this.post = post;
        this.withdraw = withdraw;
        this.lastPostAt = lastPostAt;
        this.posted = posted;
    }

    /// <summary>What is wrong with this status, if anything; only a connected status can be in trouble.</summary>
    public static AlertKind? Trouble(TunnelState? s)
    {
        // A null state, or any status other than connected, is never trouble; offline is checked
        // before health, so an offline and stuck state reports Offline.
        if (s is not null && s.Status == TunnelStatus.Connected)
        {
            if (s.Offline) return AlertKind.Offline;
            // Health is compared case-sensitively against this exact word; any other value, or
            // null, raises no alert.
            if (s.Health == "stuck") return AlertKind.Blocked;
        }
        return null;
    }

    /// <summary>
    /// The banner's two lines for one kind. Phrased as the machine's problem, because
    /// that is what the user can act on.
    /// </summary>
    public static (string Title, string Body) Words(AlertKind kind, string? city)
    {
        // Any kind other than Offline gets the Blocked wording. A null or blank city drops the
        // "through" phrase, so the body reads "nothing loads. Open GARSATOR...".
        return kind switch
        {
            AlertKind.Offline => ("No network", "This PC has no internet. GARSATOR stays on and picks up again when it's back."),
            _ => ("Nothing loading", $"GARSATOR is on, but nothing loads{(string.IsNullOrWhiteSpace(city) ? "" : $" through {city.Trim()}")}. Open GARSATOR to change connection."),
        };
    }

    /// <summary>
    /// Takes each new tunnel state: raises the alert for trouble, at most once per <see cref="Quiet"/>
    /// since the last one went out (restarts included), and takes it back once the trouble clears.
    /// </summary>
    /// <param name="open">Whether the window is open, handed to post.</param>
    /// <param name="now">The time, in seconds.</param>
    public void Next(TunnelState? state, bool open, double now)
    {
        var kind = Trouble(state);
        if (kind is null)
        {
            if (raised is null) return;
            raised = null;
            TakeBack();
            return;
        }
        raised = kind;
        if (lastPostAt() is { } last && now - last < Quiet) return;
        post(kind.Value, open);
        showing = true;
        posted(now);
    }

    /// <summary>
    /// Withdraw runs only while a banner is showing, so repeated clears after the trouble has gone
    /// do not call it twice.
    /// </summary>
    private void TakeBack()
    {
        if (!showing) return;
        showing = false;
        withdraw();
    }
}
