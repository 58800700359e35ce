using System.Text.Json.Nodes;
using HoopConnect.Core;

namespace HoopConnect;

/// <summary>
/// The HY2 engine's configuration for one node: a local proxy on the policy's port, the node as the
/// one HY2 outbound, and the pinned rule-sets deciding which traffic goes direct.
/// </summary>
public static class EngineConfig
{
    public static JsonObject Build(Node node, int proxyPort)
    {
        var ruleSets = new JsonArray();
        foreach (var set in RuleSets.Pinned())
            ruleSets.Add(new JsonObject { ["type"] = "inline", ["tag"] = set.Tag, ["rules"] = set.Rules });
        return new JsonObject
        {
            ["inbounds"] = new JsonArray(new JsonObject { ["type"] = "mixed", ["listen"] = "127.0.0.1", ["listen_port"] = proxyPort }),
            ["outbounds"] = new JsonArray(
                new JsonObject
                {
                    ["type"] = "hysteria2", ["tag"] = "proxy", ["server"] = node.Server, ["server_port"] = node.ServerPort,
                    ["password"] = node.Password, ["tls"] = new JsonObject { ["enabled"] = true, ["server_name"] = node.ServerName }
                },
                new JsonObject { ["type"] = "direct", ["tag"] = "direct" }),
            ["route"] = new JsonObject
            {
                ["rule_set"] = ruleSets,
                ["rules"] = new JsonArray(
                    new JsonObject { ["rule_set"] = new JsonArray("global"), ["outbound"] = "proxy" },
                    new JsonObject { ["rule_set"] = new JsonArray("domestic", "china-ip"), ["outbound"] = "direct" }),
                ["final"] = "proxy"
            }
        };
    }
}
