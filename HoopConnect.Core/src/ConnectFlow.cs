/*
 * Tracks one Connect attempt from Checking, through Installing or straight to Connecting, and back
 * to Idle. Begin issues a token, and every later call must pass that token while its stage is
 * current. Results that arrive after Cancel or a newer Begin are therefore ignored.
 */
namespace HoopConnect.Core;

/// Owns the ordered local work triggered by Connect. A Guid token makes stale
/// completions ignorable after explicit cancellation.
public sealed class ConnectFlow
{
    public enum Stage { Idle, Checking, Installing, Connecting }
    public Stage Current { get; private set; }
    public Guid? Token { get; private set; }

    public Guid? Begin()
    {
        // Returns null while an attempt is active, so only one attempt runs at a time.
        if (Current != Stage.Idle) return null;
        var id = Guid.NewGuid();
        Token = id;
        Current = Stage.Checking;
        return id;
    }

    public Stage Checked(Guid id, bool needsInstallation, bool canConnect)
    {
        // A stale token or wrong stage returns Idle without changing any state.
        if (Token != id || Current != Stage.Checking) return Stage.Idle;
        if (!needsInstallation && !canConnect)
        {
            Cancel();
            return Stage.Idle;
        }
        Current = needsInstallation ? Stage.Installing : Stage.Connecting;
        return Current;
    }

    public bool Installed(Guid id, bool serviceReady)
    {
        // A stale or out-of-order call returns false and leaves the current attempt untouched.
        if (Token != id || Current != Stage.Installing) return false;
        if (!serviceReady)
        {
            Cancel();
            return false;
        }
        Current = Stage.Connecting;
        return true;
    }

    public void Finish(Guid id)
    {
        // Only the owning attempt can reset the flow, so a stale Finish leaves a newer attempt
        // running.
        if (Token == id) Cancel();
    }

    public void Cancel()
    {
        Token = null;
        Current = Stage.Idle;
    }
}
