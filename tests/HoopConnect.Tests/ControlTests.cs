/*
 * Drives each control command end to end through Program.Run, and every test gets its own
 * temporary data directory, deleted on dispose. Commands within one test share that directory, so
 * later runs see what earlier ones saved.
 */
using System.Text;
using System.Text.Json.Nodes;
using HoopConnect;
using HoopConnect.Core;

namespace HoopConnect.Tests;

/// <summary>Each command runs through Program.Run as the page runs the program: request bytes in, one line out.</summary>
public sealed class ControlTests : IDisposable
{
    /// <summary>
    /// Shared import request whose port 8443 is what preview-import must echo back as serverPort.
    /// </summary>
    private const string Link = """{"content":"hy2://secret@one.example.com:8443#One"}""";
    /// <summary>
    /// Generic error reply expected for malformed JSON, missing fields, unknown commands and ids
    /// that are not GUIDs.
    /// </summary>
    private const string Invalid = "请求无效。请重新打开 Hoop 后再试。";
    private readonly string data = Directory.CreateTempSubdirectory("hoop-connect-").FullName;

    public void Dispose() => Directory.Delete(data, true);

    /// <summary>
    /// Also asserts the reply ends with a newline and that the exit code is 0 exactly when the
    /// reply's ok field is true; a reply without ok fails the parse.
    /// </summary>
    private string Run(string command, string request = "{}")
    {
        using var output = new MemoryStream();
        var exit = Program.Run(["--hoop-control", command], new MemoryStream(Encoding.UTF8.GetBytes(request)), output, data);
        var line = Encoding.UTF8.GetString(output.ToArray());
        Assert.EndsWith("\n", line);
        Assert.Equal(JsonNode.Parse(line)!["ok"]!.GetValue<bool>() ? 0 : 1, exit);
        return line;
    }

    /// <summary>
    /// Import replies carry the new profile's id as selectedID, which later requests use to address
    /// it.
    /// </summary>
    private string Selected(string reply) => JsonNode.Parse(reply)!["selectedID"]!.GetValue<string>();

    [Fact]
    public void ProfileCommandsChangeTheSavedLibrary()
    {
        Assert.Contains("\"server\":\"one.example.com\",\"serverPort\":8443", Run("preview-import", Link));
        var one = Selected(Run("import", Link));
        var two = Selected(Run("import", """{"content":"hy2://pw@two.example.com"}"""));
        Run("edit", $$"""{"id":"{{two}}","content":"hy2://pw@three.example.com"}""");
        Assert.Contains("three.example.com", File.ReadAllText(Path.Combine(data, "profiles.json")));
        Run("rename", $$"""{"id":"{{one}}","name":"Uno"}""");
        Run("select", $$"""{"id":"{{one}}"}""");
        Run("remove", $$"""{"id":"{{two}}"}""");
        // After removing the second profile, only the renamed first one remains and stays
        // selected.
        Assert.Equal($$"""{"ok":true,"profiles":[{"id":"{{one}}","name":"Uno"}],"selectedID":"{{one}}","needsAccess":false}""" + "\n", Run("profiles"));
        Assert.Contains("\"needsAccess\":false", Run("authorize"));
    }

    [Fact]
    public void ConnectStateSurvivesBetweenRuns()
    {
        Run("import", Link);
        Assert.Contains("\"phase\":\"setup\"", Run("inspect"));
        Assert.Contains("\"phase\":\"connected\"", Run("connect"));
        Assert.Contains("\"phase\":\"connected\"", Run("inspect"));
        Assert.Contains("\"verificationPassed\":true", Run("verify"));
        Assert.Contains("health_checked", Run("diagnose"));
        // Throughput is expected to fail here even while connected, because no tunnel adapter can
        // be read.
        Assert.Equal("""{"ok":false,"error":"未读到隧道网卡。"}""" + "\n", Run("throughput"));
        Assert.Contains("\"phase\":\"disconnected\"", Run("disconnect"));
        Assert.Contains("engine_exited", Run("diagnose"));
    }

    [Fact]
    public void AutoStartFollowsTheUsersChoice()
    {
        // Before anything is imported or enabled, auto-connect still succeeds and just reports
        // that it is off.
        Assert.Equal("""{"ok":true,"detail":"开机自动连接未开启。"}""" + "\n", Run("auto-connect"));
        Run("import", Link);
        Run("connect");
        Assert.Contains("\"autoStart\":false", Run("set-auto-start", """{"content":"off"}"""));
        Assert.Contains("\"autoStart\":true", Run("set-auto-start", """{"content":"on"}"""));
        Assert.Equal("""{"ok":true,"autoStart":true}""" + "\n", Run("auto-start"));
        Assert.Contains("\"phase\":\"connected\"", Run("auto-connect"));
        Run("disconnect");
        // A manual disconnect stops auto-connect from reconnecting even though auto-start is on.
        Assert.Contains("已手动断开，不自动重连。", Run("auto-connect"));
    }

    [Theory]
    [InlineData("import", "{}", Invalid)]
    [InlineData("profiles", """{"content":""", Invalid)]
    [InlineData("frobnicate", "{}", Invalid)]
    [InlineData("select", """{"id":"not-a-guid"}""", Invalid)]
    [InlineData("preview-import", """{"content":"vmess://abc"}""", "只支持 hy2:// 或 hysteria2:// 链接和 JSON 配置。")]
    public void BadRequestsComeBackAsErrors(string command, string request, string error) =>
        Assert.Equal($$"""{"ok":false,"error":"{{error}}"}""" + "\n", Run(command, request));

    [Fact]
    public void UnreadableLibraryAsksForAccess()
    {
        // A directory in place of profiles.json makes reading fail, which is reported with
        // needsAccess set.
        Directory.CreateDirectory(Path.Combine(data, "profiles.json"));
        Assert.Equal("""{"ok":false,"error":"没有权限读取已保存的配置。","needsAccess":true}""" + "\n", Run("profiles"));
    }

    [Fact]
    public void SaveLeavesALibraryChangedInBetween()
    {
        // Save takes the library it was based on, so a second save still based on the stale copy
        // must throw IOException and leave the other writer's profile in place.
        var store = new ProfileStore(data);
        var loaded = store.Load(false);
        var other = loaded.Copy();
        other.Add("Other", Node.ImportText("hy2://pw@two.example.com"));
        store.Save(other, loaded);
        var mine = loaded.Copy();
        mine.Add("Mine", Node.ImportText("hy2://pw@one.example.com"));
        Assert.Throws<IOException>(() => store.Save(mine, loaded));
        Assert.Equal("Other", Assert.Single(store.Load(false).Profiles).Name);
    }
}
