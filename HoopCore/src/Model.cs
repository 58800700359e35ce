using System;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace HoopCore;

/// <summary>
/// The composer's local settings.
/// </summary>
public sealed record HoopComposerSettings(
  string? Model = null, string Effort = "standard", string WorkspacePath = ".",
  string Mode = "auto", string? Target = null, string? Session = null,
  string Agency = "full", string Runner = "hoop", bool ProjectWorkspace = false,
  // The observed connection the process behind `Session` was launched with.
  string? RunRunner = null, string? RunModel = null, string? RunEffort = null) {

  /// The runners Hoop knows how to run — an unknown name can't be sent or saved.
  public static bool IsRunner(string? value) => value is "hoop" or "claude" or "codex";

  /// Whether the process at `Session` has to be relaunched to serve this composer:
  /// its agency changed, or its connection differs from the one it runs with.
  public bool RequiresLocalRestart(
    string? runningAgency, string chosenAgency,
    string? chosenRunner, string? chosenModel, string? chosenEffort) {
    // An agency change forces a relaunch even when no run connection was recorded; the checks
    // after this one need the recorded connection.
    if (runningAgency != chosenAgency) { return true; }
    // With no observed RunRunner there is nothing to compare the chosen runner, model and effort
    // against, so only agency can force a restart.
    if (RunRunner is not { } runRunner) { return false; }
    // The model matters only when the chosen runner is "hoop", and effort matters for every runner
    // except "claude". For example, switching only the model under "codex" returns false.
    return runRunner != chosenRunner ||
      (chosenRunner is "hoop" && RunModel != chosenModel) ||
      (chosenRunner is not "claude" && RunEffort != chosenEffort);
  }

  /// Whether `Runner`, `Model` and `Effort` follow the server's shared defaults:
  /// true for a conversation nothing has been typed into yet, which then shows
  /// whatever the server's configuration resolves.
  public static bool FollowsSharedDefaults(bool fresh, HoopDraft draft) =>
    fresh && draft.Delivery is HoopDelivery.Editing && draft.Text.Trim().Length == 0 &&
      draft.Images?.Count is not > 0;

  public JsonObject ToJson() {
    var json = new JsonObject { ["effort"] = Effort, ["mode"] = Mode };
    if (Model is not null) { json["model"] = Model; }
    json["workspacePath"] = WorkspacePath;
    if (Target is not null) { json["target"] = Target; }
    if (Session is not null) { json["session"] = Session; }
    if (RunRunner is not null) { json["runRunner"] = RunRunner; }
    if (RunModel is not null) { json["runModel"] = RunModel; }
    if (RunEffort is not null) { json["runEffort"] = RunEffort; }
    // Agency and Runner are left out at their default values. FromJson restores "full" and "hoop"
    // when these keys are absent, so the saved round trip is lossless.
    if (Agency != "full") { json["agency"] = Agency; }
    if (Runner != "hoop") { json["runner"] = Runner; }
    // The flag is written only for a codex runner on a device target. The same condition is
    // checked again on load, so a true flag saved under any other combination cannot come back.
    if (ProjectWorkspace && Runner == "codex" && HoopTarget.IsDevice(Target)) {
      json["projectWorkspace"] = true;
    }
    return json;
  }

  /// <summary>
  /// effort, workspacePath and mode are required, and a missing one throws FormatException. Every
  /// other field falls back to null or its default.
  /// </summary>
  public static HoopComposerSettings FromJson(JsonElement value) {
    // The composer keeps its settings between sessions. An unknown shape fails
    // here, to be discarded.
    var effort = HoopJson.Text(value, "effort") ??
      throw new FormatException("composer 缺少 effort");
    var workspace = HoopJson.Text(value, "workspacePath") ??
      throw new FormatException("composer 缺少 workspacePath");
    var mode = HoopJson.Text(value, "mode") ?? throw new FormatException("composer 缺少 mode");
    var target = HoopJson.Text(value, "target");
    var model = HoopJson.Text(value, "model");
    // An unknown target is read back as null. Agency becomes "ask" only for the exact text "ask",
    // and anything else becomes "full".
    return new HoopComposerSettings(model, effort, workspace, mode,
      HoopTarget.IsKnown(target) ? target : null, HoopJson.Text(value, "session"),
      HoopJson.Text(value, "agency") is "ask" ? "ask" : "full",
      HoopRunner.Normalize(HoopJson.Text(value, "runner")) is { } chosen && IsRunner(chosen) ? chosen : "hoop",
      HoopJson.Flag(value, "projectWorkspace") && HoopTarget.IsDevice(target) &&
        HoopJson.Text(value, "runner") is "codex",
      HoopJson.Text(value, "runRunner"), HoopJson.Text(value, "runModel"),
      HoopJson.Text(value, "runEffort"));
  }

  public static HoopComposerSettings Default { get; } = new();
}

/// A failed Hoop contact, kept distinct from an ordinary exception so that address
/// errors and connection loss can be shown as such while the draft is preserved.
public sealed partial class HoopConnectionException : Exception {
  public HoopConnectionErrorKind Kind { get; }
  public int Status { get; }
  public string Description => Message;
  public string? Code { get; }
  /// The text is the code's own wording when it has one, else the kind's.
  public HoopConnectionException(HoopConnectionErrorKind kind, int status, string? code)
    : base(DescribeCode(code) ?? Describe(kind, status)) { Kind = kind; Status = status; Code = code; }
  /// A failure worded by the caller, reported as a refusal.
  public HoopConnectionException(string message) : base(message) { Kind = HoopConnectionErrorKind.Rejected; }
  /// <summary>
  /// Address, Busy, Trust and Offline always carry status 0. Only Rejected takes a code, which
  /// DescribeCode can turn into text.
  /// </summary>
  public static HoopConnectionException Address() =>
    new(HoopConnectionErrorKind.Address, 0, null);
  public static HoopConnectionException Authentication(int status = 0) =>
    new(HoopConnectionErrorKind.Authentication, status, null);
  public static HoopConnectionException Incompatible(int status = 0) =>
    new(HoopConnectionErrorKind.Incompatible, status, null);
  public static HoopConnectionException Busy() =>
    new(HoopConnectionErrorKind.Busy, 0, null);
  public static HoopConnectionException Trust() => new(HoopConnectionErrorKind.Trust, 0, null);
  public static HoopConnectionException Offline() => new(HoopConnectionErrorKind.Offline, 0, null);
  public static HoopConnectionException Rejected(int status, string? code = null) =>
    new(HoopConnectionErrorKind.Rejected, status, code);

  /// What a failure code means, worded for the person rather than the log.
  public static string? DescribeCode(string? code) => code switch {
    // Hoop's own race guard: it refused to register a pane onto a conversation another
    // pane already opened — one navigation opened two conversations. The server created
    // nothing, so there is nothing to discard; the connection is refreshed and retried.
    "err.conversation_reused" => "Hoop 返回了其他窗格已打开的空对话，未建立重复窗格。请刷新连接后重试。",
    "err.host_offline" => "这台机器现在离线，任务没有开始。它上线后再发送。",
    "err.cwd_outside_roots" => "这个目录不在那台机器允许的范围里，任务没有开始。",
    "err.runner_unavailable" => "Hoop 上的 Hoop for Terminal 现在不可用，任务没有开始。",
    "err.stop_unverified" => "还没有确认已停止。",
    "err.host_unknown" => "你的 Hoop 不认识这台机器了。请在那台机器上重新开启远程控制。",
    "err.host_timeout" => "那台机器没有按时回话，结果不确定，不会自动重发。",
    "err.host_forbidden" => "这个账号不能使用这台机器。",
    "err.conflict" => "已经有人先回答了。",
    // Sign-in against the server's own account (`hoop account restore`) or a single-user
    // one — the browser asks again for exactly one secret.
    "err.badpw" => "Hoop 密码不正确，请重新输入。",
    // Sign-in against the shared web account: the second step of its two-step password.
    "bad_code" => "验证码不正确或已使用，请输入新的动态代码或恢复码。",
    "expired" => "这次验证已过期，请重新开始设置。",
    "bad_ip" => "地址或网段无法识别，请核对后重试。",
    // The one password-change outcome that is not a refusal: the request may already
    // have been applied, and replaying it could revoke a session of the new password.
    "err.password_change_uncertain" => "密码修改结果尚未确认。请核对登录状态，不会自动重复提交。",
    _ => null,
  };

  /// Friendly text for a bare error with no context.
  public static string Describe(HoopConnectionErrorKind kind, int status = 0) => kind switch {
    HoopConnectionErrorKind.Address => "请输入你的 Hoop 地址，例如 name.example。账户网站不是你的 Hoop。",
    HoopConnectionErrorKind.Authentication => "登录已失效，请重新登录你的 Hoop。草稿已保留。",
    HoopConnectionErrorKind.Offline => "暂时联系不上你的 Hoop。检查网络后重试，或继续写本机草稿。",
    HoopConnectionErrorKind.Trust => "无法验证这个地址的安全证书。请核对地址与这台电脑的日期时间；若仍失败，请让 Hoop 的维护者更新该地址的证书后重试。",
    HoopConnectionErrorKind.Incompatible => "这个地址尚未提供所需的 Hoop 接口。请检查地址，或在 Hoop Web 的设置中更新后重试。",
    HoopConnectionErrorKind.Busy => "这个对话仍在工作。请等待、停止，或开启新对话。",
    HoopConnectionErrorKind.Rejected => $"Hoop 未接受此操作（{status}）。草稿已保留，请重试或在 Hoop Web 查看。",
    _ => "暂时联系不上你的 Hoop。检查网络后重试，或继续写本机草稿。",
  };

  /// Recovers a contact failure from whatever the transport raised — two stacks it
  /// doesn't control, either of which can surface the same condition. Its own
  /// exception is already classified and passes through untouched; otherwise any
  /// certificate failure, anywhere in the chain, is the same single answer Trust gives
  /// the connect request. Anything else stays Offline rather than guessing.
  public static HoopConnectionException Classify(Exception error) {
    // Walks the whole InnerException chain, so a certificate failure wrapped inside another
    // exception still yields Trust. The first match wins: an already classified
    // HoopConnectionException found here is returned before any later inner exception is looked
    // at.
    for (Exception? current = error; current is not null; current = current.InnerException) {
      if (current is HoopConnectionException contact) { return contact; }
      if (current is System.Security.Authentication.AuthenticationException) { return Trust(); }
      // Managed client: TLS validation returns false rather than throwing a dedicated
      // exception, so the validation outcome surfaces as SecureConnectionError.
      if (current is HttpRequestException { HttpRequestError: HttpRequestError.SecureConnectionError }) {
        return Trust();
      }
    }
    // Any failure with no certificate cause anywhere in the chain is reported as Offline.
    return Offline();
  }
}
