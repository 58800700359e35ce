/*
 * Holds three self-check routines that report failure by throwing or, for the terminal check, by
 * returning 1. StartupFlowCheck drives HoopRemoteModel against in-memory HTTP handlers and checks
 * several things. The first frame must wait for the four essential reads, optional reads must not
 * hold up connecting, and late reads from an old account must not change a newly connected one. A
 * refused login and a network failure must also lead to different recovery states.
 * TerminalWorkCheck starts a real local terminal session, asks it to write a file, and folds the
 * host's messages into a TerminalRun until the run ends. WindowsSelfCheck validates installed
 * files and static data and stops at the first problem.
 */
using System.Text.Json;
using HoopCore;
using System.IO;
using System.Net.Http;

namespace Hoop;

/// <summary>
/// 不创建真实窗口和安装文件的只读静态检查。
/// </summary>
internal static class StartupFlowCheck
{
    /// <summary>
    /// Fails every request with HttpRequestException, which acts as an unreachable server.
    /// </summary>
    private sealed class OfflineHandler : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request, CancellationToken cancellation) =>
            throw new HttpRequestException("offline fixture");
    }

    /// <summary>主账户必须基本及时首帧；其余调用不能阻塞它，登录拒绝只暴露状态。</summary>
    public static async Task RunAsync()
    {
        HoopSettings.ReadOnly = true;
        // A fresh temporary folder, named with a GUID, holds each model's local state file and is
        // deleted recursively in the finally block.
        var folder = Path.Combine(
            Path.GetTempPath(), "hoop-startup-check-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        try
        {
            // The slow handler serves first.example.com and holds its requests at gates; the fast
            // one serves every other host without waiting.
            var slow = new Handler("first", gate: true);
            var fast = new Handler("second");
            var model = new HoopRemoteModel(
                true, new HoopLocalState(Path.Combine(folder, "first.json")), null,
                address => new HoopApi(
                    address, null,
                    address.Host == "first.example.com" ? slow : fast));
            var opening = model.ConnectAsync("https://first.example.com");
            // This completes only when the fourth essential request arrives, which shows that all
            // four were sent while the earlier ones were still held.
            await slow.EssentialStarted.Task.WaitAsync(TimeSpan.FromSeconds(5));
            // While the essential reads are held, ConnectAsync must not have completed and the
            // model must not report Connected.
            if (opening.IsCompleted || model.Connected)
            {
                throw new InvalidOperationException(
                    "An incomplete owner snapshot was exposed.");
            }
            slow.EssentialGate.TrySetResult(true);
            await opening.WaitAsync(TimeSpan.FromSeconds(5));
            // The identity "first" comes from the handler's identity reply and the "black" mode
            // from its config reply.
            if (!model.Connected || model.Identity != "first" ||
                model.Api?.UiPreferences.AppearanceMode != "black")
            {
                throw new InvalidOperationException(
                    "The first frame did not contain verified identity and theme.");
            }
            // ConnectAsync has already returned, and an optional request now reaching the slow
            // handler shows that connecting did not wait for it.
            await slow.OptionalStarted.Task.WaitAsync(TimeSpan.FromSeconds(5));
            if (slow.OptionalGate.Task.IsCompleted)
            {
                throw new InvalidOperationException(
                    "Optional reads did not remain gated.");
            }

            // 主调用一完成就切账户；旧账户迟到的可选读取不能改变新账户。
            await model.ConnectAsync("https://second.example.com")
                .WaitAsync(TimeSpan.FromSeconds(5));
            // The old account's held optional request is released only after the switch, so its
            // 503 reply arrives late; the 80 ms delay gives it time to land before the model is
            // checked.
            slow.OptionalGate.TrySetResult(true);
            await Task.Delay(80);
            if (!model.Connected || model.Identity != "second" ||
                model.Api?.Origin != "https://second.example.com")
            {
                throw new InvalidOperationException(
                    "An old catalog changed the new account.");
            }
            model.Api.Dispose();

            // 服务端凭证拒绝必须暴露退出状态，且不能顺手读取账户资料或略过重新登录。
            var refused = new Handler("refused", login: false);
            var denied = new HoopRemoteModel(
                true, new HoopLocalState(Path.Combine(folder, "denied.json")), null,
                address => new HoopApi(address, null, refused));
            await denied.ConnectAsync("https://refused.example.com");
            // EssentialCount must stay zero, meaning no identity, conversations, config or file
            // read was made after the refusal.
            if (denied.SignedIn ||
                denied.RecoveryKind != HoopConnectionErrorKind.Authentication ||
                refused.EssentialCount != 0)
            {
                throw new InvalidOperationException(
                    "A refused session read account data or bypassed login.");
            }
            denied.Api?.Dispose();

            var offline = new HoopRemoteModel(
                true, new HoopLocalState(Path.Combine(folder, "offline.json")), null,
                address => new HoopApi(address, null, new OfflineHandler()));
            await offline.ConnectAsync("https://offline.example.com");
            // A network failure must leave the model in Recovery with a kind other than
            // Authentication.
            if (offline.RecoveryKind == HoopConnectionErrorKind.Authentication ||
                offline.State != HoopConnectionState.Recovery)
            {
                throw new InvalidOperationException(
                    "A network failure was mislabeled as an expired login.");
            }
            offline.Api?.Dispose();
            Console.WriteLine(
                "startup-flow " +
                "parallel-essential=passed optional-not-blocking=passed " +
                "first-frame-theme=passed account-isolation=passed " +
                "auth-refusal=passed offline=passed");
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>
    /// Acts as a fake server: /auth/state reports the login flag, four paths count as essential,
    /// and every other path is optional and answered with 503.
    /// </summary>
    private sealed class Handler : HttpMessageHandler
    {
        private readonly string identity;
        private readonly bool gated;
        private readonly bool accepts;
        /// <summary>
        /// This is a public field rather than a property so that Interlocked.Increment can take it
        /// by reference while requests run concurrently.
        /// </summary>
        public int EssentialCount;

        public Handler(string name, bool gate = false, bool login = true)
        {
            identity = name; gated = gate; accepts = login;
            // RunContinuationsAsynchronously keeps TrySetResult from running the awaiting check
            // code inline on the thread that completes the source.
            EssentialStarted = new(TaskCreationOptions.RunContinuationsAsynchronously);
            EssentialGate = new(TaskCreationOptions.RunContinuationsAsynchronously);
            OptionalStarted = new(TaskCreationOptions.RunContinuationsAsynchronously);
            OptionalGate = new(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        public TaskCompletionSource<bool> EssentialStarted { get; }
        public TaskCompletionSource<bool> EssentialGate { get; }
        public TaskCompletionSource<bool> OptionalStarted { get; }
        public TaskCompletionSource<bool> OptionalGate { get; }

        protected override async Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request, CancellationToken cancellation)
        {
            var path = request.RequestUri!.AbsolutePath;
            if (path == "/auth/state")
            {
                return Json(accepts ? "{\"login\":true}" : "{\"login\":false}");
            }
            if (path is "/api/mind/identity" or "/api/mind/conversations"
                or "/api/mind/config" or "/api/mind/files/get")
            {
                // Only the count of four completes the source, and for a single connect that means
                // all four essential paths have arrived.
                if (Interlocked.Increment(ref EssentialCount) == 4)
                    EssentialStarted.TrySetResult(true);
                if (gated)
                    await EssentialGate.Task.WaitAsync(cancellation);
                // /api/mind/files/get falls to the default arm and is answered with 404.
                return path switch
                {
                    "/api/mind/identity" => Json("{\"name\":\"" + identity + "\"}"),
                    "/api/mind/conversations" => Json("{\"conversations\":[]}"),
                    "/api/mind/config" => Json(
                        "{\"theme\":\"black\",\"composer\":{}}"),
                    _ => new(System.Net.HttpStatusCode.NotFound)
                };
            }
            OptionalStarted.TrySetResult(true);
            if (gated)
                await OptionalGate.Task.WaitAsync(cancellation);
            return new(System.Net.HttpStatusCode.ServiceUnavailable);
        }

        private static HttpResponseMessage Json(string value) =>
            new(System.Net.HttpStatusCode.OK)
            {
                Content = new StringContent(
                    value, System.Text.Encoding.UTF8, "application/json")
            };
    }
}

/// <summary>真实本地启动的运行整轮工作闭环；不解析或读取终端资料。</summary>
internal static class TerminalWorkCheck
{
    /// <summary>
    /// Returns 0 only when the file holds the expected text, an assistant reply was seen and the
    /// run reached Done, and returns 1 otherwise; it throws before starting if the check file
    /// already exists.
    /// </summary>
    public static async Task<int> RunAsync(string folder)
    {
        var host = new LocalHost(new LocalTerminal());
        var run = TerminalRun.Empty;
        string? session = null;
        var file = Path.Combine(Path.GetFullPath(folder), "hoop-work-check.txt");
        Directory.CreateDirectory(folder);
        if (File.Exists(file))
            throw new IOException("Check file already exists; refusing to overwrite it.");
        // A line is folded in only once the session id is known and the line's "session" field
        // matches it, so earlier lines and lines from other sessions are ignored.
        host.Message = (line) =>
            { if (session != null && HoopRemoteModel.HoopJsonText(line, "session") == session) run = TerminalRunFold.Host(run, line); };
        try
        {
            var client = await host.EnsureAsync();
            var prompt = "Create a UTF-8 text file named hoop-work-check.txt in the " +
                "current directory containing exactly HOOP-WORK-OK, then report done. " +
                "Do not modify any other files.";
            var id = Guid.NewGuid().ToString("n");
            // The prompt is recorded as sent under id before starting, and the same id is passed
            // as PromptId.
            run = TerminalRunFold.OwnerSent(run, id, prompt, TerminalRunPhase.Starting);
            session = await client.StartAsync(new TerminalHostStart(
                Guid.NewGuid().ToString("n"), Path.GetFullPath(folder), "full",
                Prompt: prompt, PromptId: id, Runner: "hoop"));
            await client.AttachAsync(session);
            // Polls every 500 ms for up to 120 s and stops early on Done or Failed. On
            // timeout the phase stays as it was and the run counts as failed.
            var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(120);
            while (DateTime.UtcNow < deadline)
            {
                await Task.Delay(500);
                if (run.Phase == TerminalRunPhase.Done ||
                    run.Phase is TerminalRunPhase.Failed)
                    break;
            }
            // Trim allows a trailing newline or spaces around the expected text.
            var wrote = File.Exists(file) &&
                (await File.ReadAllTextAsync(file)).Trim() == "HOOP-WORK-OK";
            var replied = run.Entries.Any((entry) =>
                entry.Kind == TerminalRunEntryKind.Hoop && entry.Text.Length > 0);
            // The file content, an assistant reply and the Done phase are all required.
            var success = wrote && replied && run.Phase == TerminalRunPhase.Done;
            Console.WriteLine($"work-check file={wrote} reply={replied} phase={run.Phase}");
            // The session is stopped only on success, with a 20-second token, while host.Drop runs
            // in every case.
            if (success)
                await client.StopAsync(
                    session, new CancellationTokenSource(TimeSpan.FromSeconds(20)).Token);
            return success ? 0 : 1;
        }
        finally { host.Drop(); }
    }
}

/// <summary>只验证资料，不打开窗口、不改变任何设置、不安装运行件。</summary>
public static class WindowsSelfCheck
{
    /// <summary>
    /// Runs its checks in order and throws SelfCheckException at the first failure; returning
    /// normally means every check passed.
    /// </summary>
    public static void Run()
    {
        var problems = HoopSelfCheck.Run(
            new HoopInstallProbe(), HoopInstallPaths.Running);
        // A null problem list counts as no problems.
        if (problems?.Count > 0)
            throw new SelfCheckException(string.Join(" ", problems));

        if (!File.Exists(NetworkClient.ExecutablePath))
            throw new SelfCheckException(
                "Hoop Connect 未随此版本安装：" + NetworkClient.ExecutablePath);

        // Every symbol must map to a non-empty glyph, and every navigation item must use a known
        // symbol.
        foreach (var symbol in HoopSymbols.All)
            if (HoopSymbols.Glyph(symbol).Length == 0)
                throw new SelfCheckException("符号未映射：" + symbol);

        foreach (var item in HoopRail.All)
            if (!HoopSymbols.Known(item.Symbol))
                throw new SelfCheckException("导航符号未映射：" + item.Symbol);

        // Three hosts with no name label in front, including a www form, must fail to parse, while
        // a host with a name label in front must parse.
        foreach (var invalid in new[] { "selvidex.com", "selvidex.ai", "www.selvidex.com" })
            if (HoopAddress.TryParse(invalid, out _))
                throw new SelfCheckException("地址校验失效：" + invalid);
        if (!HoopAddress.TryParse("name.selvidex.ai", out _))
            throw new SelfCheckException("地址校验失效：name.selvidex.ai");

        // The sample has a heading, a two-item list and a javascript: link; it must render to
        // something, and any run that carries a link must pass HoopSafeUri.IsSafe.
        var document = HoopCore.Markdown.HoopMarkdown.Body(
            "# 标题\n\n- 一\n- 二\n\n[打开](javascript:alert(1))", null);
        if (document.Count == 0)
            throw new SelfCheckException("Markdown 渲染为空");
        foreach (var run in document.AllRuns)
            if (run.LinkUri is { } uri &&
                !HoopCore.Markdown.HoopSafeUri.IsSafe(uri))
                throw new SelfCheckException("不安全的链接被渲染为可点击：" + uri);

        if (NetworkClient.Commands.Count == 0)
            throw new SelfCheckException("网络命令白名单为空");
        // Both the settings folder and the settings file path must be non-empty.
        if (HoopSettings.Folder.Length == 0 ||
            System.Text.Encoding.UTF8.GetByteCount(HoopSettings.FilePath) == 0)
            throw new SelfCheckException("本机资料路径无效");
    }
}

public sealed class SelfCheckException(string message) : Exception(message);
