/*
 * Hosts a WebView2 page for one owner address inside a two-row WPF grid and connects it to the
 * native window around it. Nothing web-related is built in the constructor: the first Loaded event
 * calls StartAsync, which gets an environment from the cookie source, wires up the core through
 * ConfigureAsync and then navigates to the start page. Page scripts send web messages that
 * ReceiveShellMessage checks, dispatches and answers by raising a 'hoop-shell-message' DOM event.
 * The same event carries shell info and menu actions. The starting and disposed flags gate
 * restarts and late callbacks, and Reload and Dispose release the core to the cookie source before
 * disposing the view.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Shell;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using HoopCore;

namespace Hoop;

public sealed class WebWorkspace: IDisposable
{
	readonly HoopCore.HoopAddress address;
	readonly HoopRemoteModel model;
	readonly OwnerCookieSource cookies;
	readonly Window owner;
	readonly Action<Uri> importNetwork;
	readonly TextBlock status, failure;
	/// <summary>
	/// Null until StartAsync creates it, and set back to null by Reload.
	/// </summary>
	WebView2? view;
	/// <summary>
	/// starting stops StartAsync runs from overlapping and makes Reload a no-op while one is
	/// running; disposed turns later events and callbacks into no-ops.
	/// </summary>
	bool starting, disposed;
	/// <summary>
	/// Non-null only while fullscreen is active; it holds the window state to restore, and the
	/// three fields below hold the style, resize mode and chrome saved at the same moment.
	/// </summary>
	WindowState? beforeFullscreen;
	WindowStyle previousStyle;
	ResizeMode previousResizeMode;
	WindowChrome? previousChrome;
	public string Origin => address.Origin;
	public FrameworkElement Element => root;
	readonly Grid root=new(), surface=new();
	/// <summary>
	/// Popup windows opened for owner content, tracked so Dispose can close them; each one removes
	/// itself when it closes.
	/// </summary>
	readonly HashSet<Window> popups=new();
	/// <summary>
	/// Text shown after the host in the status line; when it is empty, only the host is shown after
	/// a successful navigation.
	/// </summary>
	string localStatus="";
	public void NavigateShared(string path)
	{
		// Only exact ordinal matches from the fixed list are accepted, so "/mail" navigates but
		// "/mail/" or "/Mail" is ignored. The call also does nothing before the core exists or
		// after disposal.
		if(disposed||view?.CoreWebView2 is not {} c||!new[]{"/","/mail","/talk","/phone","/files","/calendar","/memory","/study","/previews","/browser","/vpn","/finance","/settings","/bots","/terminal/"}.Contains(path,StringComparer.Ordinal))return;
		c.Navigate(address.Origin+path);
	}
	public void SendMenuAction(string action)=>BroadcastMenuAction(action);
	public WebWorkspace(HoopCore.HoopAddress address, HoopRemoteModel model, OwnerCookieSource cookies, Window owner, Action<HoopPage> native, Action changeHoop,Action<Uri> importNetwork)
	{this.address=address;this.model=model;this.cookies=cookies;this.owner=owner;this.importNetwork=importNetwork;
		// Row 0 is the 36-pixel toolbar; SetFullscreen sets it to 0 and back to 36, so keep those
		// values in step.
		root.RowDefinitions.Add(new RowDefinition{Height=new GridLength(36)});root.RowDefinitions.Add(new RowDefinition{Height=new GridLength(1,GridUnitType.Star)});
		// The menu docks right and the status text, added last, fills the space that is left
		// because LastChildFill is true.
		var toolbar=new DockPanel{LastChildFill=true,Margin=new Thickness(12,0,140,0)};
		// Makes the menu accept clicks even though it sits inside the window chrome's caption
		// area.
		var menu=new Menu{Background=Brushes.Transparent};WindowChrome.SetIsHitTestVisibleInChrome(menu,true);
		var utilities=new MenuItem{Header="本机工具"};
		Item("网络连接",()=>native(HoopPage.Network),utilities);Item("本机应用与 Terminal",()=>native(HoopPage.Apps),utilities);
		Item("本机草稿",()=>native(HoopPage.Drafts),utilities);Item("本机设置",()=>native(HoopPage.Settings),utilities);
		Item("新对话",()=>BroadcastMenuAction("new-conversation"),utilities);Item("聚焦输入框",()=>BroadcastMenuAction("focus-composer"),utilities);Item("停止",()=>BroadcastMenuAction("stop"),utilities);
		utilities.Items.Add(new Separator());Item("重新加载页面",Reload,utilities);Item("在浏览器中打开",()=>SystemShell.Open(CurrentPage()),utilities);Item("更换 Hoop",changeHoop,utilities);
		menu.Items.Add(utilities);DockPanel.SetDock(menu,Dock.Right);toolbar.Children.Add(menu);
		status=PageLayout.Text("正在打开你的 Hoop…",12,400,"Hoop.Secondary");status.VerticalAlignment=VerticalAlignment.Center;status.TextTrimming=TextTrimming.CharacterEllipsis;
		toolbar.Children.Add(status);root.Children.Add(toolbar);
		var caption=WindowCaption.Create(owner);root.Children.Add(caption);
		failure=PageLayout.Text("",16,400,"Hoop.Secondary");failure.TextWrapping=TextWrapping.Wrap;failure.Margin=new Thickness(48);failure.HorizontalAlignment=HorizontalAlignment.Center;failure.VerticalAlignment=VerticalAlignment.Center;
		// The failure text is added to the surface before any WebView, so a view added later
		// covers it until Fail collapses that view.
		surface.Children.Add(failure);Grid.SetRow(surface,1);root.Children.Add(surface);
		// Loaded can fire more than once; the view null check keeps a second Loaded from starting
		// another view.
		root.Loaded+=async(_,_)=>{if(view is null)await StartAsync();};
	}
	async Task StartAsync(){if(starting||disposed)return;starting=true;
		try{
			var environment=await cookies.EnvironmentAsync();
			// A null environment shows the failure text without creating any view.
			if(environment is null){Fail("WebView2 未能启动。可在本机工具中使用原生功能，修复 WebView2 后选择“重新加载页面”。");return;}
			// view is assigned before the await so Reload and Dispose can still release it if
			// initialization fails.
			var next=new WebView2();view=next;surface.Children.Add(next);await next.EnsureCoreWebView2Async(environment);
			// disposed is checked again because Dispose may run during the await. The core is
			// configured before it is adopted and before navigation, so the bootstrap script and
			// filters apply to the first document.
			if(disposed)return;await ConfigureAsync(next.CoreWebView2);next.PreviewKeyDown+=OnKeyDown;cookies.Adopt(next.CoreWebView2);
			next.CoreWebView2.NavigationCompleted+=async(_,e)=>{if(disposed)return;
				// A success clears the failure text and shows the view again, since Fail may have
				// collapsed it. It then rebuilds the status, sends shell info and refreshes
				// cookies. A cancellation, such as one caused by the NavigationStarting filter, is
				// not treated as a failure.
				if(e.IsSuccess){failure.Text="";next.Visibility=Visibility.Visible;status.Text=address.Host+(localStatus.Length==0?"":" · "+localStatus);BroadcastShellInfo(next.CoreWebView2);await cookies.RefreshAsync();}
				else if(e.WebErrorStatus!=CoreWebView2WebErrorStatus.OperationCanceled)Fail("暂时无法打开你的 Hoop。请检查网络，然后在本机工具中选择“重新加载页面”。");
			};
			// Only browser or renderer exits and an unresponsive renderer show the failure text;
			// other process failures are ignored.
			next.CoreWebView2.ProcessFailed+=(_,e)=>{if(e.ProcessFailedKind is CoreWebView2ProcessFailedKind.BrowserProcessExited or CoreWebView2ProcessFailedKind.RenderProcessExited or CoreWebView2ProcessFailedKind.RenderProcessUnresponsive)Fail("页面进程已中断。可重新加载页面；进行中的任务仍由 Hoop 和 Terminal 保持。");};
			next.CoreWebView2.Navigate(HoopCore.HoopWebNavigation.StartPage(address));
		}catch(Exception exception)when(exception is WebView2RuntimeNotFoundException or InvalidOperationException or IOException or UnauthorizedAccessException or COMException or ArgumentException)
		{Fail("页面未能启动。可使用本机工具，或选择“重新加载页面”重试。");}
		finally{starting=false;}
	}
	/// <summary>
	/// With popup set to true, the message bridge, bootstrap script and fullscreen handler are
	/// skipped. Popups still get the navigation filter, new-window, permission and download
	/// handlers.
	/// </summary>
	async Task ConfigureAsync(CoreWebView2 core,bool popup=false)
	{core.Settings.AreHostObjectsAllowed=false;core.Settings.IsWebMessageEnabled=true;if(!popup){core.WebMessageReceived+=(_,e)=>ReceiveShellMessage(core,e);await core.AddScriptToExecuteOnDocumentCreatedAsync(SharedPageShell.Bootstrap(address.Origin,Program.Version(),HoopCore.SharedClientDevice.Read(LocalHost.Home)));}
		// Owner pages, owner blob URLs and, in popups, about:blank load normally; everything else
		// is cancelled. After cancelling, a user-initiated network-import link goes to
		// importNetwork, a user-initiated external link opens in the system shell, and any other
		// case only updates the status.
		core.NavigationStarting+=(_,e)=>{if(OwnerContent(e.Uri)||(popup&&e.Uri=="about:blank"))return;e.Cancel=true;if(e.IsUserInitiated&&TryNetworkImport(e.Uri))return;if(e.IsUserInitiated&&HoopCore.HoopWebNavigation.IsExternalLink(e.Uri))SystemShell.Open(e.Uri);else status.Text="已保留当前 Hoop 页面；外部地址请从链接打开。";};
		core.NewWindowRequested+=OnNewWindow;
		if(!popup)core.ContainsFullScreenElementChanged+=(_,_)=>SetFullscreen(core.ContainsFullScreenElement);
		core.PermissionRequested+=(_,e)=>{
			// Deny is set first so every early return denies, and the choice is not saved in the
			// profile, so the prompt comes back on each request.
			e.Handled=true;e.SavesInProfile=false;e.State=CoreWebView2PermissionState.Deny;
			if(!HoopCore.HoopWebNavigation.IsOwnerPage(address,e.Uri))return;
			var label=e.PermissionKind switch{CoreWebView2PermissionKind.Microphone=>"使用麦克风",CoreWebView2PermissionKind.Camera=>"使用摄像头",CoreWebView2PermissionKind.ClipboardRead=>"读取剪贴板",CoreWebView2PermissionKind.Geolocation=>"访问位置",CoreWebView2PermissionKind.Notifications=>"显示通知",_=>null};
			// Permission kinds not in the list fall back to WebView2's default handling instead of
			// a denial.
			if(label is null){e.State=CoreWebView2PermissionState.Default;return;}
			if(MessageBox.Show(owner,$"允许你的 Hoop（{address.Host}）本次{label}？","Hoop",MessageBoxButton.YesNo,MessageBoxImage.Question)==MessageBoxResult.Yes)e.State=CoreWebView2PermissionState.Allow;};
		// The save dialog starts in the last used folder (or Downloads) and creates it first.
		// Dismissing the dialog cancels the download, the chosen folder is remembered, and the
		// status line follows the download's state changes.
		core.DownloadStarting+=(_,e)=>{e.Handled=true;try{var folder=HoopSettings.Text("hoop.download.folder")??HoopPaths.Downloads;Directory.CreateDirectory(folder);var dialog=new Microsoft.Win32.SaveFileDialog{Title="保存 Hoop 文件",FileName=Path.GetFileName(e.ResultFilePath),InitialDirectory=folder,OverwritePrompt=true};if(dialog.ShowDialog(owner)!=true){e.Cancel=true;return;}e.ResultFilePath=dialog.FileName;HoopSettings.SetText("hoop.download.folder",Path.GetDirectoryName(dialog.FileName)??folder);var download=e.DownloadOperation;download.StateChanged+=(_,_)=>status.Text=download.State==CoreWebView2DownloadState.Completed?"文件已保存":download.State==CoreWebView2DownloadState.Interrupted?"下载未完成，可重新下载":"正在下载…";}catch(Exception exception)when(exception is IOException or UnauthorizedAccessException or ArgumentException or COMException or System.ComponentModel.Win32Exception or InvalidOperationException){e.Cancel=true;status.Text="保存位置不可用，请在本机设置中检查磁盘。";}};
	}
	bool OwnerContent(string candidate)=>HoopCore.HoopWebNavigation.IsOwnerPage(address,candidate)||(candidate.StartsWith("blob:",StringComparison.Ordinal)&&HoopCore.HoopWebNavigation.IsOwnerPage(address,candidate[5..]));
	async void OnNewWindow(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
	{
		// about:blank counts as owner content when the opener's current page is an owner page, as
		// happens with a script-driven window.open().
		e.Handled=true;bool ownerChild=e.Uri=="about:blank"&&sender is CoreWebView2 parent&&OwnerContent(parent.Source);
		if(!OwnerContent(e.Uri)&&!ownerChild){if(e.IsUserInitiated&&TryNetworkImport(e.Uri))return;if(e.IsUserInitiated&&HoopCore.HoopWebNavigation.IsExternalLink(e.Uri))SystemShell.Open(e.Uri);return;}
		// The deferral keeps WebView2 waiting until NewWindow is set or the handler ends.
		var deferral=e.GetDeferral();
		try{
			var popupView=new WebView2();var popup=new Window{Title="Hoop",Width=1000,Height=740,Owner=owner,Content=popupView};
			try
			{
				var environment=await cookies.EnvironmentAsync();if(environment is null||disposed)return;
				// Cleanup is attached before Show so the view is disposed and unregistered
				// whenever the window closes.
				popups.Add(popup);popup.Closed+=(_,_)=>{popupView.Dispose();popups.Remove(popup);};
				popup.Show();await popupView.EnsureCoreWebView2Async(environment);
				await ConfigureAsync(popupView.CoreWebView2,true);
				popupView.CoreWebView2.WindowCloseRequested+=(_,_)=>popup.Close();
				// Handing over the new core makes WebView2 load the requested content in the
				// popup.
				e.NewWindow=popupView.CoreWebView2;
			}
			catch(Exception exception)when(exception is InvalidOperationException or COMException or IOException)
			{popup.Close();status.Text="页面未能打开，请重试。";}
		}
		finally{deferral?.Dispose();}
	}
	async void ReceiveShellMessage(CoreWebView2 core,CoreWebView2WebMessageReceivedEventArgs e)
	{
		// Messages longer than 32*1024 characters, messages whose sender or current page is not an
		// owner page, and messages that fail to parse are dropped without a reply.
		if(disposed||e.WebMessageAsJson.Length>32*1024||!HoopCore.HoopWebNavigation.IsOwnerPage(address,e.Source)||!HoopCore.HoopWebNavigation.IsOwnerPage(address,core.Source)||!HoopCore.HoopShellProtocol.TryParse(e.WebMessageAsJson,out var request)||request is null)return;
		object response;
		try{response=await DispatchShellAsync(request);}
		catch(Exception exception)when(exception is InvalidOperationException or ArgumentException){response=new{id=request.Id,ok=false,error=new{code="native_error",message="Windows 外壳暂时无法完成这个操作。"}};}
		string json=JsonSerializer.Serialize(response);
		// The serialized JSON is spliced in directly as a JavaScript object literal for the
		// event's detail.
		await core.ExecuteScriptAsync("window.dispatchEvent(new CustomEvent('hoop-shell-message', { detail: "+json+" }));");
	}
	void BroadcastShellInfo(CoreWebView2 core)
	{
		string json=JsonSerializer.Serialize(new{type="shell.info",version=1,shellVersion=Program.Version(),platform="windows",web=new{origin=address.Origin,online=ModelOnline(),device=HoopCore.SharedClientDevice.Read(LocalHost.Home)}});
		core.ExecuteScriptAsync("window.dispatchEvent(new CustomEvent('hoop-shell-message', { detail: "+json+" }));");
	}
	/// <summary>
	/// Menu actions are sent only while the main view shows an owner page.
	/// </summary>
	void BroadcastMenuAction(string action){if(view?.CoreWebView2 is not {} c||!HoopCore.HoopWebNavigation.IsOwnerPage(address,c.Source))return;
		string json=JsonSerializer.Serialize(new{type="menu.action",action});
		c.ExecuteScriptAsync("window.dispatchEvent(new CustomEvent('hoop-shell-message', { detail: "+json+" }));");}
	Task<object?> DispatchShellAsync(HoopShellRequest request)=>SharedPageShell.DispatchAsync(request,new(address.Origin,ModelOnline(),()=>CurrentPage(),(method,args)=>HandleNative(method,args),ClearSiteStateAsync,value=>HoopAppearance.SharedTheme(value),()=>HoopCore.SharedClientDevice.Read(LocalHost.Home)));
	/// <summary>
	/// The model counts as online only when it is signed in and has an API object.
	/// </summary>
	bool ModelOnline()=>model.SignedIn&&model.Api is not null;
	public async Task PasteImageAsync(){if(view?.CoreWebView2 is not {} c||!HoopCore.HoopWebNavigation.IsOwnerPage(address,c.Source))return;
		try{
			if(!Clipboard.ContainsImage()||Clipboard.GetImage() is not {} image){status.Text="剪贴板中没有图片";return;}
			var encoder=new System.Windows.Media.Imaging.PngBitmapEncoder();encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(image));
			// The base64 text is JSON-serialized so it lands in the script as a quoted JavaScript
			// string.
			using var stream=new MemoryStream();encoder.Save(stream);var encoded=JsonSerializer.Serialize(Convert.ToBase64String(stream.ToArray()));
			var script="(() => { const el=document.activeElement; if(!el || !(el.matches('textarea,input') || el.isContentEditable)) return false; const bytes=Uint8Array.from(atob("+encoded+"), c=>c.charCodeAt(0)); const dt=new DataTransfer(); dt.items.add(new File([bytes], 'clipboard.png', {type:'image/png'})); el.dispatchEvent(new ClipboardEvent('paste',{clipboardData:dt,bubbles:true,cancelable:true})); return true; })()";
			// ExecuteScriptAsync returns the result as JSON, so a true return arrives as the text
			// "true". False means no text field or editable element had focus.
			var inserted=await c.ExecuteScriptAsync(script);status.Text=inserted=="true"?"图片已粘贴":"请先点击输入框，再按 Alt+V 粘贴图片";
		}catch(Exception exception)when(exception is COMException or InvalidOperationException or IOException){status.Text="图片暂时无法粘贴，请再按一次 Alt+V";}
	}
	/// <summary>
	/// While Alt is held, WPF reports Key.System and puts the real key in SystemKey, so both are
	/// checked for V.
	/// </summary>
	async void OnKeyDown(object sender,KeyEventArgs e){if((e.Key==Key.System?e.SystemKey:e.Key)!=Key.V||Keyboard.Modifiers!=ModifierKeys.Alt)return;e.Handled=true;await PasteImageAsync();}
	/// <summary>
	/// Falls back to the start page when there is no core yet or the current page is not an owner
	/// page.
	/// </summary>
	string CurrentPage()=>view?.CoreWebView2 is {Source:{} source}&&HoopCore.HoopWebNavigation.IsOwnerPage(address,source)?source:HoopCore.HoopWebNavigation.StartPage(address);
	public void LocalStatus(string value){if(disposed)return;localStatus=value;status.Text=address.Host+" · "+value;status.ToolTip=value;}
	bool TryNetworkImport(string candidate){
		if(!HoopCore.HoopWebNavigation.IsNetworkImport(candidate))return false;
		importNetwork(new Uri(candidate));
		return true;
	}
	void SetFullscreen(bool fullscreen){
		// Repeated calls to enter fullscreen are ignored because the saved state is taken only
		// once. The window is set to Normal before the chrome and style change and is maximized
		// afterwards.
		if(fullscreen&&beforeFullscreen is null){
			beforeFullscreen=owner.WindowState;previousStyle=owner.WindowStyle;previousResizeMode=owner.ResizeMode;previousChrome=WindowChrome.GetWindowChrome(owner);
			owner.WindowState=WindowState.Normal;WindowChrome.SetWindowChrome(owner,null);owner.WindowStyle=WindowStyle.None;owner.ResizeMode=ResizeMode.NoResize;root.RowDefinitions[0].Height=new GridLength(0);
			owner.WindowState=WindowState.Maximized;
		}else if(!fullscreen&&beforeFullscreen is {} previous){
			// Restores the style, resize mode, chrome and toolbar height, then the saved window
			// state, and clears the marker.
			owner.WindowState=WindowState.Normal;owner.WindowStyle=previousStyle;owner.ResizeMode=previousResizeMode;WindowChrome.SetWindowChrome(owner,previousChrome);root.RowDefinitions[0].Height=new GridLength(36);owner.WindowState=previous;beforeFullscreen=null;
		}
	}
	/// <summary>
	/// The view is only hidden, not disposed, so Reload can still release and replace it.
	/// </summary>
	void Fail(string message){if(disposed)return;status.Text="页面需要恢复";failure.Text=message;if(view is not null)view.Visibility=Visibility.Collapsed;}
	/// <summary>
	/// Reload leaves fullscreen, releases the core to the cookie source, disposes the view and
	/// starts again without awaiting.
	/// </summary>
	public void Reload(){if(starting||disposed)return;SetFullscreen(false);if(view is not null){surface.Children.Remove(view);cookies.Release(view.CoreWebView2);view.Dispose();view=null;}failure.Text="";_=StartAsync();}
	/// <summary>
	/// The popups are copied to an array because each popup's Closed handler removes it from the
	/// set during the loop.
	/// </summary>
	public void Dispose(){if(disposed)return;SetFullscreen(false);disposed=true;foreach(var popup in popups.ToArray())popup.Close();if(view is not null){cookies.Release(view.CoreWebView2);view.Dispose();}}
	static void Item(string label,Action action,MenuItem menu){var item=new MenuItem{Header=label};item.Click+=(_,_)=>action();menu.Items.Add(item);}
	/// <summary>
	/// Method names not listed here are ignored.
	/// </summary>
	void HandleNative(string method,JsonElement? args){switch(method){
		case"minimize":owner.WindowState=WindowState.Minimized;break;case"maximize":owner.WindowState=WindowState.Maximized;break;case"restore":owner.WindowState=WindowState.Normal;break;
		// Fullscreen turns on only when args is an object whose "enabled" property is exactly JSON
		// true; anything else turns it off.
		case"fullscreen":SetFullscreen(args is JsonElement value&&value.ValueKind==JsonValueKind.Object&&value.TryGetProperty("enabled",out var enabled)&&enabled.ValueKind==JsonValueKind.True);break;
		// Closing is queued at Background priority so the current message handling finishes before
		// the window closes.
		case"close":owner.Dispatcher.BeginInvoke(new Action(owner.Close),System.Windows.Threading.DispatcherPriority.Background);break;
	}}
	/// <summary>
	/// Clears the session state the cookie source keeps for this host.
	/// </summary>
	Task<bool> ClearSiteStateAsync()=>cookies.ClearSessionAsync(address.Host);
}
