/*
 * Gives a hosted web page a fixed set of host features and answers its requests for them.
 * Bootstrap produces a script that serializes the version, origin, device and capability data. It
 * publishes them as a frozen, read-only window.hoopShell object whose postMessage forwards to the
 * WebView bridge. DispatchAsync matches each request's capability and method, checks its
 * arguments, and calls the host delegates in DispatchContext. It replies with an anonymous object
 * carrying the request id, ok, and either data or an error code and message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using HoopCore;
namespace Hoop;
public static class SharedPageShell
{
    /// <summary>
    /// The capability-to-methods map sent to the page; DispatchAsync tests the names itself rather
    /// than looking them up here.
    /// </summary>
    public static IReadOnlyDictionary<string,string[]> Capabilities { get; } = new Dictionary<string,string[]>{["host.info"]=["get"],["window"]=["state","minimize","maximize","restore","close","fullscreen"],["menu"]=["state"],["session"]=["logout"],["theme"]=["set"]};
    /// <summary>
    /// Host actions supplied by the caller; when ClientDevice is null, host.info reports
    /// clientDevice as null.
    /// </summary>
    public sealed record DispatchContext(string HoopAddress,bool Online,Func<object> WindowState,Action<string,JsonElement?> WindowAction,Func<Task<bool>> Logout,Action<string> Theme,Func<SharedClientDeviceInfo?>? ClientDevice=null);
    public static string Bootstrap(string origin,string appVersion,SharedClientDeviceInfo? clientDevice=null){
        var info=JsonSerializer.Serialize(new{protocol=1,appVersion,platform="windows",origin,clientDevice,capabilities=Capabilities});
        // Doubled braces are literal JavaScript braces; the script stops in frames and on other
        // origins, and the non-configurable property cannot be redefined.
        return $@"(() => {{
  const info = {info};
  if (window.top !== window || location.origin !== info.origin) return;
  const caps = Object.fromEntries(Object.entries(info.capabilities).map(([key, methods]) => [key, Object.freeze([...methods])]));
  const shell = {{ protocol: info.protocol, appVersion: info.appVersion, platform: info.platform, clientDevice: info.clientDevice ? Object.freeze({{ ...info.clientDevice }}) : null, capabilities: caps,
    postMessage: object => window.chrome.webview.postMessage(object) }};
  Object.freeze(shell.capabilities); Object.freeze(shell);
  Object.defineProperty(window, 'hoopShell', {{ value: shell, enumerable: false, configurable: false, writable: false }});
}})();";
    }
    public static async Task<object> DispatchAsync(HoopShellRequest request,DispatchContext context){
        var id=request.Id;
        // appVersion comes from Program.Version() here, not from the value given to Bootstrap.
        if(request.Capability=="host.info" && request.Method=="get") return NoArgs(request.Args)?new{id,ok=true,data=new{platform="windows",appVersion=Program.Version(),hoopAddress=context.HoopAddress,online=context.Online,clientDevice=context.ClientDevice?.Invoke()}} :Error(id,"invalid_args","设备信息不接受参数。");
        if(request.Capability=="window"){
            if(request.Method=="state") return NoArgs(request.Args)?new{id,ok=true,data=context.WindowState()} :Error(id,"invalid_args","窗口状态不接受参数。");
            if(request.Method is "minimize" or "maximize" or "restore" or "close"){
                if(!NoArgs(request.Args))return Error(id,"invalid_args","窗口操作不接受参数。");
                // Args is either null or an empty object at this point.
                context.WindowAction(request.Method,request.Args);return new{id,ok=true,data=new{}};
            }
            if(request.Method=="fullscreen"){
                // Exactly one boolean property named enabled: {"enabled":true} passes, while
                // {"enabled":true,"x":1} fails the count check.
                if(request.Args is{ValueKind:JsonValueKind.Object}a && a.EnumerateObject().Count()==1 && a.TryGetProperty("enabled",out var f)&&f.ValueKind is JsonValueKind.True or JsonValueKind.False){context.WindowAction(request.Method,a);return new{id,ok=true,data=new{}};}
                return Error(id,"invalid_args","窗口全屏参数无效。");
            }
        }
        if(request.Capability=="session" && request.Method=="logout"){
            if(!NoArgs(request.Args))return Error(id,"invalid_args","退出登录不接受参数。");
            // Resumes on the captured context; a false result becomes logout_failed.
            return await context.Logout().ConfigureAwait(true)?new{id,ok=true,data=new{loggedOut=true}} :Error(id,"logout_failed","退出登录未完成。");
        }
        if(request.Capability=="menu" && request.Method=="state") return NoArgs(request.Args)?new{id,ok=true,data=new{commands=new[]{"new-conversation","focus-composer","stop","reload"}}} :Error(id,"invalid_args","菜单状态不接受参数。");
        if(request.Capability=="theme" && request.Method=="set"){
            // Exactly one property, theme, holding one of the listed names.
            if(request.Args is{ValueKind:JsonValueKind.Object}a && a.EnumerateObject().Count()==1 && a.TryGetProperty("theme",out var t) && t.ValueKind==JsonValueKind.String && t.GetString() is "auto" or "white" or "yellow" or "black" or "yellow-soft" or "yellow-cream" or "yellow-glass"){context.Theme(t.GetString()!);return new{id,ok=true,data=new{}};}
            return Error(id,"invalid_args","主题参数无效。");
        }
        // Unknown capabilities and unknown methods of a known capability both end here.
        return Error(id,"capability_unsupported","这个 App 版本太旧，暂不支持这个系统能力。");
    }
    /// <summary>
    /// Any other value, such as [] or a JSON literal, counts as arguments.
    /// </summary>
    private static bool NoArgs(JsonElement? args)=>args is null || (args.Value.ValueKind==JsonValueKind.Object && !args.Value.EnumerateObject().Any());
    private static object Error(string id,string code,string message)=>new{id,ok=false,error=new{code,message}};
}
