/*
 * Three plain enums name the steps of a connect attempt, its possible outcomes, and the phases a
 * connection moves through.
 */
namespace HoopConnect.Core;

public enum ConnectStep
{
    Read,
    UndoRecord,
    Prepare,
    Guard,
    Mutation,
    Restore,
}

public enum ConnectOutcome
{
    Connected,
    PortBusy,
    BaselineChanged,
    ForeignDefaultRoute,
    GuardNotReady,
    Unhealthy,
    EngineFailed,
}

public enum ConnectPhase
{
    Idle,
    Prepared,
    Connecting,
    Connected,
    Failed,
    Recovering,
    Recovered,
    RecoveryFailed,
}
