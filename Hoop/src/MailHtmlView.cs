/*
 * Shows one HTML mail message in a locked-down WebView2, with a status line laid over it. The
 * message is turned into UTF-8 bytes up front and served from memory as the response to a fixed
 * placeholder address. Every other request is refused and navigation away is cancelled, while user
 * clicks on external links go to the system shell. Initialization starts on the first Loaded event
 * and runs asynchronously. Unloaded sets closed, drops the bytes and disposes the view, and later
 * steps check closed so that nothing runs against a disposed control.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using HoopCore;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Binding=System.Windows.Data.Binding;
using Brushes=System.Windows.Media.Brushes;

namespace Hoop;

public sealed class MailHtmlView:Grid
{
    /// <summary>
    /// The .invalid domain never resolves on a network, so this page exists only through the
    /// WebResourceRequested handler.
    /// </summary>
    const string SourceDocument="https://hoop-native-mail.invalid/message.html";
    readonly WebView2 view;
    readonly TextBlock status;
    // The message bytes served to the view; cleared when the control
    // unloads.
    byte[]? document;
    bool initialized;
    /// <summary>
    /// Once set it stays set, so a control that is unloaded and then loaded again is never
    /// initialized a second time.
    /// </summary>
    bool closed;
    public MailHtmlView(IHoopShell shell,string html)
    {
        view=new()
        {
            CreationProperties=new()
            {
                UserDataFolder=OwnerCookieSource.UserDataFolder
            }
        };
        // Shares the grid cell with the view and covers it until navigation finishes.
        status=PageLayout.Text("正在打开邮件排版…",13,400,"Hoop.Label");
        document=System.Text.Encoding.UTF8.GetBytes(
            HoopMailContent.Document(html));
        Height=420;MinHeight=240;
        Children.Add(view);Children.Add(status);
        Loaded+=async delegate{if(initialized||closed)return;initialized=true;await Initialize(shell);};
        Unloaded+=delegate
        {
            closed=true;
            document=null;
            try{view.Dispose();}
            catch(Exception d)when(d is InvalidOperationException or
                COMException){}
        };
    }
    /// <summary>
    /// Drops any fragment, so in-page anchor jumps such as message.html#top still count as the
    /// source document.
    /// </summary>
    static bool IsSourceDocument(string uri)=>
        uri.Split('#')[0]==SourceDocument;
    async Task Initialize(IHoopShell shell)
    {
        try
        {
            // A null environment is turned into an exception, so it reaches the same fallback
            // status as other start-up failures.
            var environment=await shell.Model.Cookies
                .EnvironmentAsync()??throw new
                InvalidOperationException(
                    "WebView2 运行时不可用。");
            await view.EnsureCoreWebView2Async(environment);
            // The control may have unloaded and disposed the view during the awaits.
            if(closed)return;
            var core=view.CoreWebView2;
            // All settings and handlers are in place before Source is assigned, so the first
            // navigation already runs under them.
            core.Settings.IsScriptEnabled=false;
            core.Settings.AreHostObjectsAllowed=false;
            core.Settings.AreDevToolsEnabled=false;
            core.Settings.AreDefaultContextMenusEnabled=false;
            core.Settings.AreDefaultScriptDialogsEnabled=false;
            core.Settings.IsWebMessageEnabled=false;
            core.Settings.IsStatusBarEnabled=false;
            core.Settings.IsGeneralAutofillEnabled=false;
            core.Settings.IsPasswordAutosaveEnabled=false;
            core.PermissionRequested+=delegate(object? _,
                CoreWebView2PermissionRequestedEventArgs e)
            {
                e.State=CoreWebView2PermissionState.Deny;
            };
            core.DownloadStarting+=delegate(object? _,
                CoreWebView2DownloadStartingEventArgs e)
            {
                e.Cancel=true;
            };
            core.NavigationStarting+=delegate(object? _,
                CoreWebView2NavigationStartingEventArgs e)
            {
                // Any navigation other than to the source document, including redirects, is
                // cancelled. Only user-initiated, non-redirected links that IsExternalLink accepts
                // are handed on.
                if(IsSourceDocument(e.Uri)&&
                    !e.IsRedirected)return;
                e.Cancel=true;
                if(e.IsUserInitiated&&!e.IsRedirected&&
                    HoopWebNavigation.IsExternalLink(e.Uri))
                    SystemShell.Open(e.Uri);
            };
            core.NewWindowRequested+=delegate(object? _,
                CoreWebView2NewWindowRequestedEventArgs e)
            {
                // Popups never open inside the view; user-initiated
                // external links go to the default browser.
                e.Handled=true;
                if(e.IsUserInitiated&&
                    HoopWebNavigation.IsExternalLink(e.Uri))
                    SystemShell.Open(e.Uri);
            };
            // Sends every request, of every resource kind, through the handler below.
            core.AddWebResourceRequestedFilter("*",
                CoreWebView2WebResourceContext.All);
            core.WebResourceRequested+=delegate(object? _,
                CoreWebView2WebResourceRequestedEventArgs e)
            {
                // Only a GET for the top-level document at the exact address gets the bytes.
                // Images, styles, frames and anything requested after unload get an empty 403.
                var allowed=!closed&&document is not null&&
                    e.ResourceContext==CoreWebView2WebResourceContext
                        .Document&&
                    e.Request.Method=="GET"&&
                    e.Request.Uri==SourceDocument;
                // Each response gets its own stream over the same bytes. The policy header also
                // sandboxes the page and blocks scripts, fonts, frames and network fetches,
                // allowing only inline styles and data: images.
                e.Response=environment.CreateWebResourceResponse(
                    new MemoryStream(allowed?document!:Array.Empty<byte>()),
                    allowed?200:403,
                    allowed?"OK":"Blocked",
                    "Content-Type: text/html; charset=utf-8\r\n"+
                    "Cache-Control: no-store\r\n"+
                    "Referrer-Policy: no-referrer\r\n"+
                    "Content-Security-Policy: sandbox "+
                    "allow-same-origin; default-src "+
                    "'none'; script-src 'none'; style-src "+
                    "'unsafe-inline'; img-src data:; font-src "+
                    "'none'; connect-src 'none'; frame-src "+
                    "'none'; object-src 'none'; media-src "+
                    "'none'; base-uri 'none'; form-action "+
                    "'none'");
            };
            core.NavigationCompleted+=delegate(object? _,
                CoreWebView2NavigationCompletedEventArgs e)
            {
                status.Text=e.IsSuccess?"":"排版未能打开，可以继续阅读纯文字。";
                // On success the empty status stops taking clicks, so the view beneath it receives
                // them; on failure it keeps showing the fallback text.
                status.IsHitTestVisible=!e.IsSuccess;
            };
            view.Source=new Uri(SourceDocument);
        }
        catch(Exception e) when(e is InvalidOperationException or
            COMException or IOException)
        {
            // A failure after unload leaves the status unchanged.
            if(!closed)status.Text="排版未能打开，可以继续阅读纯文字。";
        }
    }
}
