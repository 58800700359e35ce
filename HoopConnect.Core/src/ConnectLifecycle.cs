/*
 * Declares the exception for broken connect invariants, plus records for trace entries and a
 * network baseline.
 */
namespace HoopConnect.Core;

public sealed class ConnectInvariantException(string message) : Exception(message);

public sealed record ConnectTraceEntry(ConnectStep Step, string Name, string UndoKey);

public sealed record ConnectBaseline(string DefaultRouteAdapter, string DefaultRouteOwner,
    string ProxySummary, string ResolverSummary);
