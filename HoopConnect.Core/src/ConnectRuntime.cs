/*
 * Declares the host operations a connection attempt relies on, most of them keyed by the attempt's
 * Guid, and the runtime that runs a command against a node and returns a connection status.
 */
namespace HoopConnect.Core;

public interface IConnectHost
{
    ConnectBaseline CaptureBaseline();
    bool ProxyPortFree(int port);
    void WriteUndoRecord(string key, string payload);
    bool HasUndoRecord(string key);
    void DeleteUndoRecord(string key);
    void PrepareEngine(Guid attempt, Node node);
    void StartGuard(Guid attempt);
    bool GuardAcknowledged(Guid attempt);
    string DefaultRouteOwner();
    void StartEngine(Guid attempt);
    void ApplyProxy(Guid attempt);
    void ApplyResolver(Guid attempt);
    ConnectHealth CheckHealth(Guid attempt);
    void Commit(Guid attempt);
    void RestoreResolver();
    void RestoreProxy();
    void StopEngine();
    bool OrdinaryNetworkHealthy();
    void Record(ConnectPhase phase, Guid attempt, string detail);
}

public interface IConnectRuntime
{
    ConnectionStatus Run(string command, Node node);
    /// <summary>
    /// The nullable return means callers must handle the case where there are no counters to
    /// report.
    /// </summary>
    InterfaceCounters? Counters();
}
