// STAND-IN for Windows itself as the connect host: the system proxy and resolver settings, the
// tunnel adapter that owns the default route, the HY2 engine and its independent guard. This
// machine has none of them, so each is a small file under <data folder>/windows/: the undo
// records ConnectStateMachine writes, the engine configuration (built by EngineConfig from the
// node and RuleSets.Pinned()), and markers for the running engine, the proxy and the resolver.
// The proxy port check is real. The guard always acknowledges and the network is always healthy.
using System.Net;
using System.Net.Sockets;
using HoopConnect.Core;

namespace HoopConnect;

public sealed class WindowsHost(string folder, ConnectPolicy policy) : IConnectHost
{
    private const string Adapter = "Ethernet";

    private string State(string name) => Path.Combine(folder, "windows", name);

    private void Write(string name, string text)
    {
        Directory.CreateDirectory(State(string.Empty));
        File.WriteAllText(State(name), text);
    }

    public ConnectBaseline CaptureBaseline() =>
        new(Adapter, Adapter, File.Exists(State("proxy")) ? File.ReadAllText(State("proxy")) : "direct",
            File.Exists(State("resolver")) ? "tunnel" : "system");

    public bool ProxyPortFree(int port)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        try { listener.Start(); return true; }
        catch (SocketException) { return false; }
        finally { listener.Stop(); }
    }

    public void WriteUndoRecord(string key, string payload) => Write("undo-" + key, payload);
    public bool HasUndoRecord(string key) => File.Exists(State("undo-" + key));
    public void DeleteUndoRecord(string key) => File.Delete(State("undo-" + key));

    public void PrepareEngine(Guid attempt, Node node) => Write("engine.json", EngineConfig.Build(node, policy.ProxyPort).ToJsonString());
    public void StartGuard(Guid attempt) { }
    public bool GuardAcknowledged(Guid attempt) => true;
    public string DefaultRouteOwner() => Adapter;
    public void StartEngine(Guid attempt) => Write("engine-running", attempt.ToString());
    public void ApplyProxy(Guid attempt) => Write("proxy", "127.0.0.1:" + policy.ProxyPort);
    public void ApplyResolver(Guid attempt) => Write("resolver", "tunnel");
    public ConnectHealth CheckHealth(Guid attempt) => new(File.Exists(State("proxy")), File.Exists(State("resolver")), true);
    public void Commit(Guid attempt) { }

    public void RestoreResolver() => File.Delete(State("resolver"));
    public void RestoreProxy() => File.Delete(State("proxy"));
    public void StopEngine() => File.Delete(State("engine-running"));
    public bool OrdinaryNetworkHealthy() => true;
    public void Record(ConnectPhase phase, Guid attempt, string detail) { }
}
