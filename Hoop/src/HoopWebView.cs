using Microsoft.Web.WebView2.Core;
using System.Windows.Interop;

namespace Hoop;

/// <summary>The app's own services that run a private WebView2 page; the value names it to the user.</summary>
public static class HoopWorkspaceServices
{
    public const string Picture = "图片转换";
}

public static class HoopWebView
{
    /// <summary>
    /// Throws before any browser exists when the shell cannot host a WebView2 page for the service:
    /// in a preview, without the WebView2 runtime, or before its window has a handle.
    /// </summary>
    public static void Ready(IHoopShell shell, string service)
    {
        if (shell.Preview) throw new HoopCore.HoopConnectionException(service + "在预览中不可用。");
        try { CoreWebView2Environment.GetAvailableBrowserVersionString(); }
        catch (WebView2RuntimeNotFoundException)
        {
            throw new HoopCore.HoopConnectionException("这台电脑还没有 WebView2 运行时，无法使用" + service + "。请先安装 Microsoft Edge WebView2 运行时。");
        }
        if (new WindowInteropHelper(shell.Host).Handle == IntPtr.Zero)
            throw new HoopCore.HoopConnectionException(service + "需要在 Hoop 窗口打开后使用。");
    }
}
