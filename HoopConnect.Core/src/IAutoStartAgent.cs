namespace HoopConnect.Core;

public interface IAutoStartAgent
{
    // Windows logon-task availability and the exact HKCU Run-value state.
    // Callers apply a product default only when the separate supported/read
    // operations succeed and no persisted preference exists. Supported then
    // precedes Enabled; a true registration must call EnableByDefault, while
    // disabled or unknown supported/read states must stop retrying before that
    // call. Set(false) also means cleanup when the agent exists but no
    // registration is enabled; a confirmed missing agent may skip cleanup.
    bool Supported { get; }
    /// <summary>
    /// Read only after Supported succeeds and returns true.
    /// </summary>
    bool Enabled { get; }
    /// <summary>
    /// Returns whether the change succeeded; false also performs cleanup of an existing agent.
    /// </summary>
    bool Set(bool on);
    /// <summary>
    /// Called only for a true registration when no persisted preference exists.
    /// </summary>
    void EnableByDefault();
}
