/*
 * Declares AlertKind and DropNotice; DropNotice.None is 0, so it is the default.
 */
namespace Garsator.Core.Tunnel;

public enum AlertKind
{
    Blocked,
    Offline,
}

public enum DropNotice
{
    None,
    Dropped,
    Clear,
}
