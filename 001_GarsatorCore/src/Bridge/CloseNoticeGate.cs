namespace Garsator.Core.Bridge;

/// <summary>
/// The "keep running?" notice on a Close-button close: once armed, the next
/// close of a ready page is held while the renderer composes its notice,
/// unless the user's choice already quits. A hold disarms the gate, so each
/// arming holds at most one close.
/// </summary>
public sealed class CloseNoticeGate
{
    private bool asked;

    /// <summary>Arms the gate: the next eligible close is held for the notice.</summary>
    public void Ask() => asked = true;

    /// <summary>A fresh document disarms the gate.</summary>
    public void NewDocument() => asked = false;

    /// <summary>Hold the close while the renderer composes its notice — exactly
    /// once per arming. Never holds an unarmed close, an unready page (no
    /// renderer to close gracefully), or when the user's keep-running choice
    /// already quits.</summary>
    public bool Hold(bool pageReady, bool quitOnClose)
    {
        // A refused hold leaves the gate armed, so the next eligible close is still held.
        if (!asked || !pageReady || quitOnClose) return false;
        // Disarming before returning makes the close that follows the notice go through.
        asked = false;
        return true;
    }
}
