/*
 * Runs a fixed set of network commands through a bundled helper program, sending a JSON payload on
 * stdin and reading a typed reply from stdout, and reports every failure as a NetworkException
 * with a kind. NetworkClient allows one call at a time per instance and caps both request and
 * reply size. Its default transport starts the helper process, and another transport can be
 * injected instead. OwnerCookieSource keeps a locked snapshot of session cookies read from a
 * WebView2 cookie manager, taken from an adopted login view or from a hidden controller it creates
 * on demand. OwnerLogin hosts the login page, confines navigation to the configured https host and
 * port, and refreshes that snapshot and raises its change callback after navigations and
 * Set-Cookie responses.
 */
using HoopCore;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
namespace Hoop;
/// <summary>Stable user-facing classes for every failed network operation.</summary>
public sealed class NetworkException:Exception
{
	public NetworkErrorKind Kind{get;}
	public NetworkException(NetworkErrorKind kind):base(Describe(kind))=>Kind=kind;
	/// <summary>
	/// Any kind not listed here, including InvalidReply, falls to the closing catch-all message.
	/// </summary>
	public static string Describe(NetworkErrorKind kind)=>kind switch
	{
		NetworkErrorKind.Unsupported=>"不支持这项网络操作。",
		NetworkErrorKind.Busy=>"正在处理上一次操作，请稍候。",
		NetworkErrorKind.TooLarge=>"配置文件过大，请选择小于 2 MB 的文件。",
		NetworkErrorKind.Missing=>"网络组件未安装，请重新安装 Hoop。",
		_=>"暂时无法确认网络操作结果，请刷新状态后再决定。"
	};
}
/// <summary>Command/runner boundary. Callers cannot choose an executable; the bundled fixed program is used.</summary>
public sealed class NetworkClient
{
	/// <summary>
	/// The same byte cap applies to the serialized request and to the reply. The reply is checked
	/// while stdout accumulates and again in RunAsync, which also covers injected transports.
	/// </summary>
	private const int Limit=2_000_000;
	/// <summary>
	/// This is an ordinal allow-list, so case matters. RunAsync rejects other names before the busy
	/// gate, so an unsupported command never marks the client busy.
	/// </summary>
	public static readonly IReadOnlySet<string> Commands=new HashSet<string>(StringComparer.Ordinal)
	{"inspect","diagnose","auto-start","set-auto-start","auto-connect","profiles","authorize","preview-import","select","import","edit","rename","remove","connect","disconnect","verify","throughput"};
	/// <summary>
	/// The transport receives the command, the UTF-8 JSON request bytes and a deadline token, and
	/// returns the raw reply bytes.
	/// </summary>
	private readonly Func<string,byte[],CancellationToken,Task<byte[]>> transport;
	/// <summary>
	/// Holds 0 when idle and 1 while a RunAsync call on this instance is in flight.
	/// </summary>
	private int pending;
	public NetworkClient(Func<string,byte[],CancellationToken,Task<byte[]>>? transport=null)
		=>this.transport=transport??ExecuteAsync;
	public static string ExecutablePath=>Path.Combine(AppContext.BaseDirectory,"Connect","hoop-connect.exe");
	public async Task<HoopNetworkReply> RunAsync(string command,IReadOnlyDictionary<string,string>? payload=null)
	{
		if(!Commands.Contains(command))throw new NetworkException(NetworkErrorKind.Unsupported);
		// CompareExchange flips pending from 0 to 1 atomically, so a concurrent second call fails
		// with Busy instead of waiting. The finally resets it after every outcome, including the
		// TooLarge and InvalidReply throws.
		if(Interlocked.CompareExchange(ref pending,1,0)!=0)throw new NetworkException(NetworkErrorKind.Busy);
		try
		{
			// A null payload serializes as an empty JSON object, so the helper always receives an
			// object.
			var input=Encoding.UTF8.GetBytes(JsonSerializer.Serialize(payload??new Dictionary<string,string>()));
			if(input.Length>Limit)throw new NetworkException(NetworkErrorKind.TooLarge);
			// The connect command gets six minutes and every other command gets three. Disposing
			// the token source when the call returns also stops its timer.
			var timeout=command=="connect"?TimeSpan.FromMinutes(6):TimeSpan.FromMinutes(3);
			using var deadline=new CancellationTokenSource(timeout);
			var output=await transport(command,input,deadline.Token).ConfigureAwait(true);
			// An empty reply counts as invalid. So does a reply that Decode cannot turn into a
			// HoopNetworkReply, signalled by null.
			if(output.Length==0||output.Length>Limit)throw new NetworkException(NetworkErrorKind.InvalidReply);
			return HoopNetworkReply.Decode(output)??throw new NetworkException(NetworkErrorKind.InvalidReply);
		}
		finally{Interlocked.Exchange(ref pending,0);}
	}
	private static async Task<byte[]> ExecuteAsync(string command,byte[] input,CancellationToken cancellation)
	{
		var executable=ExecutablePath;
		// A helper absent from the bundled path fails with Missing before any process starts.
		// Process.Start returning null is reported the same way.
		if(!File.Exists(executable))throw new NetworkException(NetworkErrorKind.Missing);
		var start=new ProcessStartInfo(executable){UseShellExecute=false,CreateNoWindow=true,RedirectStandardInput=true,RedirectStandardOutput=true,RedirectStandardError=true};
		// ArgumentList passes each argument separately, so the command name is never re-split. The
		// name is already restricted to the allow-list.
		start.ArgumentList.Add("--hoop-control");start.ArgumentList.Add(command);
		using var process=Process.Start(start)??throw new NetworkException(NetworkErrorKind.Missing);
		// Stderr is drained and discarded alongside stdout, so helper diagnostics can never fill
		// the pipe and stall the helper.
		var errors=process.StandardError.BaseStream.CopyToAsync(Stream.Null,cancellation);
		// A deadline cancellation or a pipe IOException kills the helper tree and surfaces as
		// InvalidReply. Callers therefore never see an OperationCanceledException from a timeout.
		try
		{
			// The whole request is written and stdin is closed before the reply is read. This lets
			// the helper see end of input instead of waiting for more.
			await process.StandardInput.BaseStream.WriteAsync(input,cancellation).ConfigureAwait(false);
			await process.StandardInput.BaseStream.FlushAsync(cancellation).ConfigureAwait(false);
			process.StandardInput.Close();
			// Stdout is read in 64 KiB chunks until end of stream, and the running total is
			// checked before each write. For example, 1_990_000 buffered bytes plus a 20_000-byte
			// chunk exceeds 2_000_000 and fails without writing.
			using var buffer=new MemoryStream();var chunk=new byte[64*1024];
			while(true)
			{
				int read=await process.StandardOutput.BaseStream.ReadAsync(chunk,cancellation).ConfigureAwait(false);
				if(read==0)break;
				if(buffer.Length+read>Limit)throw new NetworkException(NetworkErrorKind.InvalidReply);
				buffer.Write(chunk,0,read);
			}
			// Exit and stderr draining are awaited only after stdout has closed, still under the
			// same deadline.
			await process.WaitForExitAsync(cancellation).ConfigureAwait(false);
			await errors.ConfigureAwait(false);
			// Stdout is intentionally only the typed reply. Connection logs/secrets must never be echoed or persisted.
			return buffer.ToArray();
		}
		catch(OperationCanceledException){Kill(process);throw new NetworkException(NetworkErrorKind.InvalidReply);}
		catch(IOException){Kill(process);throw new NetworkException(NetworkErrorKind.InvalidReply);}
	}
	/// <summary>
	/// An already-exited helper is skipped. The errors Kill can raise are swallowed, so the
	/// InvalidReply thrown by the caller is what propagates.
	/// </summary>
	private static void Kill(Process process){try{if(!process.HasExited)process.Kill(entireProcessTree:true);}catch(Exception error)when(error is InvalidOperationException or NotSupportedException or Win32Exception){}}
}

/// <summary>
/// In preview mode every WebView2 operation is skipped and returns null or false, and the snapshot
/// stays empty.
/// </summary>
public sealed class OwnerCookieSource
{
	private const string UserDataFolderName="WebView2";
	private readonly bool preview;
	private HoopAddress? address;
	private Microsoft.Web.WebView2.Core.CoreWebView2Environment? environment;
	private Microsoft.Web.WebView2.Core.CoreWebView2Controller? holder;
	private System.Windows.Window? anchor;
	private readonly object gate=new();
	/// <summary>
	/// The snapshot is replaced as a whole under gate and never mutated. Readers copy the reference
	/// inside the lock and enumerate it outside.
	/// </summary>
	private IReadOnlyList<HoopCookie> snapshot=Array.Empty<HoopCookie>();
	public OwnerCookieSource(bool preview=false)=>this.preview=preview;
	public static string UserDataFolder
	{
		get
		{
			// A fully qualified WEBVIEW2_USER_DATA_FOLDER wins and is recorded in settings,
			// written only when it differs. Otherwise a fully qualified recorded folder is used,
			// else a WebView2 subfolder of the settings folder, so relative paths are ignored.
			var requested=Environment.GetEnvironmentVariable("WEBVIEW2_USER_DATA_FOLDER");
			if(!string.IsNullOrWhiteSpace(requested)&&Path.IsPathFullyQualified(requested)){if(HoopSettings.Text("hoop.webview.folder")!=requested)HoopSettings.SetText("hoop.webview.folder",requested);return requested;}
			var recorded=HoopSettings.Text("hoop.webview.folder");
			return string.IsNullOrWhiteSpace(recorded)||!Path.IsPathFullyQualified(recorded)?Path.Combine(HoopSettings.Folder,UserDataFolderName):recorded;
		}
	}
	/// <summary>
	/// Each call of the returned function filters the current snapshot for the given URL at the
	/// current UTC time.
	/// </summary>
	public Func<Uri,IEnumerable<(string Name,string Value)>> Source=>url=>
	{
		IReadOnlyList<HoopCookie> current;lock(gate)current=snapshot;
		return HoopCookieJar.Eligible(current,url,DateTimeOffset.UtcNow);
	};
	public void Use(HoopAddress value)=>address=value;
	/// <summary>
	/// Returns the distinct session-cookie domains, trimmed of dots, lowercased and ordinally
	/// sorted. For example, ".Example.com" and "example.com" yield the single entry "example.com".
	/// </summary>
	public IReadOnlyList<string> OwnerSessionHosts()
	{IReadOnlyList<HoopCookie> current;lock(gate)current=snapshot;SortedSet<string> hosts=new(StringComparer.Ordinal);foreach(var cookie in current)if(cookie.Name is "gram_session" or "hoop_session")hosts.Add(cookie.Domain.Trim('.').ToLowerInvariant());return [..hosts];}
	public async Task<Microsoft.Web.WebView2.Core.CoreWebView2Environment?> EnvironmentAsync()
	{
		// The environment is created once and cached. A failure returns null without caching, so a
		// later call tries again.
		if(preview)return null;
		if(environment is not null)return environment;
		try
		{
			Directory.CreateDirectory(UserDataFolder);
			environment=await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(null,UserDataFolder).ConfigureAwait(true);
			return environment;
		}
		catch(Exception error)when(error is Microsoft.Web.WebView2.Core.WebView2RuntimeNotFoundException or IOException or UnauthorizedAccessException or InvalidOperationException or System.Runtime.InteropServices.COMException){return null;}
	}
	public async Task RefreshAsync()
	{
		if(preview)return;
		var manager=await ManagerAsync().ConfigureAwait(true);
		if(manager is null)return;
		var native=await manager.GetCookiesAsync(null).ConfigureAwait(true);
		// Only the two session cookie names are read from the manager, so other cookies never
		// enter the snapshot.
		var visible=native.Where(cookie=>cookie.Name is "gram_session"or "hoop_session").Select(HoopCookieMapping.FromNative);
		lock(gate)snapshot=HoopCookieJar.Accepted(visible,HoopCookieJar.Masked,HoopCookieJar.Masked);
	}
	public async Task<bool> WriteSessionAsync(IReadOnlyList<HoopCookie> cookies,string host)
	{
		if(preview)return false;
		var manager=await ManagerAsync().ConfigureAwait(true);
		if(manager is null)return false;
		var now=DateTimeOffset.UtcNow;
		// Only session cookies whose domain, ignoring surrounding dots and case, equals host are
		// written. If none match, the manager is untouched and the method returns false.
		var eligible=cookies.Where(cookie=>cookie.Domain.Trim('.').Equals(host,StringComparison.OrdinalIgnoreCase)&&cookie.Name is "gram_session"or "hoop_session").ToArray();
		if(eligible.Length==0)return false;
		// The manager's other existing cookies are kept and passed back through AddOrUpdateCookie
		// together with the new session cookies.
		var native=(await manager.GetCookiesAsync(null).ConfigureAwait(true)).Where(cookie=>!(cookie.Name is "gram_session"or "hoop_session")).ToList();
		foreach(var cookie in eligible)
		{
			var created=manager.CreateCookie(cookie.Name,cookie.Value,cookie.Domain,cookie.Path);
			// SameSite is always set to Lax, whatever the incoming cookie carried.
			created.IsSecure=cookie.Secure;created.IsHttpOnly=cookie.HttpOnly;created.SameSite=Microsoft.Web.WebView2.Core.CoreWebView2CookieSameSiteKind.Lax;
			// The expiry is copied only when it lies in the future. A null or past expiry leaves
			// whatever expiry CreateCookie gave the cookie.
			if(cookie.Expires>now)created.Expires=cookie.Expires.Value.UtcDateTime;
			native.Add(created);
		}
		foreach(var cookie in native)manager.AddOrUpdateCookie(cookie);
		return true;
	}
	public async Task<bool> ClearSessionAsync(string host)
	{
		if(preview)return false;
		var manager=await ManagerAsync().ConfigureAwait(true);
		if(manager is null)return false;
		var stale=await manager.GetCookiesAsync(null).ConfigureAwait(true);
		var removed=false;
		foreach(var cookie in stale.Where(cookie=>cookie.Domain.Trim('.').Equals(host,StringComparison.OrdinalIgnoreCase)&&cookie.Name is "gram_session"or "hoop_session"))
		{
			manager.DeleteCookiesWithDomainAndPath(cookie.Name,cookie.Domain,cookie.Path);
			removed=true;
		}
		// The snapshot is emptied for every host, even when nothing was deleted. The return value
		// says only whether any matching cookie was found.
		lock(gate)snapshot=Array.Empty<HoopCookie>();
		return removed;
	}
	private async Task<Microsoft.Web.WebView2.Core.CoreWebView2CookieManager?> ManagerAsync()
	{
		try
		{
			// The adopted live view's manager is preferred, then an existing hidden controller.
			// Only when neither exists is an invisible zero-size window created to own a hidden
			// controller, built from the same environment and user data folder as the login view.
			var live=Live;
			if(live is not null)return live.CookieManager;
			if(holder is not null)return holder.CoreWebView2.CookieManager;
			var environment=await EnvironmentAsync().ConfigureAwait(true);
			if(environment is null)return null;
			anchor=new System.Windows.Window{Width=0,Height=0,ShowInTaskbar=false,WindowStyle=System.Windows.WindowStyle.None,ShowActivated=false};
			// EnsureHandle creates the native window handle the controller needs without showing
			// the window.
			var handle=new System.Windows.Interop.WindowInteropHelper(anchor).EnsureHandle();
			holder=await environment.CreateCoreWebView2ControllerAsync(handle).ConfigureAwait(true);
			holder.IsVisible=false;
			return holder.CoreWebView2.CookieManager;
		}
		catch(Exception error)when(error is InvalidOperationException or NotSupportedException or IOException or System.Runtime.InteropServices.COMException)
		{
			// On failure, any partial controller and anchor window are closed and cleared so that
			// the next call starts fresh.
			try
			{
				holder?.Close();
			}
			catch(Exception cleanup)when(cleanup is InvalidOperationException or System.Runtime.InteropServices.COMException){}
			holder=null;
			anchor?.Close();
			anchor=null;
			return null;
		}
	}
	public void Adopt(Microsoft.Web.WebView2.Core.CoreWebView2 view)=>Live=view;
	/// <summary>
	/// The reference check keeps the release of an older view from dropping a newer adopted one.
	/// </summary>
	public void Release(Microsoft.Web.WebView2.Core.CoreWebView2 view){if(ReferenceEquals(Live,view))Live=null;}
	private Microsoft.Web.WebView2.Core.CoreWebView2? Live{get;set;}
}

public sealed class OwnerLogin
{
	public const string OffSiteNotice="登录必须留在你的 Hoop 地址。请核对连接地址。";
	private readonly HoopAddress address;
	private readonly OwnerCookieSource cookies;
	private readonly Action<string> report;
	private readonly Action changed;
	private readonly string start;
	public OwnerLogin(HoopAddress address,OwnerCookieSource cookies,Action<string> report,Action changed,string? start=null)
	{
		// Only a path that starts with a single slash is kept. "//host/x" or an absolute URL falls
		// back to the default login path, which is then appended to address.Origin.
		this.start=start is not null&&start.StartsWith('/')&&!start.StartsWith("//",StringComparison.Ordinal)?start:"/login?rd=%2Fauth%2Fstate";
		this.address=address;this.cookies=cookies;this.report=report;this.changed=changed;
	}
	public System.Windows.FrameworkElement Build(Action onBack)
	{
		// The grid's first row sizes to the header, which holds the back button and origin title,
		// and the second row gives the web view the remaining space.
		var root=new System.Windows.Controls.Grid();root.RowDefinitions.Add(new System.Windows.Controls.RowDefinition{Height=System.Windows.GridLength.Auto});root.RowDefinitions.Add(new System.Windows.Controls.RowDefinition{Height=new System.Windows.GridLength(1,System.Windows.GridUnitType.Star)});
		var header=new System.Windows.Controls.StackPanel{Orientation=System.Windows.Controls.Orientation.Horizontal,Margin=new System.Windows.Thickness(24,48,24,16),Height=32};
		header.Children.Add(new ActionButton("返回 Hoop",onBack));
		var title=PageLayout.Text("安全登录 · "+address.Origin,12,400,"Hoop.Secondary");title.Margin=new System.Windows.Thickness(16,0,0,0);title.VerticalAlignment=System.Windows.VerticalAlignment.Center;
		header.Children.Add(title);
		System.Windows.Controls.Grid.SetRow(header,0);root.Children.Add(header);
		var view=BuildView();System.Windows.Controls.Grid.SetRow(view,1);root.Children.Add(view);
		return root;
	}
	/// <summary>
	/// StartAsync runs without being awaited, and its failures reach the user through report.
	/// </summary>
	public System.Windows.FrameworkElement BuildView(){var view=new Microsoft.Web.WebView2.Wpf.WebView2();_=StartAsync(view);return view;}
	private async Task StartAsync(Microsoft.Web.WebView2.Wpf.WebView2 view)
	{
		var environment=await cookies.EnvironmentAsync().ConfigureAwait(true);
		if(environment is null){report("这台电脑还没有 WebView2 运行时，无法在应用内登录。请先安装 Microsoft Edge WebView2 运行时。");return;}
		try{await view.EnsureCoreWebView2Async(environment).ConfigureAwait(true);}catch(Exception error)when(error is InvalidOperationException or Microsoft.Web.WebView2.Core.WebView2RuntimeNotFoundException){report("登录视图未能启动，请重试或在浏览器中打开你的 Hoop。");return;}
		// Adopting the core before the first navigation makes OwnerCookieSource read cookies from
		// this view's manager.
		var core=view.CoreWebView2;cookies.Adopt(core);
		core.NavigationStarting+=OnNavigationStarting;
		core.NewWindowRequested+=OnNewWindowRequested;
		core.NavigationCompleted+=OnNavigationCompleted;
		core.WebResourceResponseReceived+=OnResponseReceived;
		// Handlers are attached before navigating, so the first navigation is also checked by
		// Allows.
		core.Navigate(address.Origin+start);
	}
	public bool Allows(string candidate)
	{
		if(!Uri.TryCreate(candidate,UriKind.Absolute,out var uri))return false;
		// The scheme must be https, the host must match ignoring case, and the port must equal
		// EffectivePort. For example, an http URL on the same host, or https on port 8443 when the
		// effective port is 443, is refused, as is any relative or unparseable string.
		return string.Equals(uri.Scheme,"https",StringComparison.OrdinalIgnoreCase)&&string.Equals(uri.Host,address.Host,StringComparison.OrdinalIgnoreCase)&&uri.Port==address.EffectivePort;
	}
	private void OnNavigationStarting(object? sender,Microsoft.Web.WebView2.Core.CoreWebView2NavigationStartingEventArgs e)
	{
		if(Allows(e.Uri))return;
		e.Cancel=true;
		report(OffSiteNotice);
	}
	private void OnNewWindowRequested(object? sender,Microsoft.Web.WebView2.Core.CoreWebView2NewWindowRequestedEventArgs e)
	{
		// Every new-window request is suppressed with the notice, even for an allowed URL.
		e.Handled=true;
		report(OffSiteNotice);
	}
	private async void OnNavigationCompleted(object? sender,Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs e)
	{
		// Refreshes after every completed navigation, including cancelled or failed ones, then
		// notifies.
		await cookies.RefreshAsync().ConfigureAwait(true);
		changed();
	}
	private async void OnResponseReceived(object? sender,Microsoft.Web.WebView2.Core.CoreWebView2WebResourceResponseReceivedEventArgs e)
	{
		var hasSetCookie=false;
		// Headers that cannot be read count as having no Set-Cookie, so only responses that set
		// cookies trigger a refresh.
		try{hasSetCookie=e.Response.Headers.Contains("Set-Cookie");}catch(Exception error)when(error is InvalidOperationException or NotSupportedException){hasSetCookie=false;}
		if(!hasSetCookie)return;
		await cookies.RefreshAsync().ConfigureAwait(true);
		changed();
	}
}
