/*
 * Runs the client side of a Hoop connection for a WPF window. It handles sign-in, the conversation
 * list and history, and the composer choices: model, effort, runner, target machine, workspace and
 * agency. It sends chat messages and terminal tasks and folds live stream frames into Messages,
 * LiveText or Run. StartAsync leads to ConnectAsync, which calls RefreshAsync; RefreshAsync starts
 * RefreshDetailsAsync, and SelectAsync and LoadHistoryAsync may Attach a stream. Every async path
 * captures the Api instance and the generation, navigation or streamId Guids and drops its result
 * if any of them changed meanwhile. Each visible change is reported through the single Changed
 * callback.
 */
using HoopCore;
using System.Text.Json;
using System.Text.Json.Nodes;
using HoopCore.Markdown;
using System.IO;
using System.Net.Http;
using System.Windows.Threading;

namespace Hoop;

public sealed partial class HoopRemoteModel
{
    /// <summary>
    /// Stored as the composer Mode when the user explicitly chose chat. LoadComposerSettings turns
    /// it back into ChatKept, and PersistComposerSettings writes it only when there is no target
    /// and ChatKept is set.
    /// </summary>
    private const string KeptChatMode = "kept-chat";

    // 读用户目录；它不是完整路径时退回应用目录，而应用目录必然存在。
    private static string NativeWorkspaceProbeDirectory
    {
        get
        {
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // This directory is handed to Host.UpdateForWorkspaceAsync when the local terminal has
            // to be updated during SendLocalAsync.
            return Path.IsPathFullyQualified(home) ? home : AppContext.BaseDirectory;
        }
    }

    /// <summary>
    /// Captured in the constructor. Callbacks from the local terminal, the local host and the
    /// stream frames are marshalled back to this dispatcher before they touch model state.
    /// </summary>
    private readonly Dispatcher ownerDispatcher;

    /// <summary>
    /// Runs the action inline when already on the owner thread; otherwise Invoke blocks the calling
    /// thread until the action finishes. Nothing runs once the dispatcher's shutdown has begun, and
    /// a cancellation raised during shutdown is swallowed. Any other exception from the action
    /// reaches the caller.
    /// </summary>
    private void OnOwnerThread(Action action)
    {
        if (ownerDispatcher.HasShutdownStarted || ownerDispatcher.HasShutdownFinished) return;
        if (ownerDispatcher.CheckAccess()) action();
        else
        {
            try
            {
                ownerDispatcher.Invoke(action);
            }
            catch (OperationCanceledException) when (ownerDispatcher.HasShutdownStarted)
            {
            }
        }
    }

    /// <summary>
    /// Starts Empty. ConnectAsync replaces it with the disk cache for the new origin, refreshes
    /// replace it with the server copy, and Share merges local patches into it.
    /// </summary>
    public HoopSharedComposer Shared { get; private set; } =
        HoopSharedComposer.Empty;

    public HoopLocalState Local { get; }
    public OwnerCookieSource Cookies { get; }
    public Action? Changed { get; set; }
    public Func<IReadOnlyList<string>>? OpenConversations { get; set; }
    public HoopApi? Api { get; private set; }
    public HoopConnectionState State { get; set; }
    public HoopConnectionErrorKind RecoveryKind { get; private set; }
    public bool Connected => State == HoopConnectionState.Authenticated;

    /// <summary>
    /// Recovery, and any state not listed, is described from RecoveryKind, so the text follows the
    /// last failure that Fail or sign-in recorded.
    /// </summary>
    public string StateMessage => State switch
    {
        HoopConnectionState.Disconnected => "连接你的 Hoop",
        HoopConnectionState.Connecting => "正在连接你的 Hoop…",
        HoopConnectionState.Authenticated => "已连接你的 Hoop",
        _ => HoopConnectionException.Describe(RecoveryKind, 0)
    };

    public bool SignedIn { get; private set; }
    public bool HasAuthenticated { get; private set; }

    /// <summary>
    /// True only when Recovery was caused by an authentication failure. Fail, the sign-in
    /// rejections, PreviewDoor and ChangePasswordAsync produce this state.
    /// </summary>
    private bool AuthenticationExpired =>
        State == HoopConnectionState.Recovery && RecoveryKind == HoopConnectionErrorKind.Authentication;

    public bool NeedsAuthentication =>
        HoopEntrance.NeedsAuthentication(AuthenticationExpired, SignedIn, Connected);

    public string AccountSummary =>
        HoopEntrance.AccountSummary(State == HoopConnectionState.Connecting, AuthenticationExpired,
            SignedIn, HasAuthenticated, Connected, Identity);

    public string? Identity { get; set; }
    public IReadOnlyList<HoopConversation> Conversations { get; set; } = [];
    /// <summary>
    /// Hides conversations the server marks Empty. MarkUsed clears that flag once a first message
    /// or task goes out, so the conversation then shows up here.
    /// </summary>
    public IEnumerable<HoopConversation> Listed => Conversations.Where(item => !item.Empty);
    public IReadOnlyList<JsonElement> Work { get; set; } = [];
    public IReadOnlyList<HoopModel> AvailableModels { get; private set; } = [];
    public string SelectedModel { get; private set; } = string.Empty;
    public string? SelectedEffort { get; private set; }
    public string WorkspacePath { get; private set; } = ".";
    public string? Target { get; private set; }
    public bool ChatKept { get; private set; }
    public string Place => HoopTarget.Place(Target, Hosts);
    public Func<Task<bool>>? InstallTerminal { get; set; }
    public string? Agency { get; private set; }
    public string? Session { get; private set; }
    public TerminalRun Run { get; private set; } = TerminalRun.Empty;
    /// <summary>
    /// Any non-null Target means the terminal path: SendAsync delegates to SendTerminalAsync, and
    /// Working follows Run.Active instead of Busy.
    /// </summary>
    public bool Terminal => Target is not null;
    public bool Working => Terminal ? Run.Active : Busy;
    /// <summary>
    /// Once a session is linked or the run holds any entry, SelectTarget and the chat branch of
    /// SelectMode refuse to move the conversation to another machine.
    /// </summary>
    public bool TargetLocked => Session is not null || Run.Entries.Count > 0;
    public IReadOnlyList<HoopHost> Hosts { get; private set; } = [];
    public LocalHost Host { get; }
    public bool ConnectingWebControl { get; private set; }

    /// <summary>
    /// Only a confirmation for the origin now connected counts. Connecting to a different Hoop
    /// voids it, and ConnectAsync also clears it on an origin change.
    /// </summary>
    private bool HasWebControlConfirmation =>
        webControlConfirmedOrigin is not null && webControlConfirmedOrigin == Origin;

    public bool WebControlOnline =>
        SignedIn && Host.Connected && Api is { } api &&
        TerminalWebControl.ConfirmedOnline(webControlConfirmedOrigin, Host.Hello, api.Address);

    public string WebControlStatus
    {
        // The checks run in order. The progress text wins while connecting, then the local device
        // authorization state, then a confirmed but disabled remote control, then a confirmed but
        // offline one. Otherwise the last stored status is shown.
        get
        {
            if (ConnectingWebControl) return webControlStatus;
            if (LocalTerminal.State == LocalTerminal.Phase.NotConnected)
                return "设备授权尚未完成或已失效，请点击下方按钮重新确认这台电脑。";
            if (HasWebControlConfirmation && Host.Hello?.RemoteEnabled == false)
                return "网页控制已关闭。点击下方按钮可重新允许同账号网页控制这台电脑。";
            if (HasWebControlConfirmation && !WebControlOnline)
                return "尚未确认这台电脑连接到当前 Hoop，正在等待连接恢复；已有任务由常驻服务保持。";
            return webControlStatus;
        }
    }

    /// <summary>
    /// The token source of the live stream now attached, or null when none is attached. Detach
    /// cancels and disposes it.
    /// </summary>
    private System.Threading.CancellationTokenSource? stream;
    /// <summary>
    /// generation changes on each ConnectAsync, navigation on each conversation switch, and
    /// streamId on each attach or detach. Async work keeps its own copy and discards its result
    /// when the copy no longer matches.
    /// </summary>
    private Guid generation, navigation, streamId;
    /// <summary>
    /// Stops RefreshAsync from overlapping itself; the finally block always clears it.
    /// </summary>
    private bool refreshing;
    private readonly bool preview;
    private readonly Func<HoopAddress, HoopApi>? apiFactory;
    private Task? detailsRefresh;
    /// <summary>
    /// The generation detailsRefresh was started for. A second refresh in the same generation does
    /// not start another details read while one is still running.
    /// </summary>
    private Guid detailsGeneration;
    /// <summary>
    /// Set for the whole of a chat or terminal send. LoadHistoryAsync uses it to avoid overwriting
    /// the transcript while a send is in progress.
    /// </summary>
    private bool submitting;
    /// <summary>
    /// openedLocal remembers the local session already attached, so repeated history loads do not
    /// reattach to it. Navigation resets it.
    /// </summary>
    private string? attachedLocal, openedLocal;
    private readonly Dictionary<string, string> localEfforts = [];
    private Guid reconnect;
    /// <summary>
    /// Timestamp of the oldest loaded message, used as the cursor for LoadOlderAsync. It is zero
    /// when nothing older is known.
    /// </summary>
    private double earliest;
    /// <summary>
    /// Server defaults from the model catalog. ShareModel and a send overwrite them with the user's
    /// own choice, so later fresh conversations start with that choice.
    /// </summary>
    private string defaultModel = string.Empty;
    private string? defaultEffort;
    private readonly TerminalHostMaintenance hostMaintenance = new();
    /// <summary>
    /// A model choice made while the conversation does not exist on the server yet. ApplyShared
    /// prefers it over the defaults, and ShareModel, ShareModelOf and SendAsync clear it once the
    /// choice is written or adopted.
    /// </summary>
    private (string Model, string? Effort)? pickedModel;
    private string? webControlConfirmedOrigin;
    private string webControlStatus = "让手机或其他设备上的同账号 Hoop Web 发现这台电脑，并发送任务。";
    /// <summary>
    /// The origin the subscription catalog was read from. SubscriptionModelChoices is empty while
    /// this differs from Origin.
    /// </summary>
    private string? subscriptionCatalogOrigin;
    /// <summary>
    /// Keyed by ChoiceKey, which puts the origin in front of the conversation id, so the same id on
    /// two Hoops keeps separate choices.
    /// </summary>
    private readonly Dictionary<(string Conversation, string Runner), (string Model, string? Effort)> subscriptionChoices = [];

    /// <summary>
    /// Uses fresh local state, lets the other constructor create the cookie source, and has
    /// ConnectAsync build the HoopApi.
    /// </summary>
    public HoopRemoteModel(bool preview) : this(preview, new HoopLocalState(), null, null) { }

    /// <summary>
    /// The model belongs to the dispatcher of the thread that builds it. Without a cookie source a
    /// WebView2-backed one is made, and without an api factory ConnectAsync builds the HoopApi
    /// itself.
    /// </summary>
    public HoopRemoteModel(bool preview, HoopLocalState local, OwnerCookieSource? cookies,
        Func<HoopAddress, HoopApi>? apiFactory)
    {
        this.preview = preview;
        this.apiFactory = apiFactory;
        ownerDispatcher = Dispatcher.CurrentDispatcher;
        Local = local;
        Cookies = cookies ?? new OwnerCookieSource(preview);
        LocalTerminal = new LocalTerminal();
        Host = new LocalHost(LocalTerminal);
        // The local folder is restored from the saved "terminal-folder" setting and is empty if
        // none was ever chosen.
        LocalFolder = HoopSettings.Text("terminal-folder") ?? string.Empty;
        Notice = string.Empty;
    }

    /// <summary>
    /// Passes TickAsync the facts it decides on: signed in, terminal executable present, local work
    /// in progress, host connected. It also passes the step to run, which ensures the host and
    /// re-reads local runners when the target is this computer.
    /// </summary>
    public Task MaintainLocalHostAsync(bool authenticated)
    {
        return hostMaintenance.TickAsync(
            authenticated,
            File.Exists(LocalTerminal.Executable),
            ConnectingWebControl || LocalTerminal.State == LocalTerminal.Phase.Working,
            Host.Connected,
            async () =>
            {
                await Host.EnsureAsync();
                if (Target == "local") await RefreshLocalRunnersAsync();
            });
    }
    /// <summary>
    /// readingLocalRunners prevents overlapping reads, and localRunnersRead is the time of the last
    /// successful read, which drives the 30-second throttle.
    /// </summary>
    private bool readingLocalRunners;
    private DateTime localRunnersRead = DateTime.MinValue;
    /// <summary>
    /// The origin whose navigation preferences NavigationPreferences currently holds.
    /// </summary>
    private string? navigationPreferencesOrigin;

    private void SetWebControlStatus(string status)
    {
        webControlStatus = status;
        Changed?.Invoke();
    }

    /// <summary>
    /// Confirms this computer on the current Hoop when it is not confirmed there yet (the page to
    /// confirm on goes to openOnHoop), turns web control on through the local host, and then asks
    /// Hoop whether it lists this computer online; only that answer confirms web control.
    /// </summary>
    public async Task ConnectWebControlAsync(Action<Uri> openOnHoop)
    {
        // A repeated call, a missing Api or a signed-out state returns without touching the status
        // text.
        if (ConnectingWebControl || Api is not { } api || !SignedIn) return;
        ConnectingWebControl = true;
        SetWebControlStatus("正在让这台电脑连接你的 Hoop…");
        try
        {
            TerminalHostHello? hello = null;
            // A host that reports it is not connected leaves hello null, which forces the
            // confirmation path below.
            try { hello = (await Host.EnsureAsync()).Hello; }
            catch (TerminalHostException error) when (error.Code == "err.not_connected") { }
            // 这台电脑还没在当前 Hoop 上确认：先在打开的 Hoop 页面上确认。
            var confirm = hello is null || TerminalWebControl.NeedsConfirmation(hello.RemoteError) ||
                !TerminalWebControl.SameHoop(hello.RemoteHoop ?? LocalHost.KnownHoop(), api.Address);
            if (confirm)
            {
                // A failed local connection shows the terminal's own status. The finally block
                // still clears ConnectingWebControl.
                if (!await LocalTerminal.ConnectAsync(api.Address, openOnHoop)) { SetWebControlStatus(LocalTerminal.Status); return; }
                await Host.EnsureAsync();
            }
            // EnableAsync is told whether a confirmation just happened and whether remote control
            // is already on, and it gets the setter it may call.
            if (!await TerminalWebControl.EnableAsync(confirm, Host.Hello?.RemoteEnabled == true, Host.SetRemoteAsync))
            {
                SetWebControlStatus("Hoop for Terminal 还没有确认开启网页控制，请稍后再试。");
                return;
            }
            var hosts = await api.HostsAsync();
            // The Api is checked again because the user may have switched Hoop while the host list
            // was read. Only a live hello for this address and an online row with the same host id
            // confirm; RefreshDetailsAsync repeats the same check later.
            if (ReferenceEquals(Api, api) && hosts is { } reported && Host.Hello is { } live &&
                TerminalWebControl.ConnectedTo(live, api.Address) &&
                HoopHost.Devices(reported, null).Any(row => row.Id == live.HostId && row.Online))
            {
                webControlConfirmedOrigin = api.Origin;
                SetWebControlStatus("你的 Hoop 已确认这台电脑在线。手机或其他设备登录同一账号后，选择这台电脑即可发消息执行任务。");
            }
            else SetWebControlStatus("已开启网页控制，正在等待你的 Hoop 确认这台电脑在线。");
        }
        catch (Exception error) when (error is TerminalHostException or HoopConnectionException or HttpRequestException or IOException)
        {
            // Only these four exception types become a status message. Others propagate, but the
            // finally block still clears the connecting flag.
            SetWebControlStatus("网页控制没有开启：" + error.Message);
        }
        finally { ConnectingWebControl = false; Changed?.Invoke(); }
    }

    /// <summary>
    /// Terminal sends keep their text under "conversation#promptId". With Conversation "c1", a
    /// record "c1#ab" matches but "c12#ab" does not, because the '#' is part of the prefix. The
    /// nullable cast lets FirstOrDefault return null instead of a default tuple.
    /// </summary>
    public (string Id, HoopDraft Draft)? UncertainPrompt =>
        Local.Drafts(Origin)
            .Where(pair => pair.Conversation.StartsWith(Conversation + "#", StringComparison.Ordinal)
                && pair.Draft.Delivery == HoopDelivery.Uncertain)
            .Select(pair => ((string Conversation, HoopDraft Draft)?)pair)
            .FirstOrDefault()
            is { } value ? (value.Conversation, value.Draft) : null;
    public List<HoopTranscriptMessage> Messages { get; set; } = [];
    public string Conversation { get; set; } = "draft";
    public bool Busy { get; set; }
    public bool CreatingConversation { get; private set; }
    public bool LoadingConversation { get; private set; }
    public bool Code { get; private set; }
    public string? Notice { get; set; }
    public string LiveText { get; set; } = string.Empty;
    public List<JsonElement> Approvals { get; } = [];
    public bool HistoryMore { get; private set; }
    public bool Attaching { get; private set; }
    public string? PcActivity { get; private set; }
    public bool? TerminalAvailable { get; private set; }
    public double? LiveStartedAt { get; private set; }
    public long? LiveTokens { get; private set; }
    public IReadOnlyList<HoopRunner> HoopRunners { get; private set; } = [];
    public string Runner { get; private set; } = "hoop";
    public bool ProjectWorkspace { get; private set; }
    public IReadOnlyList<HoopRunnerStatus> HoopRunnerStates { get; private set; } = [];
    public IReadOnlyList<HoopRunnerStatus> LocalRunnerStates { get; private set; } = [];
    public IReadOnlyDictionary<string, JsonElement> SubscriptionModels { get; private set; }
        = new Dictionary<string, JsonElement>(StringComparer.Ordinal);

    private (string Conversation, string Runner) ChoiceKey(string conversation, string runner) =>
        (Origin + "|" + conversation, runner);

    /// <summary>
    /// True for a subscription runner, meaning any runner but "hoop", that runs on Hoop itself:
    /// either in chat (no target) or with the "hoop" target.
    /// </summary>
    public bool SubscriptionOnHoop =>
        Runner != "hoop" && (Target is null or "hoop");

    // 这一轮送到订阅工具的模型与思考强度；未选择时为 "default"。
    public string SubscriptionModel => subscriptionChoices.GetValueOrDefault(
        ChoiceKey(Conversation, Runner), (Model: "default", Effort: null)).Model;
    public string? SubscriptionEffort => subscriptionChoices.GetValueOrDefault(
        ChoiceKey(Conversation, Runner), (Model: "default", Effort: null)).Effort;

    // 工具自己的模型目录（{codex:{models:[{id,label,defaultEffort}]},
    // claude:{...}}），按源站缓存在 SubscriptionModels 中。
    public IReadOnlyList<JsonElement> SubscriptionModelChoices =>
        SubscriptionOnHoop && subscriptionCatalogOrigin == Origin &&
        SubscriptionModels.TryGetValue(Runner, out var catalog) &&
        catalog.TryGetProperty("models", out var list) &&
        list.ValueKind == JsonValueKind.Array ? [.. list.EnumerateArray()] : [];

    /// <summary>
    /// For "default" no row is found, so chosen is a default JsonElement whose kind is Undefined.
    /// HoopJsonText then returns null, and the stored effort is whatever the caller passed. The
    /// choice is stored locally first and written to Hoop only for a conversation that already
    /// exists there.
    /// </summary>
    public void SelectSubscriptionModel(string id, string? effort = null)
    {
        // default 总是可选；其余 id 必须出现在目录里。
        if (!SubscriptionOnHoop ||
            (id != "default" && !SubscriptionModelChoices.Any(row => HoopJsonText(row, "id") == id))) return;
        var chosen = SubscriptionModelChoices.FirstOrDefault(row => HoopJsonText(row, "id") == id);
        subscriptionChoices[ChoiceKey(Conversation, Runner)] = (id, effort ?? HoopJsonText(chosen, "defaultEffort"));
        Changed?.Invoke();
        if (Conversation != "draft" && Api is { } api && Connected)
        {
            // Quiet discards the rethrown failure here; the notice was already set inside
            // SaveSubscriptionChoiceAsync.
            _ = Quiet(SaveSubscriptionChoiceAsync(api, Conversation));
        }
    }

    /// <summary>
    /// Sends runner and runnerModel in a PATCH, and adds runnerEffort only when one is known. It
    /// does nothing without a stored choice. Because a failure is rethrown after the notice, a send
    /// that awaits this stops before anything is delivered.
    /// </summary>
    private async Task SaveSubscriptionChoiceAsync(HoopApi api, string conversation)
    {
        if (!SubscriptionOnHoop ||
            !subscriptionChoices.TryGetValue(ChoiceKey(conversation, Runner), out var choice)) return;
        var body = new JsonObject { ["runner"] = Runner, ["runnerModel"] = choice.Model };
        if (choice.Effort is not null) body["runnerEffort"] = choice.Effort;
        try
        {
            await api.JsonAsync("/api/mind/conversations/" + HoopApi.Query(conversation), "PATCH", body);
        }
        catch (Exception error) when (error is HoopConnectionException or HttpRequestException or TaskCanceledException)
        {
            Notice = "模型选择没有保存到 Hoop，请重试。";
            Changed?.Invoke();
            throw;
        }
    }

    private async Task RefreshSubscriptionModelsAsync(HoopApi api)
    {
        try
        {
            var catalog = await api.JsonAsync("/api/mind/runners/models", "GET");
            if (!ReferenceEquals(Api, api)) return;
            if (catalog.TryGetProperty("choices", out var choices) &&
                choices.ValueKind == JsonValueKind.Object)
            {
                // Only the two subscription runner entries are kept. Clone gives each value its
                // own backing document, independent of the response.
                SubscriptionModels = choices.EnumerateObject()
                    .Where(row => row.Name is "codex" or "claude")
                    .ToDictionary(row => row.Name, row => row.Value.Clone(), StringComparer.Ordinal);
                subscriptionCatalogOrigin = api.Origin;
            }
        }
        catch (Exception error) when (error is HoopConnectionException or HttpRequestException or TaskCanceledException)
        {
        }
    }

    /// <summary>
    /// Skips the read while another is running, when the terminal executable is missing, or when
    /// the last read is under 30 seconds old unless refresh forces it. A failed or timed-out read
    /// leaves the timestamp alone, so the next call tries again.
    /// </summary>
    public async Task RefreshLocalRunnersAsync(bool refresh = false)
    {
        if (readingLocalRunners || !File.Exists(LocalTerminal.Executable) ||
            (!refresh && DateTime.UtcNow - localRunnersRead < TimeSpan.FromSeconds(30))) return;
        readingLocalRunners = true;
        try
        {
            // The 12-second deadline covers the runner query itself.
            using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(12));
            var client = await Host.EnsureAsync();
            LocalRunnerStates = await client.RunnersAsync(refresh, deadline.Token);
            localRunnersRead = DateTime.UtcNow;
        }
        catch (Exception error) when (error is TerminalHostException or IOException or OperationCanceledException)
        {
            // 读取失败不影响任务记录或已选择的目标。
        }
        finally { readingLocalRunners = false; Changed?.Invoke(); }
    }

    /// <summary>
    /// Rejects unknown and unchanged runners, and stops when the running choices cannot be
    /// recorded. Any runner other than codex leaves project-workspace mode. The choice is persisted
    /// and shared first, and for an existing chat conversation it is then set on Hoop with the old
    /// runner kept for rollback.
    /// </summary>
    public void SelectRunner(string runner)
    {
        if (!HoopComposerSettings.IsRunner(runner) || runner == Runner) return;
        if (!RememberRunningChoices()) return;
        var before = Runner;
        Runner = runner;
        if (runner != "codex") ProjectWorkspace = false;
        PersistComposerSettings();
        Share(HoopSharedComposer.RunnerPatch(runner));
        Changed?.Invoke();
        // 草稿对话在 Hoop 上还没有记录，只同步已有的对话。
        if (Target is null && Api is { } api && Connected && Conversation != "draft")
        {
            _ = SetRunnerOnHoopAsync(api, Conversation, runner, before);
        }
    }

    private async Task SetRunnerOnHoopAsync(HoopApi api, string conversation, string runner, string previous)
    {
        try
        {
            await api.SetConversationRunnerAsync(conversation, runner);
        }
        catch (Exception error) when (error is HoopConnectionException or HttpRequestException or TaskCanceledException)
        {
            // A rollback only applies while the same conversation is still open.
            if (Conversation != conversation) return;
            // 没能同步到这段会话上：留在原处，但别让用户以为换成功了。
            Runner = previous;
            PersistComposerSettings();
            Notice = "没能切换（这一轮还在进行，或它现在不可用），仍用原来的方式。";
            Changed?.Invoke();
        }
    }
    public bool SigningIn { get; private set; }
    public string? SignInMessage { get; private set; }
    public bool NeedsSecondFactor { get; private set; }
    public LocalTerminal LocalTerminal { get; }
    public string LocalFolder { get; private set; } = string.Empty;
    public string? UpdateReady { get; private set; }
    public SanAppearance? SanAppearance { get; private set; }
    public HoopNavigationPreferences NavigationPreferences { get; private set; } = HoopNavigationPreferences.Default;

    private async Task ReadNavigationPreferencesAsync(HoopApi api)
    {
        // Work for a replaced Api is dropped before anything changes.
        if (!ReferenceEquals(Api, api)) return;
        if (navigationPreferencesOrigin != api.Origin)
        {
            navigationPreferencesOrigin = api.Origin;
            // When the origin differs, defaults are shown right away, so the previous Hoop's
            // preferences never appear for the new one.
            NavigationPreferences = HoopNavigationPreferences.Default;
        }
        var preferences = await Safe(HoopNavigationPreferences.ReadAsync(api));
        // Safe turns a failed read into null, which keeps the current preferences; results for an
        // Api or origin no longer current are discarded.
        if (ReferenceEquals(Api, api) && navigationPreferencesOrigin == api.Origin && preferences is not null)
        {
            NavigationPreferences = preferences;
        }
    }

    /// <summary>
    /// Drafts, selections and composer settings are all keyed by this origin. Without an Api it
    /// falls back to the saved address, and to an empty string when there is none.
    /// </summary>
    public string Origin => Api?.Origin ?? Local.Address ?? string.Empty;
    public HoopDraft Draft => Local.Draft(Origin, Conversation);

    public string Title =>
        Conversations.FirstOrDefault(item => item.Id == Conversation)?.Title ?? string.Empty;

    public async Task StartAsync()
    {
        // Cookies are refreshed before anything can build an Api from them. The host and terminal
        // callbacks are wired to marshal through OnOwnerThread, since they may fire on background
        // threads.
        await Cookies.RefreshAsync();
        LocalTerminal.Changed = () => OnOwnerThread(() => Changed?.Invoke());
        Host.Changed = () => OnOwnerThread(() => Changed?.Invoke());
        Host.Message = ReceiveLocal;
        Host.Lost = LocalLost;
        if (!preview) LocalTerminal.RefreshAsync();
        // A draft file that could not be read stops startup before any connection is made, and the
        // notice reports the load error.
        if (Local.LoadError is { } loadError)
        {
            Notice = "本机草稿文件无法读取，已保留原件。请在设置中导出并检查：" + loadError.Message;
            Changed?.Invoke();
            return;
        }
        if (Local.Address is { } saved) await ConnectAsync(saved);
        else
        {
            var candidates = Cookies.OwnerSessionHosts();
            // With no saved address, a connection is made only when exactly one owner session host
            // exists and it parses as a Hoop address.
            if (candidates.Count == 1 && HoopAddress.TryParse(candidates[0], out _)) await ConnectAsync(candidates[0]);
            else Changed?.Invoke();
        }
    }

    public async Task ConnectAsync(string input)
    {
        try
        {
            var address = HoopAddress.Parse(input);
            // Origin still belongs to the old Api here, because the new Api is only assigned
            // further down. So all three checks compare the old origin with the new one.
            if (Origin != address.Origin)
            {
                SignedIn = false;
                HasAuthenticated = false;
                SignInMessage = string.Empty;
                NeedsSecondFactor = false;
            }
            if (Origin != address.Origin)
            {
                webControlConfirmedOrigin = null;
                webControlStatus = "让手机或其他设备上的同账号 Hoop Web 发现这台电脑，并发送任务。";
            }
            if (Origin != address.Origin)
            {
                NavigationPreferences = HoopNavigationPreferences.Default;
                navigationPreferencesOrigin = address.Origin;
            }
            Detach();
            // New generation and navigation values make every refresh, details read, creation or
            // history load still in flight drop its result.
            generation = Guid.NewGuid();
            navigation = Guid.NewGuid();
            CreatingConversation = false;
            LoadingConversation = false;
            defaultModel = string.Empty;
            defaultEffort = null;
            pickedModel = null;
            AvailableModels = [];
            // The cached shared composer for the new origin is shown until the server copy arrives
            // in RefreshAsync.
            Shared = CachedShared(address.Origin);
            Local.Connect(address);
            Api?.Dispose();
            Cookies.Use(address);
            Api = apiFactory?.Invoke(address) ?? new(address, Cookies.Source);
            // Conversation must be set before LoadComposerSettings, which reads the settings for
            // Origin and Conversation; Origin now comes from the new Api.
            Conversation = Local.Selected(address.Origin) ?? "draft";
            LoadComposerSettings();
            Conversations = [];
            Work = [];
            Messages = [];
            LiveText = string.Empty;
            LiveStartedAt = null;
            LiveTokens = null;
            Identity = "Hoop";
            Busy = false;
            Code = false;
            Run = TerminalRun.Empty;
            openedLocal = null;
            State = HoopConnectionState.Connecting;
            Changed?.Invoke();
            await RefreshAsync();
        }
        catch (Exception error) { Fail(error); }
    }
    private async Task CheckForUpdateAsync(HoopApi api)
    {
        var ready = await Updater.CheckAsync(api, Program.Version());
        // Changed fires only when the reported update differs from the one already known.
        if (ready == UpdateReady) return;
        UpdateReady = ready;
        Changed?.Invoke();
    }
    /// <summary>
    /// Cancellation is ignored. The kind comes from a HoopConnectionException or from classifying
    /// the error. An authentication kind also signs the user out, and every other failure keeps
    /// SignedIn as it was.
    /// </summary>
    public void Fail(Exception error)
    {
        if (error is OperationCanceledException) return;
        var hoop = error as HoopConnectionException;
        RecoveryKind = hoop?.Kind ?? HoopConnectionException.Classify(error).Kind;
        if (RecoveryKind == HoopConnectionErrorKind.Authentication)
        {
            SignedIn = false;
            SignInMessage = string.Empty;
        }
        State = HoopConnectionState.Recovery;
        Changed?.Invoke();
    }

    /// <summary>
    /// Sets up the sign-in screen state directly, with no network work and no Changed call; stale
    /// marks an earlier successful sign-in.
    /// </summary>
    public void PreviewDoor(string address, bool stale, string message, bool secondFactor = false)
    {
        Api = new(HoopAddress.Parse(address));
        RecoveryKind = HoopConnectionErrorKind.Authentication;
        State = HoopConnectionState.Recovery;
        SignedIn = false;
        HasAuthenticated = stale;
        SignInMessage = message;
        NeedsSecondFactor = secondFactor;
    }

    /// <summary>
    /// The Api is captured so a switch of Hoop during the login request makes the call return false
    /// without applying the outcome. The name is trimmed but the password is not. An empty field
    /// stops before the SigningIn guard is taken.
    /// </summary>
    public async Task<bool> SignInAsync(string username, string password, string? code = null)
    {
        var api = Api;
        if (api is null || SigningIn) return false;
        var name = username.Trim();
        if (name.Length == 0 || password.Length == 0)
        {
            SignInMessage = "请填写用户名和密码。";
            Changed?.Invoke();
            return false;
        }
        SigningIn = true;
        SignInMessage = string.Empty;
        Changed?.Invoke();
        try
        {
            using var login = new HoopLogin(api.Address);
            var outcome = await login.SignInAsync(name, password, code: code);
            if (!ReferenceEquals(Api, api)) return false;
            // The second-factor message depends on whether a code was already sent: none asks for
            // one, while a code that was sent is reported as wrong or used. Every outcome not
            // named falls to the default text.
            switch (outcome.Result)
            {
                case HoopLoginResult.Success:
                    NeedsSecondFactor = false;
                    return await AdoptAsync(outcome.Cookies, api);
                case HoopLoginResult.SecondFactorRequired:
                    NeedsSecondFactor = true;
                    SignInMessage = string.IsNullOrWhiteSpace(code)
                        ? "请输入验证器中的动态验证码，或一枚恢复码。"
                        : "验证码不正确或已使用，请重新输入。";
                    return false;
                case HoopLoginResult.Rejected:
                    RecoveryKind = HoopConnectionErrorKind.Authentication;
                    State = HoopConnectionState.Recovery;
                    SignInMessage = "用户名或密码不对。请再试一次。";
                    return false;
                default:
                    SignInMessage = "尝试次数太多，你的 Hoop 暂时拒绝登录。请等几分钟再试。";
                    return false;
            }
        }
        catch (Exception error) when (error is not OperationCanceledException or TaskCanceledException)
        {
            // An authentication failure is shown as wrong credentials without calling Fail. Any
            // other failure goes through Fail, and its message then replaces the one Fail left.
            var connection = HoopConnectionException.Classify(error);
            if (connection.Kind == HoopConnectionErrorKind.Authentication)
            {
                // 认证失败按输入有误处理，提示重新填写。
                RecoveryKind = HoopConnectionErrorKind.Authentication;
                State = HoopConnectionState.Recovery;
                SignInMessage = "用户名或密码不对。请再试一次。";
            }
            else
            {
                Fail(connection);
                SignInMessage = connection.Message;
            }
            return false;
        }
        finally
        {
            SigningIn = false;
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// The login cookies are written for the Api host first; false means they could not be stored,
    /// and the message names the missing runtime. RefreshAsync then decides whether the session is
    /// accepted, and only a signed-in result returns true.
    /// </summary>
    private async Task<bool> AdoptAsync(IReadOnlyList<HoopCookie> cookies, HoopApi api)
    {
        if (!await Cookies.WriteSessionAsync(cookies, api.Address.Host))
        {
            SignInMessage = "这台电脑还没有 WebView2 运行时，登录无法保存。请先安装 Microsoft Edge WebView2 运行时。";
            return false;
        }
        await RefreshAsync();
        if (SignedIn)
        {
            SignInMessage = string.Empty;
            return true;
        }
        if (State == HoopConnectionState.Recovery && RecoveryKind == HoopConnectionErrorKind.Authentication)
        {
            SignInMessage = "你的 Hoop 没有接受这台电脑的会话，请再试一次。";
        }
        return false;
    }

    /// <summary>
    /// Throws when there is no Api, and server errors reach the caller unchanged. On success the
    /// new session cookies are adopted, and a failed adoption leaves the user signed out with a
    /// prompt to use the new password.
    /// </summary>
    public async Task ChangePasswordAsync(string current, string next, string confirmation)
    {
        var api = Api ?? throw new InvalidOperationException("请先登录 Hoop。");
        var response = await api.ChangePasswordAsync(current, next, confirmation);
        if (!ReferenceEquals(Api, api)) return;
        if (!await AdoptAsync(response.Cookies, api))
        {
            SignedIn = false;
            State = HoopConnectionState.Recovery;
            RecoveryKind = HoopConnectionErrorKind.Authentication;
            SignInMessage = "密码已修改，请使用新密码重新登录。";
            Changed?.Invoke();
        }
    }
    public void SaveDraft(string text, HoopDelivery delivery = HoopDelivery.Editing)
    {
        // The draft's images are kept; only text and delivery change.
        try { Local.SetDraft(new(text, delivery, Draft.Images), Origin, Conversation); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            Notice = "草稿尚未保存，请复制保留文字并检查本机储存空间。";
            Changed?.Invoke();
        }
    }

    public async Task RefreshAsync()
    {
        // Skips while another refresh, a creation or a conversation load is running. The captured
        // generation and navigation let Current detect a reconnect or a conversation switch at
        // every await.
        if (Api is not { } api || refreshing || CreatingConversation || LoadingConversation) return;
        refreshing = true;
        var stamp = generation;
        var token = navigation;
        try
        {
            var state = await api.AuthStateAsync();
            if (!Current()) return;
            // A missing login becomes an authentication error, which the catch turns into Recovery
            // through Fail.
            if (!state.Login) throw HoopConnectionException.Authentication();
            SignedIn = true;
            HasAuthenticated = true;
            // The update check and host maintenance run without being awaited.
            if (!preview) _ = CheckForUpdateAsync(api);
            if (!preview) _ = MaintainLocalHostAsync(true);
            var identityRead = api.IdentityAsync();
            var listRead = api.ConversationsAsync();
            // Composer, navigation and appearance reads cannot fail the refresh because Safe or
            // their own handling absorbs errors. Identity and list failures do reach the catch.
            var composerRead = Safe(api.ComposerAsync());
            var navigationPreferencesRead = ReadNavigationPreferencesAsync(api);
            // Appearance is read only for the origin SanAppearance belongs to; for any other
            // origin it becomes null.
            var appearanceRead = api.Origin == SanAppearance.Origin
                ? Safe(SanAppearance.ReadAsync(api)) : Task.FromResult<SanAppearance?>(null);
            await Task.WhenAll(identityRead, listRead, composerRead, navigationPreferencesRead, appearanceRead);
            if (!Current()) return;
            var identity = await identityRead;
            var list = await listRead;
            SanAppearance = api.Origin == SanAppearance.Origin
                ? (await appearanceRead ?? SanAppearance) : null;
            Identity = identity.Name;
            Conversations = list.Conversations;
            if (await composerRead is { } shared)
            {
                Shared = shared;
                CacheShared();
            }
            // 全新对话（空且未编辑）随共享设置走。
            if (HoopCore.HoopComposerSettings.FollowsSharedDefaults(Fresh(Conversation), Draft))
            {
                ApplyShared();
            }
            if (Conversation == "draft" && Draft.Text.Length == 0)
            {
                // An empty draft slot gives way to the server's active conversation, then the
                // first listed one. With an empty list and no active id it stays "draft".
                Conversation = list.ActiveId ?? Conversations.FirstOrDefault()?.Id ?? "draft";
                LoadComposerSettings();
            }
            if (Conversation != "draft" && Conversations.All(item => item.Id != Conversation))
            {
                Notice = "这个对话已不在 Hoop 上。本机草稿仍保留；可从设置查看，或开启新对话。";
                Messages = [];
                Busy = false;
            }
            else if (stream is null && Conversation != "draft")
            {
                // History is loaded only when no stream is attached, so an ongoing live turn is
                // not replaced.
                await LoadHistoryAsync(api, false, token);
            }
            if (!Current()) return;
            State = HoopConnectionState.Authenticated;
            Select(Conversation);
            Changed?.Invoke();
            // A new details read starts when none exists, the previous one finished, or it belongs
            // to an older generation.
            if (detailsRefresh is null || detailsRefresh.IsCompleted || detailsGeneration != stamp)
            {
                detailsGeneration = stamp;
                detailsRefresh = RefreshDetailsAsync(api, stamp);
            }
            // 离线时排队的草稿在连接恢复后发送。
            if (!preview && Draft.Delivery == HoopDelivery.Queued && !Busy && stream is null)
            {
                await SendAsync();
            }
        }
        catch (Exception error) { if (Current()) Fail(error); }
        finally { refreshing = false; }

        // True only while this refresh's generation, navigation and Api are all still current.
        bool Current() => stamp == generation && token == navigation && ReferenceEquals(Api, api);
    }

    // 模型目录、工作与电脑列表是可选信息，任一项迟缓都不能让已经就绪的对话停在
    // 加载中。版本递增让旧数据回来后自动作废，不会覆盖切换后的界面。
    private async Task RefreshDetailsAsync(HoopApi api, Guid stamp)
    {
        try
        {
            // Each read is wrapped so a failure yields null. Task.WhenAll therefore waits for all
            // five reads, and a slow one only delays the details.
            var modelsRead = Safe(api.ModelsAsync());
            var tasksRead = Safe(api.TasksAsync());
            var runnersRead = Safe(api.RunnersAsync());
            Task<JsonElement?> hostsRead = ReadHostsAsync();
            var runnerModelsRead = RefreshSubscriptionModelsAsync(api);
            await Task.WhenAll(modelsRead, tasksRead, runnersRead, hostsRead, runnerModelsRead);
            // Results are discarded after a reconnect or a sign-out.
            if (stamp != generation || !ReferenceEquals(Api, api) || !SignedIn) return;
            if (await modelsRead is { } catalog)
            {
                AvailableModels = catalog.Models;
                HoopRunnerStates = catalog.Runners;
                if (catalog.DefaultModel is { } modelDefault)
                {
                    defaultModel = modelDefault;
                    // The server default fills SelectedModel only when nothing is selected. An
                    // absent default effort keeps the previous one.
                    if (SelectedModel.Length == 0) SelectedModel = modelDefault;
                }
                defaultEffort = catalog.DefaultEffort ?? defaultEffort;
            }
            if (await tasksRead is { } tasks) Work = tasks;
            if (await runnersRead is { } runners)
            {
                // TerminalAvailable reflects whether the runner with id "hoop" is listed as
                // available.
                TerminalAvailable = runners.Any(row => row.Id == "hoop" && row.Available);
                HoopRunners = runners;
            }
            var hosts = await hostsRead;
            // A failed host read clears the device list, while the web-control confirmation below
            // is left unchanged in that case.
            Hosts = hosts is { } value
                ? HoopHost.Devices(value, LocalHost.KnownHostId())
                : [];
            // 只要这台电脑在列表里在线就算连到了同一个 Hoop；列表读取失败时不改状态。
            if (!ConnectingWebControl && hosts is { } reported &&
                Host.Connected && Host.Hello is { } hello &&
                TerminalWebControl.ConnectedTo(hello, api.Address) &&
                HoopHost.Devices(reported, null).Any(row => row.Id == hello.HostId && row.Online))
            {
                webControlConfirmedOrigin = api.Origin;
                webControlStatus = "你的 Hoop 已确认这台电脑在线。手机或其他设备登录同一账号后，选择这台电脑即可发消息执行任务。";
            }
            if (!preview && Target == "local" && Host.Connected) _ = RefreshLocalRunnersAsync();
            // 仅在全新对话时刷新默认值。
            if (HoopCore.HoopComposerSettings.FollowsSharedDefaults(Fresh(Conversation), Draft))
            {
                ApplyShared();
            }
            Changed?.Invoke();
        }
        catch (Exception) { }

        // Turns a failed host read into null, so Task.WhenAll cannot fault because of it and null
        // marks the failure. Cancellation still propagates.
        async Task<JsonElement?> ReadHostsAsync()
        {
            try { return await api.HostsAsync(); }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                return null;
            }
        }
    }

    public async Task SelectAsync(string id)
    {
        // The new navigation token makes any older load, creation or refresh discard its result.
        var token = Guid.NewGuid();
        navigation = token;
        CreatingConversation = false;
        LoadingConversation = true;
        // 先失效旧会话的流事件与界面；读取完成后才允许浏览历史生效。
        Detach();
        Conversation = id;
        Messages = [];
        LiveText = string.Empty;
        LiveStartedAt = null;
        LiveTokens = null;
        Approvals.Clear();
        Busy = false;
        Code = false;
        Run = TerminalRun.Empty;
        openedLocal = null;
        HistoryMore = false;
        earliest = 0;
        LoadComposerSettings();
        // In chat (no target), the runner recorded on the list row wins over the locally saved one
        // when it is a valid runner id.
        if (Target is null && Conversations.FirstOrDefault(item => item.Id == id)?.Runner is { } rowRunner &&
            HoopComposerSettings.IsRunner(rowRunner))
        {
            Runner = rowRunner;
        }
        // 本机没有记录这个对话的模型时，沿用列表行里最近一轮的模型与强度。
        if (Local.ComposerSettings(Origin, id).Model is null)
        {
            if (Conversations.FirstOrDefault(item => item.Id == id) is { } row)
            {
                SelectedModel = row.Model ?? defaultModel;
                // An effort outside the three known values is ignored, keeping what
                // LoadComposerSettings chose.
                if (row.Effort is "fast" or "standard" or "deep") SelectedEffort = row.Effort;
            }
        }
        Select(id);
        // For the draft slot or without a connection no history is read; the notice is set only
        // for the disconnected case.
        if (id == "draft" || Api is null || !Connected)
        {
            LoadingConversation = false;
            if (Api is null || !Connected) Notice = "当前未连接 Hoop，已显示本机草稿。";
            Changed?.Invoke();
            return;
        }
        Changed?.Invoke();
        var api = Api;
        try { await LoadHistoryAsync(api, false, token); }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            if (token == navigation) Notice = "无法加载这个对话：" + HoopConnectionException.Classify(error).Description;
        }
        // The loading flag is cleared only if this navigation is still the latest, because a newer
        // SelectAsync owns it otherwise.
        if (token == navigation)
        {
            LoadingConversation = false;
            Changed?.Invoke();
        }
    }

    public async Task<string?> NewConversationAsync()
    {
        if (CreatingConversation) return null;
        var api = Api;
        // Without a connection the draft slot is shown instead, and null is returned.
        if (api is null || !Connected)
        {
            await SelectAsync("draft");
            Notice = "当前未连接 Hoop，已显示本机草稿；连接后才能创建新对话。";
            Changed?.Invoke();
            return null;
        }
        var token = Guid.NewGuid();
        navigation = token;
        var stamp = generation;
        CreatingConversation = true;
        LoadingConversation = true;
        Notice = "正在创建新对话…";
        Changed?.Invoke();
        try
        {
            // The open conversations the UI reports, plus any with local text or images, are
            // passed as beside after removing duplicates. When there are none, null is sent.
            var keep = OpenConversations?.Invoke() ?? [];
            // 仍有内容的本机草稿也要声明：创建会顺带删掉服务器上的空会话。
            var occupied = Local.Drafts(Origin)
                .Where(item => item.Draft.Text.Length > 0 || item.Draft.Images?.Count > 0)
                .Select(item => item.Conversation);
            var local = keep.Concat(occupied).Distinct().ToArray();
            var created = await api.CreateConversationAsync(
                beside: local.Length == 0 ? null : local,
                activate: true);
            // A reconnect, an Api change or a newer navigation during the request drops the
            // result.
            if (stamp != generation || !ReferenceEquals(Api, api) || token != navigation) return null;
            if (Conversations.All(item => item.Id != created.Id))
                Conversations = [created, .. Conversations];
            Detach();
            Conversation = created.Id;
            Messages = [];
            LiveText = string.Empty;
            LiveStartedAt = null;
            LiveTokens = null;
            Approvals.Clear();
            Busy = false;
            Code = false;
            Run = TerminalRun.Empty;
            openedLocal = null;
            HistoryMore = false;
            earliest = 0;
            LoadComposerSettings();
            // For a terminal target, persisting writes the current target, workspace and agency
            // under the new id.
            if (Target is not null) PersistComposerSettings();
            Select(created.Id);
            CreatingConversation = false;
            LoadingConversation = false;
            Notice = "新对话已就绪";
            Changed?.Invoke();
            return created.Id;
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            if (stamp != generation || !ReferenceEquals(Api, api) || token != navigation) return null;
            CreatingConversation = false;
            LoadingConversation = false;
            Notice = "未能确认新对话，请先查看对话列表。" + HoopConnectionException.Classify(error).Description;
            Changed?.Invoke();
            return null;
        }
        finally
        {
            // The catch lets OperationCanceledException through. This block then clears flags
            // still set for the same generation and Api, so they do not stay on.
            if (CreatingConversation && stamp == generation && ReferenceEquals(Api, api))
            {
                CreatingConversation = false;
                LoadingConversation = false;
                Changed?.Invoke();
            }
        }
    }

    // 新建对话后直接切到指定的目标电脑。
    public async Task<string?> NewConversationOnAsync(string target)
    {
        if (!Connected)
        {
            Notice = "连接 Hoop 后再开启新对话；原对话和任务会保留。";
            Changed?.Invoke();
            return null;
        }
        var id = await NewConversationAsync();
        if (id is null) return null;
        // SelectTarget ignores unknown or unchanged targets, so the new conversation may keep its
        // loaded target.
        SelectTarget(target);
        return id;
    }

    public void SelectModel(string id)
    {
        // Only ids in the model catalog are accepted; an empty catalog rejects every choice.
        if (!AvailableModels.Any(model => model.Id == id)) return;
        if (!RememberRunningChoices()) return;
        SelectedModel = id;
        PersistComposerSettings();
        ShareModel();
        Changed?.Invoke();
    }

    public void SelectEffort(string effort)
    {
        // Anything other than fast, standard or deep is ignored.
        if (effort is not ("fast" or "standard" or "deep")) return;
        if (!RememberRunningChoices()) return;
        SelectedEffort = effort;
        PersistComposerSettings();
        ShareModel();
        Changed?.Invoke();
    }

    public void SelectWorkspace(string path)
    {
        // The workspace cannot change while a session is linked.
        if (Session is not null) return;
        // 远端设备的工作区必须是它接受的路径。
        if (Target is { } machine && HoopTarget.IsDevice(machine) &&
            !RemoteWorkspaceAcceptable(machine, path))
        {
            Notice = "这台设备需要更新 Hoop for Terminal 后才能选择工作区。原选择已保留。";
            Changed?.Invoke();
            return;
        }
        // An empty path is stored as ".".
        WorkspacePath = path.Length == 0 ? "." : path;
        PersistComposerSettings();
        // For any target other than this computer the folder is also shared, under that machine's
        // key. A null key or a null patch shares nothing.
        if (Target != "local" && MachineKey(Target) is { } key &&
            HoopSharedComposer.FolderPatch(key, WorkspacePath) is { } patch) Share(patch);
        Changed?.Invoke();
    }

    // 记忆按设备分桶。
    private static string? MachineKey(string? target) => target switch
    {
        "local" => LocalHost.KnownHostId(),
        "hoop" => "hoop",
        _ => HoopTarget.HostId(target)
    };

    /// <summary>
    /// Lists the choosable runner ids on the target. A device missing from Hosts yields an empty
    /// list.
    /// </summary>
    private IEnumerable<string> RunnersOn(string? target) => target switch
    {
        "local" => LocalRunnerStates.Where(row => row.Choosable).Select(row => row.Id),
        null or "hoop" => HoopRunnerStates.Where(row => row.Choosable).Select(row => row.Id),
        _ => Hosts.FirstOrDefault(host => HoopTarget.Device(host.Id) == target)?.Runners
            .Where(row => row.Choosable).Select(row => row.Id) ?? []
    };

    /// <summary>
    /// Sets workspace, agency and runner for the target from the shared defaults. The project flag
    /// is computed from the runner before it is overwritten, and when it holds it forces the codex
    /// runner with "ask" agency. A null target keeps the current workspace.
    /// </summary>
    private void StartOn(string? target)
    {
        var project = ProjectWorkspace && HoopTarget.IsDevice(target) && Runner == "codex";
        var id = HoopTarget.HostId(target);
        var host = id is null ? null : Hosts.FirstOrDefault(item => item.Id == id);
        var remembered = target == "local" ? null : Shared.Folder(MachineKey(target));
        WorkspacePath = target switch
        {
            "local" => remembered is { } p && Directory.Exists(p) ? p : LocalFolder,
            "hoop" => remembered ?? ".",
            null => WorkspacePath,
            _ => DeviceWorkspaceReference(host, remembered)
        };
        // A shared agency wins. Otherwise this computer asks when its known approvals setting is
        // true, a device asks when its host reports approvals, and everything else gets "full".
        Agency = Shared.Agency ??
            (target == "local" ? (LocalHost.KnownApprovals() is true ? "ask" : "full") :
            host?.Approvals == true ? "ask" : "full");
        Runner = Shared.RunnerOn(RunnersOn(target));
        ProjectWorkspace = project;
        if (project)
        {
            Runner = "codex"; Agency = "ask";
        }
    }

    // 主机公布了不透明工作区时，只能使用其中之一：记住的那个仍在列表里就用它，
    // 否则取第一个。
    private static string DeviceWorkspaceReference(HoopHost? device, string? shared)
    {
        // An unknown device yields an empty workspace.
        if (device is null) return string.Empty;
        if (device.Roots.Any(HoopTarget.IsOpaqueWorkspace))
            return shared is not null && device.Roots.Contains(shared, StringComparer.Ordinal)
                ? shared : device.Roots.First(HoopTarget.IsOpaqueWorkspace);
        return shared ?? device.Roots.FirstOrDefault() ?? string.Empty;
    }

    private bool RemoteWorkspaceAcceptable(string target, string value)
    {
        // Besides the general path check, the device must be in Hosts. If it publishes any opaque
        // workspace, the value must be one of its roots, compared ordinally.
        if (!HoopTarget.CwdAcceptable(target, value)) return false;
        var device = Hosts.FirstOrDefault(host => host.Id == HoopTarget.HostId(target));
        if (device is null) return false;
        return !device.Roots.Any(HoopTarget.IsOpaqueWorkspace) ||
            device.Roots.Contains(value, StringComparer.Ordinal);
    }

    // 失败时保留本地已加载的选择。
    public async Task RefreshSharedAsync()
    {
        // Does nothing without a connection; a failed composer read returns with nothing changed.
        if (Api is not { } api || !Connected) return;
        var shared = await Safe(api.ComposerAsync());
        if (shared is null || !ReferenceEquals(Api, api)) return;
        SanAppearance = api.Origin == SanAppearance.Origin
            ? await Safe(SanAppearance.ReadAsync(api)) ?? SanAppearance : null;
        // The Api is checked again after the appearance and preferences reads, since either await
        // can outlast a Hoop switch.
        await ReadNavigationPreferencesAsync(api);
        if (!ReferenceEquals(Api, api)) return;
        Shared = shared;
        CacheShared();
        if (HoopCore.HoopComposerSettings.FollowsSharedDefaults(Fresh(Conversation), Draft))
        {
            ApplyShared();
        }
        Changed?.Invoke();
    }

    // 新对话按共享默认摆上目标、工作区与方式；未落地的一次选择（pickedModel）优先。
    private void ApplyShared()
    {
        if (pickedModel is { } picked)
        {
            SelectedModel = picked.Model;
            SelectedEffort = picked.Effort;
        }
        else
        {
            if (defaultModel.Length > 0) SelectedModel = defaultModel;
            if (defaultEffort is { } serverEffort) SelectedEffort = serverEffort;
        }
        // A linked session keeps its target, workspace and runner; only the model and effort
        // defaults apply then.
        if (Session is null) StartOn(Target);
    }

    // 尚未进入 Hoop 列表的对话只记下这次选择；已有对话当场写回 Hoop。
    private void ShareModel()
    {
        if (Conversation == "draft" || Conversations.All(item => item.Id != Conversation))
        {
            pickedModel = (SelectedModel, SelectedEffort);
            return;
        }
        // For a conversation Hoop already lists, the choice also becomes the default for later
        // fresh conversations. A non-empty model is saved to Hoop without awaiting.
        pickedModel = null;
        defaultModel = SelectedModel;
        defaultEffort = SelectedEffort;
        if (Api is { } api && Connected && SelectedModel.Length > 0)
            _ = Quiet(api.SetConversationModelAsync(Conversation, SelectedModel, SelectedEffort));
    }

    /// <summary>
    /// Promotes a pending choice to a conversation that now exists on the server; with nothing
    /// pending it does nothing.
    /// </summary>
    private void ShareModelOf(string conversation)
    {
        if (pickedModel is not { } picked) return;
        pickedModel = null;
        defaultModel = picked.Model;
        defaultEffort = picked.Effort;
        if (Api is { } api && Connected)
        {
            _ = Quiet(api.SetConversationModelAsync(conversation, picked.Model, picked.Effort));
        }
    }

    private void Share(JsonObject patch)
    {
        // The patch is applied and cached locally before the unawaited save, so the local value
        // stands even if the save fails.
        Shared = Shared.With(patch);
        CacheShared();
        if (Api is { } api && Connected) _ = Quiet(api.SaveComposerAsync(patch));
    }

    private void CacheShared()
    {
        // No cache is written when settings are read-only or there is no origin; storage errors
        // are ignored.
        if (HoopSettings.ReadOnly || Origin.Length == 0) return;
        try { HoopSettings.SetText("composer:" + Origin, Shared.ToJson().ToJsonString()); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// A missing, unreadable or malformed cache entry yields the empty composer.
    /// </summary>
    private static HoopSharedComposer CachedShared(string origin)
    {
        try
        {
            var text = HoopSettings.Text("composer:" + origin);
            if (text is null) return HoopSharedComposer.Empty;
            using var document = JsonDocument.Parse(text);
            return HoopSharedComposer.FromJson(document.RootElement);
        }
        catch (Exception error) when (error is JsonException or IOException or UnauthorizedAccessException)
        {
            return HoopSharedComposer.Empty;
        }
    }

    /// <summary>
    /// Awaits the work so its failure is observed and dropped. Cancellation still propagates, but
    /// only into the discarded task the callers ignore.
    /// </summary>
    private static async Task Quiet(Task work)
    {
        try { await work; } catch (Exception error) when (error is not OperationCanceledException) { }
    }

    public void SelectMode(string mode)
    {
        if (mode == "chat" && !TargetLocked)
        {
            ChatKept = true;
            // Persisting has to happen here when the target is already null, because
            // SelectTarget(null) then returns early without persisting.
            if (Target is null) PersistComposerSettings();
            SelectTarget(null);
        }
        else if (mode == "code" && Target is null)
        {
            SelectTarget("hoop");
        }
    }
    public void SelectTarget(string? target)
    {
        // Ignored when the target is locked, unknown or unchanged. Any real target clears the
        // kept-chat flag.
        if (TargetLocked || (target is not null && !HoopTarget.IsKnown(target)) || target == Target)
            return;
        Target = target;
        ProjectWorkspace = false;
        if (target is not null) ChatKept = false;
        StartOn(target);
        PersistComposerSettings();
        Changed?.Invoke();
    }

    public void SelectAgency(string agency)
    {
        // "workspace" is allowed only for codex on a device. It forces "ask" and is not shared,
        // while "full" and "ask" are also shared.
        if (agency == "workspace")
        {
            if (Runner != "codex" || !HoopTarget.IsDevice(Target)) return;
            ProjectWorkspace = true;
            Agency = "ask";
            PersistComposerSettings();
            Changed?.Invoke();
            return;
        }
        if (agency is not ("full" or "ask")) return;
        ProjectWorkspace = false;
        Agency = agency;
        PersistComposerSettings();
        Share(HoopSharedComposer.AgencyPatch(agency));
        Changed?.Invoke();
    }

    public async Task LoadOlderAsync()
    {
        if (Api is not { } api) return;
        // The current navigation token is passed so the older page is dropped if the user switches
        // conversations meanwhile.
        try { await LoadHistoryAsync(api, true, navigation); Changed?.Invoke(); }
        catch (Exception error) when (error is not OperationCanceledException) { Fail(error); }
    }

    private void MarkUsed(string id)
    {
        // No change unless the conversation is listed as Empty. The list is rebuilt with a copy
        // whose Empty is false.
        if (!Conversations.Any(item => item.Id == id && item.Empty)) return;
        var updated = new List<HoopConversation>();
        updated.AddRange(Conversations.Select(item => item.Id == id ? item with { Empty = false } : item));
        Conversations = updated;
    }

    public async Task SendAsync()
    {
        if (Terminal) { await SendTerminalAsync(); return; }
        var queued = Draft.Images ?? [];
        var text = Draft.Text.Trim();
        // A whitespace-only draft or any operation in progress stops the send.
        if (text.Length == 0 || Busy || submitting || Attaching || CreatingConversation || LoadingConversation) return;
        if (Draft.Delivery == HoopDelivery.Uncertain)
        {
            Notice = "发送结果尚未确认。请先查看这个对话，再在草稿恢复中决定是否重发。";
            Changed?.Invoke();
            return;
        }
        if (Api is not { } api || !Connected)
        {
            // Offline, the draft is kept as Queued; RefreshAsync and RunStreamAsync send it later.
            SaveDraft(text, HoopDelivery.Queued);
            Notice = "已保存草稿；连接恢复后会发送到你的 Hoop。";
            Changed?.Invoke();
            return;
        }
        submitting = true;
        // The origin is captured so the receipt clears the draft on the Hoop the message went to,
        // even after a switch.
        var destination = api.Origin;
        var initial = Conversation;
        Busy = true;
        Changed?.Invoke();
        try
        {
            if (Conversation == "draft")
            {
                var created = await api.CreateConversationAsync(activate: true);
                if (!ReferenceEquals(Api, api) || Conversation != initial) return;
                // The text moves to the new id before the draft slot is emptied. A subscription
                // choice made on the draft is copied to the new id.
                Local.SetDraft(new(text, HoopDelivery.Editing, queued), Origin, created.Id);
                Local.SetDraft(HoopDraft.Empty, Origin, "draft");
                if (subscriptionChoices.TryGetValue(ChoiceKey(initial, Runner), out var draftChoice))
                    subscriptionChoices[ChoiceKey(created.Id, Runner)] = draftChoice;
                Conversation = created.Id;
                PersistComposerSettings();
            }
            var conversation = Conversation;
            // A failed choice save throws here, so the message is not sent.
            await SaveSubscriptionChoiceAsync(api, conversation);
            MarkUsed(conversation);
            if (pickedModel is not null)
            {
                pickedModel = null;
                defaultModel = SelectedModel;
                defaultEffort = SelectedEffort;
            }
            // 先把草稿标成已发出再开始发送，结果不明时不会被自动重发。
            Local.SetDraft(new(text, HoopDelivery.Uncertain, queued), destination, conversation);
            Notice = string.Empty;
            Changed?.Invoke();
            StartChat(api, conversation, destination, text, queued);
            Changed?.Invoke();
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            Busy = false;
            // For authentication, rejection and incompatibility failures the draft goes back to
            // Editing; any other failure leaves it as last written.
            if (error is HoopConnectionException connection && connection.Kind is HoopConnectionErrorKind.Authentication or HoopConnectionErrorKind.Rejected or HoopConnectionErrorKind.Incompatible) SaveDraft(text);
            Fail(error);
        }
        finally { submitting = false; }
    }

    /// <summary>
    /// Sends the draft as a task to the chosen machine. The text is first kept as an Uncertain
    /// record under "conversation#id" and the editable draft emptied, so a send whose outcome is
    /// unknown can be resent or released through UncertainPrompt instead of being sent twice.
    /// </summary>
    private async Task SendTerminalAsync()
    {
        var text = Draft.Text.Trim();
        var images = Draft.Images;
        if (text.Length == 0 || submitting || Attaching || CreatingConversation || LoadingConversation ||
            Target is not { } machine) return;
        // An unresolved uncertain record for this conversation blocks new tasks until it is resent
        // or released.
        if (UncertainPrompt is not null || Draft.Delivery == HoopDelivery.Uncertain)
        {
            Notice = "上一条任务是否送达尚未确认。请先在草稿恢复中重发或放回草稿。";
            Changed?.Invoke();
            return;
        }
        if (Api is not { } api || !Connected)
        {
            SaveDraft(text, HoopDelivery.Queued);
            Notice = "已保存草稿；连接恢复后会发送到你的 Hoop。";
            Changed?.Invoke();
            return;
        }
        // Images go only to Hoop itself; this computer and other devices take none, and the draft
        // keeps them.
        if (images?.Count > 0 && machine != "hoop")
        {
            Notice = machine == "local"
                ? "本机任务暂不支持图片附件；原草稿和图片已保留。"
                : "此远程设备尚不支持图片附件；原草稿和图片已保留。";
            Changed?.Invoke();
            return;
        }
        submitting = true;
        var conversation = Conversation;
        // The prompt id is a GUID in "n" format, 32 hex digits without dashes. It names the record
        // and the run entry.
        var id = Guid.NewGuid().ToString("n");
        try
        {
            if (conversation == "draft")
            {
                // As in SendAsync, the text is moved under the new id before the draft slot is
                // emptied; the first prompt names the conversation.
                var created = await api.CreateConversationAsync();
                if (!ReferenceEquals(Api, api) || Conversation != conversation) return;
                Local.SetDraft(new(text, HoopDelivery.Editing, images), Origin, created.Id);
                Local.SetDraft(HoopDraft.Empty, Origin, "draft");
                Conversation = conversation = created.Id;
                PersistComposerSettings();
                // The conversation is titled from the prompt without waiting, and a failed rename
                // is dropped.
                _ = Quiet(TitleAsync(api, conversation, text));
            }
            await SaveSubscriptionChoiceAsync(api, conversation);
            MarkUsed(conversation);
            ShareModelOf(conversation);
            var record = conversation + "#" + id;
            // The record is written before the editable draft is emptied. If writing it throws,
            // Fail runs and the draft keeps its text.
            Local.SetDraft(new(text, HoopDelivery.Uncertain, images) { PromptId = id }, Origin, record);
            Local.SetDraft(HoopDraft.Empty, Origin, conversation);
            Run = TerminalRunFold.OwnerSent(Run, id, text, TerminalRunPhase.Starting);
            Notice = string.Empty;
            Changed?.Invoke();
            // This computer's tasks take the local path, which still sends through Hoop; every
            // other target goes straight to SendRemoteAsync with the draft images.
            if (machine == "local") await SendLocalAsync(conversation, id, text, record);
            else await SendRemoteAsync(conversation, machine, id, text, record, images, null);
        }
        catch (Exception error) when (error is not OperationCanceledException) { Fail(error); }
        finally { submitting = false; Changed?.Invoke(); }
    }

    public async Task ResendUncertainAsync()
    {
        // Needs an uncertain record with a prompt id, a target and no send in progress.
        if (UncertainPrompt is not (var record, var draft) || draft.PromptId is not { } id ||
            Target is not { } machine || submitting) return;
        submitting = true;
        try
        {
            // The same prompt id is reused. An owner entry is added when the run lacks one, for
            // example after the conversation was reloaded; otherwise the existing entry goes back
            // to Sending.
            if (!Run.Entries.Any(entry => entry.Kind == TerminalRunEntryKind.Owner && entry.Id == id))
            {
                Run = TerminalRunFold.OwnerSent(Run, id, draft.Text, TerminalRunPhase.Starting);
            }
            else Run = TerminalRunFold.Prompt(Run, id, HoopPromptState.Sending);
            Changed?.Invoke();
            // Images are refused for this computer and devices, returning with the record kept.
            if (draft.Images?.Count > 0 && (HoopTarget.IsDevice(machine) || machine == "local"))
            {
                Notice = machine == "local"
                    ? "本机任务暂不支持图片附件；原草稿和图片已保留。"
                    : "此远程设备尚不支持图片附件，原发送记录已保留。";
                return;
            }
            if (machine == "local") await SendLocalAsync(Conversation, id, draft.Text, record);
            else await SendRemoteAsync(Conversation, machine, id, draft.Text, record, draft.Images, null);
        }
        finally { submitting = false; Changed?.Invoke(); }
    }

    public void ReleaseUncertain()
    {
        if (UncertainPrompt is not (var record, var draft)) return;
        // The uncertain text is merged into the editable draft through RestoreEditing and the
        // record is deleted; the prompt is then shown as failed.
        try { Local.SetDraft(HoopDraft.RestoreEditing(Draft, draft), Origin, Conversation); Local.ClearDraft(Origin, record); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            Notice = "草稿尚未保存，请复制保留文字并检查本机储存空间。";
        }
        if (draft.PromptId is { } id) Run = TerminalRunFold.Prompt(Run, id, HoopPromptState.Failed);
        Changed?.Invoke();
    }

    private async Task<string> TitleAsync(HoopApi api, string conversation, string text)
    {
        await api.RenameConversationAsync(conversation, ConversationTitle(text));
        return conversation;
    }

    /// <summary>
    /// Local tasks also go through Hoop. They need a connection, a registered host id and a host
    /// hello connected to this Hoop, and each failed check restores the draft through Unsent.
    /// </summary>
    private async Task SendLocalAsync(string conversation, string id, string text, string record)
    {
        if (Api is not { } api || !Connected)
        {
            Unsent(conversation, id, text, record, "当前未连接你的 Hoop，本机任务不会绕过 Hoop 执行。");
            return;
        }
        // 本机在 Hoop 上登记的 hostId 从本机记录读取。
        var hostId = LocalHost.KnownHostId();
        if (hostId is null)
        {
            Unsent(conversation, id, text, record, "这台电脑还没有登记到当前 Hoop。");
            return;
        }
        if (!TerminalWebControl.ConnectedTo(Host.Hello, api.Address))
        {
            Unsent(conversation, id, text, record,
                HoopLocalExecutionRoute.Refusal(Host.Hello, api.Address));
            return;
        }
        // 不透明工作区由本机服务换算。
        string? opaque;
        // Only TerminalHostException is handled here. Other exceptions reach SendTerminalAsync's
        // catch, which calls Fail and leaves the record Uncertain.
        try { opaque = await (await Host.EnsureAsync()).WorkspaceAsync(WorkspacePath); }
        catch (TerminalHostException error)
        {
            TerminalHostException? failure = error;
            opaque = null;
            // 本机终端仍是旧版本：先更新，更新成功后重试一次。
            if (error.Code == "err.unknown_op")
            {
                Notice = "本机 Hoop for Terminal 需要更新，正在检查有没有正在工作的任务…";
                Changed?.Invoke();
                // The update call returns an error text, or null on success, which allows exactly
                // one retry.
                if (await Host.UpdateForWorkspaceAsync(NativeWorkspaceProbeDirectory) is { } updateError)
                {
                    failure = new TerminalHostException("err.incompatible", updateError);
                }
                else
                {
                    try
                    {
                        opaque = await (await Host.EnsureAsync()).WorkspaceAsync(WorkspacePath);
                        failure = null;
                    }
                    catch (TerminalHostException retryError)
                    {
                        // 报告重试本身的失败。
                        failure = retryError;
                    }
                }
            }
            if (failure is not null)
            {
                Unsent(conversation, id, text, record, failure.Message);
                return;
            }
        }
        // The task is addressed to this computer's own device id, with no images and the opaque
        // workspace when one was resolved.
        await SendRemoteAsync(conversation, HoopTarget.Device(hostId), id, text, record, null, opaque);
    }

    /// <summary>
    /// Hands the prompt to Hoop for "hoop" itself or a device, in the opaque workspace when one is
    /// given. Acceptance clears the record and attaches the live run; a refusal that cannot have
    /// started the task restores the draft; any other failure keeps the record Uncertain.
    /// </summary>
    private async Task SendRemoteAsync(string conversation, string target, string id, string text,
        string record, IReadOnlyList<string>? images, string? opaque)
    {
        if (Api is not { } api || !Connected)
        {
            Unsent(conversation, id, text, record, "当前未连接你的 Hoop，任务没有发出。");
            return;
        }
        // The model is sent only when the catalog lists it; otherwise null is sent.
        var model = AvailableModels.Any(item => item.Id == SelectedModel) ? SelectedModel : null;
        try
        {
            var (_, state) = await api.StartCodeAsync(conversation, text, opaque ?? WorkspacePath,
                HoopTarget.HostId(target), Agency, id, Runner, images: images, effort: SelectedEffort, model: model);
            // A missing state is treated as "accepted". The code stream is attached only when this
            // conversation is still open and no stream runs.
            Received(conversation, id, state ?? "accepted", record);
            if (Conversation == conversation && ReferenceEquals(Api, api) && stream is null) Attach(true);
        }
        // Refused before anything ran: sign-in, address, certificate, busy, or a 4xx answer.
        catch (HoopConnectionException refused) when (
            refused.Kind is not (HoopConnectionErrorKind.Offline or HoopConnectionErrorKind.Rejected) ||
            refused.Status is >= 400 and < 500)
        {
            Unsent(conversation, id, text, record, refused.Message);
            if (refused.Kind == HoopConnectionErrorKind.Authentication) Fail(refused);
        }
        catch (Exception error) when (error is HoopConnectionException or HttpRequestException or TaskCanceledException)
        {
            if (Conversation == conversation) Run = TerminalRunFold.Prompt(Run, id, HoopPromptState.Uncertain);
            Notice = "没能确认任务是否送达你的 Hoop。请先查看这个对话，再决定重发或放回草稿。";
            Changed?.Invoke();
        }
    }

    private void Received(string conversation, string id, string state, string record)
    {
        // Failing to delete the record is ignored; the run state still moves on.
        try { Local.ClearDraft(Origin, record); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException) { }
        if (Conversation == conversation)
        {
            Run = TerminalRunFold.PromptReceived(Run, id, state);
        }
        Changed?.Invoke();
    }

    // 没有发出去：草稿还原、保持可重发。
    private void Unsent(string conversation, string id, string text, string record, string reason)
    {
        try
        {
            var recorded = Local.Draft(Origin, record);
            var current = Local.Draft(Origin, conversation);
            // The recorded text is preferred. When the record is empty, the text passed in is
            // used, and RestoreEditing merges it with whatever the editable draft holds now.
            Local.SetDraft(HoopDraft.RestoreEditing(current, recorded.Text.Length > 0 ? recorded : new(text, HoopDelivery.Editing, null)), Origin, conversation);
            Local.ClearDraft(Origin, record);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException) { }
        // The run shows the failure only while the conversation is open; the notice is set either
        // way.
        if (Conversation == conversation) Run = TerminalRunFold.SendFailed(Run, id, reason);
        Notice = reason;
        Changed?.Invoke();
    }

    // 记住对话对应的本机会话，以及这一轮用过的方式、模型与强度。
    private void Link(string conversation, string session)
    {
        if (Conversation == conversation)
        {
            Session = session; openedLocal = session;
        }
        var current = Local.ComposerSettings(Origin, conversation);
        // The run model is recorded only for the hoop runner, and the effort is dropped for the
        // claude runner.
        try { Local.SetComposerSettings(current with { Target = "local", Session = session, RunRunner = Runner, RunModel = Runner == "hoop" ? SelectedModel : null, RunEffort = Runner == "claude" ? null : SelectedEffort }, Origin, conversation); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException) { Notice = "本机没能记下这个对话对应的 Hoop for Terminal 会话。"; }
    }

    public async Task ApproveAsync(string id, string decision)
    {
        if (Terminal)
        {
            var conversation = Conversation;
            try
            {
                bool sent;
                if (Target == "local" && Api is { } local)
                {
                    await local.ApproveAsync(conversation, id,
                        decision == "session" ? "always" : decision);
                    sent = true;
                }
                else if (Api is { } remote)
                {
                    await remote.ApproveAsync(conversation, id,
                        decision == "session" ? "always" : decision);
                    sent = true;
                }
                else return;
                if (Conversation != conversation) return;
                Run = sent ? TerminalRunFold.Answered(Run, id, decision) : TerminalRunFold.Answered(Run, id, "elsewhere");
            }
            catch (Exception error) when (error is TerminalHostException or HoopConnectionException or IOException)
            {
                // A conflict means the decision was made elsewhere, so the entry is shown as
                // answered there. Other errors leave it open, with a notice to try again.
                if (error is HoopConnectionException { Code: "err.conflict" })
                    Run = TerminalRunFold.Answered(Run, id, "elsewhere");
                else Notice = "这个决定没有送到：" + error.Message + " 可以再按一次。";
            }
            Changed?.Invoke();
            return;
        }
        if (Api is not { } api) return;
        try
        {
            // In chat the approval leaves the list only after Hoop accepts it; failures go to
            // Fail.
            await api.ApproveAsync(Conversation, id, decision);
            Approvals.RemoveAll(item => HoopJsonText(item, "id") == id);
            Changed?.Invoke();
        }
        catch (Exception error) when (error is not OperationCanceledException) { Fail(error); }
    }

    public bool CanAnswer => Target == "local" || Target == "hoop" || HoopTarget.IsDevice(Target);

    public async Task AnswerAsync(string id, string text)
    {
        // Blank answers are ignored, and the trimmed text is what gets sent and shown.
        if (!CanAnswer || text.Trim().Length == 0) return;
        var conversation = Conversation;
        try
        {
            bool delivered;
            if (Target == "local" && Api is { } local)
            {
                await local.AnswerCodeAsync(conversation, id, text.Trim());
                delivered = true;
            }
            else if (Api is { } remote)
            {
                await remote.AnswerCodeAsync(conversation, id, text.Trim());
                delivered = true;
            }
            else return;
            if (Conversation == conversation)
                Run = TerminalRunFold.Answered(Run, id, delivered ? text.Trim() : "elsewhere");
        }
        catch (Exception error) when (error is TerminalHostException or HoopConnectionException or IOException)
        {
            if (error is HoopConnectionException { Code: "err.conflict" })
                Run = TerminalRunFold.Answered(Run, id, "elsewhere");
            else Notice = "回答没有送到：" + error.Message;
        }
        Changed?.Invoke();
    }

    public async Task ControlWorkAsync(string id, string action)
    {
        // Only "stop" and "takeover" are sent. A full refresh follows so the work list shows
        // Hoop's record.
        if (Api is not { } api || action is not ("stop" or "takeover")) return;
        try
        {
            var ok = await api.ControlTaskAsync(id, action);
            Notice = ok
                ? (action == "stop" ? "已请求停止，状态以 Hoop 的记录为准。" : "已请求继续这项工作。")
                : "Hoop 尚未确认操作完成，请查看工作详情。";
            await RefreshAsync();
            Changed?.Invoke();
        }
        catch (Exception error) when (error is not OperationCanceledException) { Fail(error); }
    }

    public async Task AttachFileAsync(string path)
    {
        // Refuses without a connection, during a turn or with an uncertain draft.
        if (Api is not { } api || !Connected || Busy || Draft.Delivery == HoopDelivery.Uncertain)
        {
            Notice = "请先连接你的 Hoop；原文件仍在这台电脑。";
            Changed?.Invoke();
            return;
        }
        Attaching = true;
        Changed?.Invoke();
        var destination = Origin;
        var conversation = Conversation;
        try
        {
            // Files over 15,000,000 bytes are refused; the early return still passes through the
            // finally block.
            if (new FileInfo(path).Length > 15_000_000)
            {
                Notice = "这份材料超过 15 MB，请在文件页面上传。";
                return;
            }
            var bytes = await File.ReadAllBytesAsync(path);
            var uploaded = await api.UploadAsync(Path.GetFileName(path), bytes);
            if (!uploaded.Ok || uploaded.Path is not { } reference) throw HoopConnectionException.Incompatible();
            // The destination and conversation captured before the upload decide which draft gets
            // the mention. With "hi" in the draft, the result is "hi", a newline, and the mention
            // line.
            var current = Local.Draft(destination, conversation);
            var mention = "请查看我添加的资料：" + reference;
            var images = current.Images?.ToList() ?? [];
            // Image extensions also add the uploaded reference to the draft's image list;
            // otherwise the list stays null when empty.
            if (IsImage(path)) images.Add(reference);
            Local.SetDraft(new(current.Text + (current.Text.Length == 0 ? string.Empty : "\n") + mention,
                current.Delivery, images.Count == 0 ? null : images), destination, conversation);
            Notice = "材料已放到你的 Hoop，发送后将进入这个对话。";
        }
        catch (Exception error) when (error is not OperationCanceledException) { Fail(error); }
        finally { Attaching = false; Changed?.Invoke(); }
    }

    public void Detach()
    {
        stream?.Cancel();
        stream?.Dispose();
        stream = null;
        // New streamId and reconnect values make frames and completions from the cancelled stream
        // be ignored.
        streamId = Guid.NewGuid();
        reconnect = Guid.NewGuid();
        attachedLocal = null;
    }

    public void ReportActivity(string value) { PcActivity = value; Changed?.Invoke(); }

    public string WorkStateOf(string state, bool busy) { return WorkState(state, busy); }
    public static string WorkState(string state, bool busy)
    {
        // busy overrides the state. "needs-review" maps to the waiting text, and an unknown state
        // maps to the prompt to open it.
        if (busy) return "正在你的 Hoop 上工作";
        return state switch
        {
            "running" or "working" or "resuming" => "正在你的 Hoop 上工作",
            "waiting" or "pending" or "needs-review" or "waiting_owner" => "等你决定",
            "complete" or "done" or "completed" => "已完成",
            "stopped" or "canceled" or "cancelled" => "已停止",
            "failed" or "interrupted" => "需要处理 · 可以继续或查看原因",
            _ => "打开查看当前状态"
        };
    }

    public static string ConversationTitle(string text) { return HoopConversationTitle.FromPrompt(text); }

    public static string? HoopJsonText(JsonElement value, string name)
    {
        // Returns null for a non-object, a missing property or a non-string value: {"id":3} gives
        // null for "id".
        return value.ValueKind == JsonValueKind.Object &&
            value.TryGetProperty(name, out var item) && item.ValueKind == JsonValueKind.String
                ? item.GetString() : null;
    }

    public static bool HoopJsonFlag(JsonElement value, string name)
    {
        // Only a JSON true counts; the string "true" gives false.
        return value.ValueKind == JsonValueKind.Object &&
            value.TryGetProperty(name, out var item) && item.ValueKind == JsonValueKind.True;
    }

    private static bool IsImage(string path) =>
        Path.GetExtension(path).ToLowerInvariant() is ".png" or ".jpg" or ".jpeg" or ".webp" or ".gif";

    private void Select(string id)
    {
        // A failure to store the selection only sets a notice; the in-memory conversation stays
        // switched.
        try { Local.Select(id, Origin); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            Notice = "未能保存当前对话位置。";
        }
    }

    private void LoadComposerSettings()
    {
        var settings = Local.ComposerSettings(Origin, Conversation);
        SelectedModel = settings.Model ?? defaultModel;
        // An unknown or missing effort becomes "standard".
        SelectedEffort = settings.Effort is "fast" or "standard" or "deep" ? settings.Effort : "standard";
        Target = settings.Target;
        Session = settings.Session;
        Agency = settings.Agency;
        Runner = settings.Runner;
        ProjectWorkspace = settings.ProjectWorkspace;
        ChatKept = settings.Mode == KeptChatMode;
        // An empty saved path falls back to the target's default working directory.
        WorkspacePath = settings.WorkspacePath.Length == 0
            ? HoopTarget.DefaultCwd(Target)
            : settings.WorkspacePath;
        // A fresh conversation with no saved settings starts on this computer. If its draft is
        // untouched, ApplyShared then lays out the shared defaults, which calls StartOn for that
        // target.
        if (Fresh(Conversation))
        {
            // 默认执行机就是本机
            if (!Local.HasComposerSettings(Origin, Conversation)) Target = "local";
            // 全新对话跟随共享设置；非空草稿按用户本轮输入为准
            if (HoopCore.HoopComposerSettings.FollowsSharedDefaults(true, Draft))
            {
                ApplyShared();
            }
        }
    }

    /// <summary>
    /// An id missing from the list is not fresh, unless it is "draft".
    /// </summary>
    private bool Fresh(string id) => id == "draft" || Conversations.Any(item => item.Id == id && item.Empty);

    // 本机会话进行中改设置时，先记下这一轮实际使用的方式、模型与强度。
    private bool RememberRunningChoices()
    {
        // Only a linked local session needs this. The run choices are written once, and an
        // existing RunRunner means nothing more to record.
        if (Target != "local" || Session is null) return true;
        var current = Local.ComposerSettings(Origin, Conversation);
        if (current.RunRunner is not null) return true;
        try
        {
            Local.SetComposerSettings(current with
            {
                RunRunner = Runner,
                RunModel = Runner == "hoop" ? SelectedModel : null,
                RunEffort = Runner == "claude" ? null : SelectedEffort
            }, Origin, Conversation);
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            Notice = "未能保存当前工作设置，请检查本机储存空间。";
            Changed?.Invoke();
            // Returning false makes the caller drop the user's change.
            return false;
        }
    }

    private void PersistComposerSettings()
    {
        try
        {
            var current = Local.ComposerSettings(Origin, Conversation);
            // The mode is "code" when a target is set, the kept-chat value when ChatKept,
            // otherwise "chat". The run choices already stored are kept.
            Local.SetComposerSettings(new HoopComposerSettings(SelectedModel.Length == 0 ? null : SelectedModel,
                SelectedEffort, WorkspacePath, Terminal ? "code" : ChatKept ? KeptChatMode : "chat", Target, Session, Agency, Runner,
                ProjectWorkspace, current.RunRunner, current.RunModel, current.RunEffort), Origin, Conversation);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            Notice = "工作区选择尚未保存，请检查本机储存空间。";
        }
    }
    private async Task LoadHistoryAsync(HoopApi api, bool older, Guid token)
    {
        var id = Conversation;
        // An older page uses the earliest cursor; a normal load passes null and replaces the
        // transcript.
        var history = await api.HistoryAsync(id, older ? earliest : null);
        if (Conversation != id || !ReferenceEquals(Api, api) || token != navigation) return;
        // 读取期间开始了发送或实时连接时，不覆盖这一轮的临时状态。
        if (!older && (submitting || stream is not null || attachedLocal is not null)) return;
        // A reply for a different conversation is treated as an incompatible server.
        if (history.Conv != id) throw HoopConnectionException.Incompatible();
        var loaded = history.Messages.Where(message => message.Text.Length > 0)
            .Select(message => new HoopTranscriptMessage(
                message.Owner ? HoopTranscriptRole.Owner : HoopTranscriptRole.Assistant, message.Text,
                message.Ms, message.Tokens)).ToList();
        // Messages with empty text are dropped. An older page goes in front of the current ones.
        Messages = older ? [.. loaded, .. Messages] : loaded;
        // The first message's timestamp becomes the cursor for the next older page.
        earliest = history.Messages.Count > 0 ? history.Messages[0].Ts : 0;
        HistoryMore = history.More;
        Busy = history.Busy;
        Code = Conversations.FirstOrDefault(item => item.Id == id)?.Code == true;
        if (older) return;
        // 列表行记着这个对话的订阅工具模型选择。
        if (Conversations.FirstOrDefault(item => item.Id == id)?.RunnerPreferences is { } fresh)
            foreach (var row in fresh.EnumerateObject())
                if (row.Name is "codex" or "claude" &&
                    HoopJsonText(row.Value, "model") is { } freshModel)
                    subscriptionChoices[ChoiceKey(id, row.Name)] =
                        (freshModel, HoopJsonText(row.Value, "effort"));
        LiveText = string.Empty;
        var listed = Conversations.FirstOrDefault(item => item.Id == id);
        if (listed?.HostId is { } device && listed.HostKind == "device")
        {
            // A device row that is this computer maps to "local", and any other device to its
            // device target. The cwd is applied only for other devices.
            Target = device == LocalHost.KnownHostId() ? "local" : HoopTarget.Device(device);
            Session = listed.Session ?? Session;
            if (listed.Cwd is { Length: > 0 } cwd && (device != LocalHost.KnownHostId() || Target != "local")) WorkspacePath = cwd;
            PersistComposerSettings();
        }
        else if (Target is null && Code) { Target = "hoop"; PersistComposerSettings(); }
        if (Target == "local")
        {
            Code = true;
            // Attaches once per remembered session; openedLocal prevents repeated attaches on
            // later loads.
            if (Session is { } remembered && openedLocal != remembered)
            {
                openedLocal = remembered;
                Attach(true);
            }
            return;
        }
        // Busy chats are attached too, to the chat stream unless the conversation is code.
        if (Code || Busy) Attach(Code);
    }

    private void StartChat(HoopApi api, string conversation, string destination, string text, IReadOnlyList<string>? images)
    {
        // Detach runs before the new token is set, so the old stream's frames and completion are
        // ignored.
        Detach();
        var token = Guid.NewGuid();
        streamId = token;
        var tokens = new CancellationTokenSource();
        stream = tokens;
        var model = AvailableModels.Any(item => item.Id == SelectedModel) ? SelectedModel : null;
        var chat = api.ChatAsync(conversation, text, images, SelectedEffort, model,
            () => OnOwnerThread(() =>
            {
                // The acceptance callback clears the draft at the captured destination even if the
                // user has moved on. The owner message is added only while that conversation is
                // still shown.
                try { Local.SetDraft(HoopDraft.Empty, destination, conversation); }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException)
                { Notice = "Hoop 已接受消息，但本机回执未保存。请勿重复发送。"; }
                if (!ReferenceEquals(Api, api) || Conversation != conversation) return;
                Messages.Add(new HoopTranscriptMessage(HoopTranscriptRole.Owner, text));
                LiveStartedAt ??= DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                Changed?.Invoke();
            }),
            frame => ReceiveFrame(frame, false, token), tokens.Token, Runner);
        _ = RunStreamAsync(chat, token, true);
    }

    private void Attach(bool code)
    {
        if (Api is not { } api) return;
        Detach();
        var token = Guid.NewGuid();
        streamId = token;
        var tokens = new CancellationTokenSource();
        stream = tokens;
        var conversation = Conversation;
        // code selects the task stream, whose frames are folded into Run; otherwise the chat
        // stream feeds LiveText.
        var work = code
            ? api.CodeStreamAsync(conversation, frame => ReceiveFrame(frame, true, token), null, tokens.Token)
            : api.ChatStreamAsync(conversation, frame => ReceiveFrame(frame, false, token), null, tokens.Token);
        _ = RunStreamAsync(work, token, false);
    }

    private async Task RunStreamAsync(Task work, Guid token, bool refreshAfter)
    {
        try
        {
            await work;
            // Completion of a superseded stream is ignored.
            if (streamId != token) return;
            stream = null;
            Busy = false;
            if (Terminal && Run.Active) Run = TerminalRunFold.Disconnected(Run);
            // A finished chat send reloads everything. An attached stream instead notifies and
            // sends any queued draft.
            if (refreshAfter) await RefreshAsync();
            else
            {
                Changed?.Invoke();
                if (Draft.Delivery == HoopDelivery.Queued && Connected) await SendAsync();
            }
        }
        catch (Exception error)
        {
            if (streamId != token) return;
            stream = null;
            Busy = false;
            if (Terminal) Run = TerminalRunFold.Disconnected(Run);
            // Authentication errors move to Recovery; other stream errors only show a notice, and
            // the run is marked disconnected.
            if (error is HoopConnectionException connection && connection.Kind == HoopConnectionErrorKind.Authentication)
            {
                Fail(error);
                return;
            }
            Notice = "实时记录暂时断开，原任务不会停止。可以刷新或开启新对话。";
            Changed?.Invoke();
        }
    }

    private void ReceiveFrame(JsonElement frame, bool code, Guid token)
    {
        // Drops frames from a stream replaced before this callback ran on the owner thread.
        OnOwnerThread(() => { if (streamId == token) Receive(frame, code); });
    }

    private void Receive(JsonElement frame, bool code)
    {
        if (code)
        {
            // Code frames are folded into Run, where pending items count as decisions only on the
            // "hoop" target.
            Run = TerminalRunFold.Remote(Run with { PendingMeansDecision = Target == "hoop" }, frame);
            Busy = Run.Active;
            Changed?.Invoke();
            return;
        }
        if (frame.TryGetProperty("job", out var job))
        {
            Busy = true;
            // A job frame starts the turn timer from its startedAt, else keeps the current value,
            // else uses the current time in milliseconds.
            LiveStartedAt = Num(job, "startedAt") ?? LiveStartedAt ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            LiveTokens = null;
        }
        if (frame.TryGetProperty("snap", out var snap) && snap.ValueKind == JsonValueKind.Object)
        {
            LiveText = HoopJsonText(snap, "text") ?? string.Empty;
            if (Num(snap, "startedAt") is { } started) LiveStartedAt = started;
            if (snap.TryGetProperty("usage", out var usage)) LiveTokens = HoopCore.TerminalRunFold.UsageTotal(usage) ?? LiveTokens;
        }
        if (frame.TryGetProperty("u", out var patch)
            && TerminalRunFold.UsageTotal(patch) is { } tokens)
        {
            LiveTokens = tokens;
        }
        // Deltas append: frames with "Hel" then "lo" give "Hello". A done frame with text replaces
        // it and clears the timer and token count.
        if (HoopJsonText(frame, "d") is { } delta) LiveText += delta;
        if (HoopJsonText(frame, "error") is { } error) Notice = "Hoop 报告：" + error;
        if (frame.TryGetProperty("done", out _))
        {
            Busy = false;
            LiveStartedAt = null;
            LiveTokens = null;
            if (HoopJsonText(frame, "text") is { } finished) LiveText = finished;
        }
        Changed?.Invoke();
    }

    private static double? Num(JsonElement value, string name)
    {
        // Returns null unless the value is an object holding a JSON number under that name.
        return value.ValueKind == JsonValueKind.Object && value.TryGetProperty(name, out var item) &&
            item.ValueKind == JsonValueKind.Number ? item.GetDouble() : null;
    }

    public void SelectLocalFolder(string folder)
    {
        // A folder that does not exist is ignored. The choice is saved globally and becomes the
        // workspace only for a local target with no session.
        if (!Directory.Exists(folder)) return;
        LocalFolder = folder;
        HoopSettings.SetText("terminal-folder", folder);
        if (Target == "local" && Session is null)
        {
            WorkspacePath = folder;
            PersistComposerSettings();
        }
        Changed?.Invoke();
    }

    private void LocalLost()
    {
        // Re-dispatches itself when called off the owner thread; a notice appears only while a
        // local run is active.
        if (!ownerDispatcher.CheckAccess()) { OnOwnerThread(LocalLost); return; }
        if (Target == "local" && Run.Active)
        {
            Notice = "这台电脑的本机服务连接中断；任务仍由 Hoop 负责，正在等待网页记录恢复。";
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Sets the run state directly for a preview, with no persisting and no Changed call.
    /// </summary>
    public void PreviewRun(string target, string cwd, string? session, TerminalRun run)
    {
        Target = target;
        WorkspacePath = cwd;
        Session = session;
        Run = run;
        Code = true;
        Busy = run.Active;
    }

    private void ReceiveLocal(JsonElement message)
    {
        // 事件来自后台线程：回到界面线程再处理。
        if (!ownerDispatcher.CheckAccess())
        {
            OnOwnerThread(() => ReceiveLocal(message));
            return;
        }
        // Only host update messages are handled; others are ignored. A missing version uses the
        // generic wording.
        if (HoopJsonText(message, "type") == "host.update")
        {
            Notice = "这台电脑的 Hoop for Terminal 已更新到 " +
                (HoopJsonText(message, "version") ?? "新版本") +
                "。正在运行的任务不受影响，新会话会用新版本。";
            Changed?.Invoke();
            return;
        }
    }

    /// <summary>
    /// Failures become null, while cancellation still propagates. The class constraint keeps null
    /// distinct from any real result.
    /// </summary>
    private static async Task<T?> Safe<T>(Task<T> work) where T : class
    {
        try { return await work; }
        catch (Exception error) when (error is not OperationCanceledException) { return null; }
    }
}
