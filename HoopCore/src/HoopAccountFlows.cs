/*
 * Runs a first-time trading setup as an ordered series of password-carrying writes to a workspace
 * API under "/api/trade". It also reads UI preferences from a config object and parses an update
 * receipt from JSON. RunAsync validates its input before any request, then sends each step through
 * a local helper that records the step title, checks the reply's "ok" flag and strips secrets from
 * the body. Any failure other than a HoopTradeSetupException is rethrown as one that carries the
 * last step begun, the titles that succeeded and whether the outcome is uncertain.
 * HoopUpdateReceipt round-trips through a source-generated camelCase JSON context.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace HoopCore;

public sealed record HoopTradeSetupOptions(
    string Account,
    int Risk,
    string[] Strategies,
    decimal DailyCap,
    decimal LearningCap,
    string Provider,
    bool NotifyFills,
    bool NotifyDaily,
    decimal OrderCap = 10,
    decimal Drawdown = 20)
{
    public void Validate()
    {
        // All rules sit in one expression, so any bad field gets the same message. Strategies must
        // be one to four distinct names from the four allowed, so ["news","news"] fails the
        // Distinct check. Both caps must lie between 0.05 and 10,000, and OrderCap and Drawdown
        // must be above 0 and at most 100.
        if (Account is not "test" and not "real" || Risk is < 1 or > 5
            || Strategies.Length is < 1 or > 4 || Strategies.Distinct().Count() != Strategies.Length
            || Strategies.Any(s => s is not ("news" or "trend" or "meanrev" or "grid"))
            || DailyCap is < .05m or > 10_000m || LearningCap is < .05m or > 10_000m
            || Provider is not ("deepseek" or "keyproxy") || OrderCap is <= 0 or > 100 || Drawdown is <= 0 or > 100)
            throw new ArgumentException("请核对账户、风险、策略和预算范围。");
    }
}

/// <summary>
/// Step is the title of the step that was running when setup stopped. Completed lists the titles
/// that returned ok. Uncertain marks errors after which the current step's effect is unknown.
/// </summary>
public sealed class HoopTradeSetupException(string message, string step, IReadOnlyList<string> completed, bool uncertain = false) : Exception(message)
{
    public string Step { get; } = step;
    public IReadOnlyList<string> Completed { get; } = completed;
    public bool Uncertain { get; } = uncertain;
}

/// <summary>An input the person has to correct.</summary>
public sealed class HoopInputException(string message) : Exception(message) { }

/// <summary>A change refused because the stored state moved on first.</summary>
public sealed class HoopConflictException(string message) : Exception(message) { }

public sealed class HoopTradeSetup(HoopApi api)
{
    private HoopApi hub = api;
    /// <summary>
    /// Builds a rollback request body, refusing zero or negative version ids.
    /// </summary>
    public static JsonObject Rollback(long id)
    {
        if (id <= 0) throw new ArgumentException("请选择有效参数版本。");
        return new JsonObject { ["rollback"] = id, ["reason"] = "native owner rollback" };
    }

    /// <summary>
    /// Trims both values, then requires 1 to 4096 characters and no control characters; the
    /// returned object is the body of the "/exchange" step.
    /// </summary>
    public static JsonObject ExchangeKey(string key, string secret)
    {
        key = key.Trim();
        secret = secret.Trim();
        if (key.Length is < 1 or > 4096 || secret.Length is < 1 or > 4096 || key.Any(char.IsControl) || secret.Any(char.IsControl))
            throw new ArgumentException("请填写有效的交易所 Key 和 Secret。");
        return new JsonObject { ["key"] = key, ["secret"] = secret };
    }

    public async Task<IReadOnlyList<string>> RunAsync(
        HoopTradeSetupOptions options, string password, string key = "", string secret = "",
        IProgress<string>? progress = null, CancellationToken cancellation = default)
    {
        // These checks run outside the try, so their ArgumentException reaches the caller
        // unwrapped and no request has been sent.
        options.Validate();
        var owner = new HoopWorkspaceApi(hub, "/api/trade");
        var api = new HoopTradeApi(hub);
        if (password.Length is < 12 or > 4096) throw new ArgumentException("请确认交易密码。");
        var completed = new List<string>();
        string step = "连接";
        // The step is set before the call so a failure reports this title, and the title is added
        // to completed only after the reply's "ok" flag is true.
        async Task Run(string title, string route, JsonObject body)
        {
            step = title; cancellation.ThrowIfCancellationRequested(); progress?.Report(title);
            body["password"] = password;
            try
            {
                if (!HoopWorkspaceApi.Flag(await owner.WriteAsync(route, "POST", body, cancellation), "ok"))
                    throw HoopConnectionException.Incompatible(0);
                completed.Add(title);
            }
            finally { foreach (var name in new[] { "password", "key", "secret" }) body.Remove(name); }
        }
        try
        {
            // Notification events are configured only when the workspace version is at least the
            // "native-config-event" baseline; older versions skip this step.
            if (HoopRelease.Compare(owner.Version, HoopOperations.BaselineVersion("native-config-event")) >= 0)
            {
                step = "配置交易事件";
                cancellation.ThrowIfCancellationRequested();
                progress?.Report("配置交易事件");
                var configured = await owner.WriteAsync(HoopOperations.NotificationsConfigRoute, "PUT", new JsonObject
                {
                    ["config"] = new JsonObject {
                        ["notificationOptions"] = new JsonObject {
                            ["filled"] = options.NotifyFills, ["orderFailed"] = true, ["forceExit"] = true, ["lowBalance"] = true, ["serviceStopped"] = true,
                            ["daily"] = options.NotifyDaily, ["selfReview"] = true,
                        },
                    },
                    ["password"] = password,
                }, cancellation);
                // The expected mask is the bitmap of the seven event names plus bit 8 when fills
                // are on and bit 9 when daily is on. For example, fills on and daily off adds 256.
                // A reply with any other mask is treated as incompatible.
                var notificationMask = HoopOperations.NotificationBitmap("filled", "orderFailed", "forceExit", "lowBalance", "serviceStopped", "daily", "selfReview")
                    | (options.NotifyFills ? 1ul << 8 : 0) | (options.NotifyDaily ? 1ul << 9 : 0);
                if (!HoopWorkspaceApi.Flag(configured, "ok") || HoopWorkspaceApi.UInt(configured, "notificationMask") != notificationMask)
                    throw HoopConnectionException.Incompatible(0);
                completed.Add("配置交易事件");
            }
            await Run("保存基本资料", "/profile", new JsonObject { ["nickname"] = "Hoop", ["allowCelebration"] = true });
            // Runs only if a key or secret was given; giving just one makes ExchangeKey throw,
            // which is then reported as a generic failure at this step.
            if (key.Length + secret.Length > 0) await Run("保存交易所连接", "/exchange", ExchangeKey(key, secret));
            // Trading is enabled only for a real account, and the chosen account name is echoed as
            // the confirmation.
            await Run("确认交易账户", "/real-trading", new JsonObject { ["enable"] = options.Account == "real", ["model"] = "accountOnce", ["confirmation"] = options.Account });
            // Validate keeps Risk between 1 and 5, so the default arm covers only 5.
            await Run("设置交易风险", "/risk", new JsonObject { ["preset"] = options.Risk switch { 1 => "conservative", 2 => "balanced", 3 => "active", 4 => "professional", _ => "full" } });
            // This title is only reported; Run replaces step with its own title right after.
            step = "设置交易策略"; cancellation.ThrowIfCancellationRequested(); progress?.Report("设置交易策略");
            var snapshot = new JsonObject { ["strategies"] = new JsonArray(options.Strategies.Select(s => (JsonNode?)JsonValue.Create(s)).ToArray()) };
            await Run("启用交易策略", "/strategyPreferences", new JsonObject { ["version"] = 1, ["revision"] = 0, ["snapshot"] = snapshot });
            step = "保存试算与提醒"; cancellation.ThrowIfCancellationRequested(); progress?.Report("保存试算与提醒");
            // The current config is read first so that notification options already stored are
            // carried into the write below instead of being replaced.
            var config = HoopJsonIO.Object(await api.ConfigAsync(cancellation));
            var current = HoopJson.Object(config, "config");
            await Run("启用交易试算", "/config", new JsonObject
            {
                ["config"] = new JsonObject
                {
                    ["sim"] = true,
                    ["dailySafetyCapUsd"] = options.Account == "real" ? 0 : options.DailyCap,
                    ["learningBudgetCapUsd"] = options.LearningCap,
                    ["aiProvider"] = options.Provider,
                    ["orderRiskCapPct"] = options.OrderCap,
                    ["drawdownLimitPct"] = options.Drawdown,
                    ["autoAccountLadder"] = false,
                    ["notificationOptions"] = current is { } value && HoopJson.Object(value, "notificationOptions") is { } notifications
                        ? JsonNode.Parse(notifications.GetRawText())
                        : new JsonObject { ["filled"] = options.NotifyFills, ["orderFailed"] = true, ["forceExit"] = true, ["lowBalance"] = true, ["serviceStopped"] = true, ["daily"] = options.NotifyDaily, ["selfReview"] = true },
                },
                ["password"] = password,
            });
            return completed;
        }
        catch (Exception error) when (error is not HoopTradeSetupException)
        {
            string message;
            // Cancellation, an undecodable reply or a connection failure can arrive after the
            // server acted, so these are flagged as uncertain.
            bool uncertain = error is OperationCanceledException or DecoderFallbackException or HoopConnectionException;
            // Input and conflict errors keep their own message; any other error gets a generic
            // one.
            if (error is OperationCanceledException) message = "已取消设置。";
            else if (error is DecoderFallbackException || error is HoopConnectionException) message = "无法确认每一步结果，请刷新后检查状态。";
            else message = error is HoopInputException or HoopConnectionException or HoopConflictException ? error.Message : "无法完成设置。";
            throw new HoopTradeSetupException(message, step, completed, uncertain);
        }
    }
}

public sealed record HoopUiPreferences(string HomeMode, string AppearanceMode, bool ReduceMotion, bool ReduceTransparency)
{
    public static HoopUiPreferences Default { get; } = new("classic", null!, false, false);

    /// <summary>
    /// Home mode is "chat" only when home.mode is exactly "chat". Any theme outside the listed
    /// names becomes "auto", and both reduce flags are false when "appearance" is absent.
    /// </summary>
    public static HoopUiPreferences FromConfig(JsonElement config)
    {
        var home = HoopJson.Object(config, "home");
        var theme = HoopJson.Text(config, "theme");
        var appearance = HoopJson.Object(config, "appearance");
        var mode = home is { } value && HoopJson.Text(value, "mode") == "chat" ? "chat" : "classic";
        var appearanceMode = theme is "system" or "yellow" or "light" or "white" or "black" or "dark" or "auto" or "yellow-soft" or "yellow-cream" or "yellow-glass" ? theme : "auto";
        return new(mode, appearanceMode, appearance is { } motion && HoopJson.Flag(motion, "reduceMotion"), appearance is { } transparency && HoopJson.Flag(transparency, "reduceTransparency"));
    }
}

public sealed record HoopUpdateReceipt(string Version, string File, long Bytes, string Sha256)
{
    /// <summary>
    /// Needs three dot-separated groups of 1 to 10 digits. "1.2.3" passes, while "1.2", "v1.2.3" or
    /// a trailing newline (rejected by \z) fail. The version must also compare above null in
    /// HoopRelease.Compare.
    /// </summary>
    public static bool SafeVersion(string? version) =>
        version is not null && Regex.IsMatch(version, @"\A[0-9]{1,10}\.[0-9]{1,10}\.[0-9]{1,10}\z") && HoopRelease.Compare(version, null) > 0;

    /// <summary>
    /// Returns null for null or oversized input, malformed JSON or a receipt that fails ValidIn. A
    /// valid receipt is returned as a copy with File normalized to a full path.
    /// </summary>
    public static HoopUpdateReceipt? Read(string? json, string folder)
    {
        try
        {
            if (json is null || json.Length > 65536) return null;
            var receipt = JsonSerializer.Deserialize(json, UpdateReceiptJson.Default.HoopUpdateReceipt);
            return receipt is null || !receipt.ValidIn(folder) ? null : receipt with { File = Path.GetFullPath(receipt.File) };
        }
        catch (Exception error) when (error is JsonException or ArgumentException or NotSupportedException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public bool ValidIn(string folder)
    {
        try
        {
            // The hash must be exactly 64 lowercase hex characters; uppercase digits are rejected.
            if (!SafeVersion(Version) || string.IsNullOrEmpty(File) || !Path.IsPathFullyQualified(File) || !Path.IsPathFullyQualified(folder)
                || Bytes <= 0 || Sha256 is null || Sha256.Length != 64
                || Sha256.Any(character => character is not (>= '0' and <= '9' or >= 'a' and <= 'f')))
                return false;
            // The file must be exactly folder/version/Hoop-Setup.exe, compared case-insensitively
            // after normalization. For folder C:\Updates and version 1.2.3, that is
            // C:\Updates\1.2.3\Hoop-Setup.exe.
            var expected = Path.Combine(Path.GetFullPath(folder), Version, "Hoop-Setup.exe");
            return string.Equals(Path.GetFullPath(File), expected, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception error) when (error is ArgumentException or NotSupportedException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Uses the same generated context as Read, so the camelCase property names match on the way
    /// back.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(this, UpdateReceiptJson.Default.HoopUpdateReceipt);
}

[System.Text.Json.Serialization.JsonSourceGenerationOptions(PropertyNamingPolicy = System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase)]
[System.Text.Json.Serialization.JsonSerializable(typeof(HoopUpdateReceipt))]
internal partial class UpdateReceiptJson : System.Text.Json.Serialization.JsonSerializerContext;
