/*
 * Dispatches named control commands, each with an optional serialized request, to the profile
 * store, the connection runtime, the auto-start agent and the service installer. It turns each
 * outcome into a ControlResponse instead of letting exceptions escape. Profile edits go through
 * Mutate, which loads the library, changes a copy and saves that copy together with the loaded
 * version. Runtime commands go through Runtime, which folds the runtime's result, its first
 * problem and its verification outcome into one response. Connect and AutoConnect build on inspect
 * and recheck results, installing the service or polling with the injectable clock and sleep until
 * the runtime allows a connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace HoopConnect.Core;

public sealed class ControlService
{
    private readonly IProfileStore _store;
    private readonly IConnectRuntime _runtime;
    private readonly IAutoStartAgent _autoStart;
    private readonly IServiceInstaller _installer;
    /// <summary>
    /// The clock and sleep are injectable and default to UtcNow and Thread.Sleep. Only AutoConnect
    /// uses them, for its deadline and its wait between polls.
    /// </summary>
    private readonly Func<DateTimeOffset> _now;
    private readonly Action<TimeSpan> _sleep;

    public ControlService(IProfileStore store, IConnectRuntime runtime, IAutoStartAgent autoStart, IServiceInstaller installer, Func<DateTimeOffset>? now = null, Action<TimeSpan>? sleep = null)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
        _autoStart = autoStart ?? throw new ArgumentNullException(nameof(autoStart));
        _installer = installer ?? throw new ArgumentNullException(nameof(installer));
        _now = now ?? (() => DateTimeOffset.UtcNow);
        _sleep = sleep ?? Thread.Sleep;
    }

    /// <summary>
    /// The request is parsed before the command is matched, so a parse failure becomes an error
    /// response even for commands that ignore the request. An unknown command throws
    /// InvalidRequest, which the generic handler below turns into a response.
    /// </summary>
    public ControlResponse Invoke(string command, byte[]? input)
    {
        try
        {
            var request = ControlProtocol.ParseRequest(input);
            return command switch
            {
                "inspect" => WithAutoStart(Runtime("inspect")),
                "diagnose" => WithAutoStart(Runtime("diagnose")),
                "auto-start" => WithAutoStart(new ControlResponse { Ok = true }),
                "set-auto-start" => SetAutoStart(request),
                "auto-connect" => AutoConnect(),
                "profiles" => Profiles(false),
                "authorize" => Profiles(true),
                "preview-import" => PreviewImport(request.Content),
                "select" => Mutate(library => library.Select(RequiredId(request.Id))),
                "import" => Mutate(library => Import(library, request)),
                "edit" => Mutate(library => library.Replace(RequiredId(request.Id), Node.ImportText(RequiredContent(request.Content)), request.Name)),
                "rename" => Mutate(library => library.Rename(RequiredId(request.Id), request.Name ?? throw new ControlException(ControlErrorKind.InvalidRequest))),
                "remove" => Mutate(library => library.Remove(RequiredId(request.Id))),
                "connect" => Connect(request),
                "disconnect" => Runtime("disconnect"),
                "verify" => Runtime("verify"),
                "throughput" => Throughput(),
                _ => throw new ControlException(ControlErrorKind.InvalidRequest)
            };
        }
        catch (ProfileAccessException error)
        {
            // Access failures raised anywhere in the dispatch, such as loading inside Mutate or
            // Connect, are flagged with NeedsAccess. Only the authorize command loads with
            // prompting enabled.
            return new ControlResponse
            {
                Ok = false,
                Error = error.Message,
                NeedsAccess = true
            };
        }
        catch (Exception error)
        {
            // Only the known exception types listed in SafeMessage pass their own message through.
            // Any other exception gets a fixed generic text.
            return new ControlResponse { Ok = false, Error = SafeMessage(error) };
        }
    }

    /// <summary>
    /// A null value or a non-GUID string such as "abc" is rejected as InvalidRequest rather than
    /// returning Guid.Empty.
    /// </summary>
    private static Guid RequiredId(string? value) =>
        value is not null && Guid.TryParse(value, out var id)
            ? id
            : throw new ControlException(ControlErrorKind.InvalidRequest);

    /// <summary>
    /// Whitespace-only content such as "  " is rejected. Other content is returned untrimmed.
    /// </summary>
    private static string RequiredContent(string? value) =>
        string.IsNullOrWhiteSpace(value)
            ? throw new ControlException(ControlErrorKind.InvalidRequest)
            : value;

    /// <summary>
    /// Uses the caller's name unless it is blank, and otherwise the name suggested from the
    /// content. Either name is then made unique against the existing profile names before it is
    /// added.
    /// </summary>
    private static void Import(ProfileLibrary library, ControlRequest request)
    {
        var content = RequiredContent(request.Content);
        var node = Node.ImportText(content);
        var suggested = ProfileNaming.Suggest(content, null, null, null, node);
        var requestedName = string.IsNullOrWhiteSpace(request.Name) ? suggested : request.Name;
        var name = ProfileNaming.Unique(requestedName!, library.Profiles.Select(profile => profile.Name));
        library.Add(name, node);
    }

    private ControlResponse SetAutoStart(ControlRequest request)
    {
        // Only the exact lowercase values "on" and "off" are accepted, so "ON" fails. Input is
        // validated before the agent's support is checked.
        if (request.Content is not ("on" or "off"))
            throw new ControlException(ControlErrorKind.InvalidRequest);
        if (!_autoStart.Supported)
            throw new ControlException(ControlErrorKind.AutoStartUnavailable);
        if (!_autoStart.Set(request.Content == "on"))
            throw new ControlException(ControlErrorKind.AutoStartFailed);
        // The reported AutoStart value is read back from the agent after the change, not taken
        // from the request.
        return WithAutoStart(new ControlResponse
        {
            Ok = true,
            Detail = request.Content == "on" ? "开机后会自动连接。" : "开机后不再自动连接。"
        });
    }

    /// <summary>
    /// Uses prompt false for profiles and true for authorize. It handles access errors itself,
    /// while any other exception propagates to Invoke.
    /// </summary>
    private ControlResponse Profiles(bool prompt)
    {
        try
        {
            return Summary(_store.Load(prompt));
        }
        catch (ProfileAccessException error)
        {
            return new ControlResponse
            {
                Ok = false,
                Error = error.Message,
                NeedsAccess = true
            };
        }
    }

    private ControlResponse PreviewImport(string? content)
    {
        try
        {
            var trimmed = RequiredContent(content).Trim();
            if (Regex.IsMatch(trimmed, "^[A-Za-z][A-Za-z0-9+.-]*://") &&
                !trimmed.StartsWith("hy2://", StringComparison.OrdinalIgnoreCase) &&
                !trimmed.StartsWith("hysteria2://", StringComparison.OrdinalIgnoreCase))
            {
                throw new ControlException(ControlErrorKind.UnsupportedImport);
            }

            var node = Node.ImportText(trimmed);
            var suggestedName = ProfileNaming.Suggest(trimmed, null, null, null, node);
            // This is a preview only: nothing is saved. Name and SuggestedName both carry the
            // suggestion.
            return new ControlResponse
            {
                Ok = true,
                Detail = "兼容的 HY2 配置。不会自动保存或连接。",
                SuggestedName = suggestedName,
                Name = suggestedName,
                ProtocolName = "HY2",
                Server = node.Server,
                ServerPort = node.ServerPort
            };
        }
        catch (Exception error)
        {
            return new ControlResponse { Ok = false, Error = SafeMessage(error) };
        }
    }

    /// <summary>
    /// The change runs on a copy, so the loaded library stays unchanged and can be handed to Save
    /// as the expected state. If the change throws, Save is never called.
    /// </summary>
    private ControlResponse Mutate(Action<ProfileLibrary> change)
    {
        var expected = _store.Load(false);
        var library = expected.Copy();
        change(library);
        _store.Save(library, expected);
        return Summary(library);
    }

    /// <summary>
    /// Ids are rendered with ProfileLibrary.Format. SelectedId is null when no profile is selected.
    /// </summary>
    private static ControlResponse Summary(ProfileLibrary library) =>
        new()
        {
            Ok = true,
            Profiles = library.Profiles
                .Select(profile => new ControlProfile(ProfileLibrary.Format(profile.Id), profile.Name))
                .ToList(),
            SelectedId = library.SelectedId is { } selected ? ProfileLibrary.Format(selected) : null,
            NeedsAccess = false
        };

    private ControlResponse Throughput()
    {
        try
        {
            // A null counters result becomes an error response. Exceptions are caught here and not
            // left to Invoke.
            if (_runtime.Counters() is not { } counters)
            {
                return new ControlResponse { Ok = false, Error = "未读到隧道网卡。" };
            }

            return new ControlResponse
            {
                Ok = true,
                Received = counters.Received,
                Sent = counters.Sent
            };
        }
        catch (Exception error)
        {
            return new ControlResponse { Ok = false, Error = SafeMessage(error) };
        }
    }

    /// <summary>
    /// Only the first reported problem is used. The detail joins the runtime's detail and that
    /// problem's message, skipping empty parts: "A" and "B" give "A\nB", and two empty parts give
    /// null. For verify, Ok also requires Verification.Passed to be true, so a missing verification
    /// counts as failure. The start time is kept only in the connected phase.
    /// </summary>
    private ControlResponse Runtime(string command, Node? node = null)
    {
        try
        {
            var result = _runtime.Run(command, node);
            var problem = result.Problems.Count > 0 ? result.Problems[0] : null;
            var detail = string.Join('\n', new[] { result.Detail, problem?.Message }.Where(value => !string.IsNullOrEmpty(value)));
            var verified = result.Verification?.Passed;
            var passed = command != "verify" || verified == true;
            return new ControlResponse
            {
                Ok = result.Ok && passed,
                Error = command == "verify" && !passed ? "联网检查未通过。" : null,
                Phase = result.Phase,
                CanConnect = result.CanConnect,
                Detail = detail.Length == 0 ? null : detail,
                VerificationPassed = verified,
                ProblemCode = problem?.Code,
                ConnectionStartedAt = result.Phase == "connected" ? result.ConnectionStartedAt : null
            };
        }
        catch (Exception error)
        {
            return new ControlResponse { Ok = false, Error = SafeMessage(error) };
        }
    }

    /// <summary>
    /// When the request carries an id, it must parse and equal the current selection, or
    /// SelectionChanged is thrown. Without an id, whatever is selected is used. Load exceptions
    /// propagate to Invoke.
    /// </summary>
    private ControlResponse Connect(ControlRequest request)
    {
        var library = _store.Load(false);
        if (request.Id is { } requestedId &&
            !(Guid.TryParse(requestedId, out var id) && library.Selected?.Id == id))
        {
            throw new ControlException(ControlErrorKind.SelectionChanged);
        }
        if (library.Selected?.Node is not { } node)
            throw new ControlException(ControlErrorKind.NoProfile);

        var inspected = Runtime("inspect");
        // A setup phase triggers one install and one re-inspect. If the phase is still not
        // connectable afterwards, the check below rejects it without further retries.
        if (inspected.Phase == "setup")
        {
            if (!_installer.Install())
                throw new ControlException(ControlErrorKind.InstallFailed);
            inspected = Runtime("inspect");
        }

        // A null CanConnect counts as not allowed.
        if (!inspected.Ok || inspected.CanConnect != true)
        {
            return new ControlResponse
            {
                Ok = false,
                Error = inspected.Detail ?? "当前状态不允许连接。",
                Phase = inspected.Phase,
                CanConnect = inspected.CanConnect,
                Detail = inspected.Detail,
                VerificationPassed = inspected.VerificationPassed
            };
        }

        var response = Runtime("connect", node);
        // Auto-start is switched to its default only after a successful connect.
        if (response.Ok)
            _autoStart.EnableByDefault();
        return WithAutoStart(response);
    }

    private ControlResponse WithAutoStart(ControlResponse response) =>
        response with { AutoStart = _autoStart.Enabled };

    /// <summary>
    /// Returns success without doing anything when auto-start is off. Any load failure is reported
    /// as NoProfile.
    /// </summary>
    private ControlResponse AutoConnect()
    {
        if (!_autoStart.Enabled) return new() { Ok = true, Detail = "开机自动连接未开启。" };
        ProfileLibrary library;
        try { library = _store.Load(false); }
        catch { return new() { Ok = false, Error = new ControlException(ControlErrorKind.NoProfile).Message }; }
        if (library.Selected?.Node is not { } node) return new() { Ok = false, Error = new ControlException(ControlErrorKind.NoProfile).Message };
        // Polls recheck every ten seconds for up to 240 seconds of clock time, which is about 24
        // attempts with the real clock and sleep.
        var deadline = _now() + TimeSpan.FromSeconds(240);
        ControlResponse last = new() { Ok = false, Error = "开机自动连接没有等到可用的网络。" };
        while (_now() < deadline)
        {
            var rechecked = Runtime("recheck");
            // Active phases are returned as they are, without attaching the AutoStart state.
            if (rechecked.Phase is "connected" or "connecting" or "prepared" or "recovering")
                return rechecked;
            // A disconnected phase ends the loop successfully without connecting.
            if (rechecked.Phase == "disconnected")
                return WithAutoStart(new() { Ok = true, Phase = rechecked.Phase, Detail = "已手动断开，不自动重连。" });
            // Connects only when the recheck succeeded, allows a connection, is past setup and
            // reports no problem code. Otherwise the result is kept and the loop waits.
            if (rechecked.Ok && rechecked.CanConnect == true && rechecked.Phase != "setup" && rechecked.ProblemCode is null)
                return WithAutoStart(Runtime("connect", node));
            last = rechecked;
            _sleep(TimeSpan.FromSeconds(10));
        }
        // A last recheck that succeeded but was not connectable becomes a timeout error. A failed
        // recheck is returned as it is. If the deadline passes before the first poll, the initial
        // timeout error is returned.
        return last.Ok ? new() { Ok = false, Error = "开机自动连接没有等到可用的网络。" } : last;
    }

    private static string SafeMessage(Exception error) =>
        error is ControlException or NodeException or ProfileException or ProfileAccessException
            ? error.Message
            : "操作未完成。请重新检查 Hoop Connect 状态。";
}
