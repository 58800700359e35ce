/*
 * Hosts two surfaces in one window: a native page area (the rail plus ContentHost inside Sheet)
 * and an embedded web workspace in WorkspaceHost. OpenWebWorkspace and ApplyNativeShellVisibility
 * switch between them, and webPreferred records which one is intended. Model notifications arrive
 * off the UI thread and go through ScheduleUpdate, which either runs Update at once or folds
 * bursts into one Update with a 50 ms timer. Update then reconciles appearance, the sign-in (Door)
 * page, the network provisioning and the update banner. Startup keeps an overlay up until
 * CompleteStartup chooses between a retry prompt, the Door page and the shared page. Closing may
 * hide the window to the tray instead of exiting.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Shell;
using System.Windows.Threading;
using HoopCore;

namespace Hoop;

public partial class MainWindow : Window,IHoopShell
{
    /// <summary>
    /// DWM attribute ids and the backdrop value that ApplyWindowAppearance passes to
    /// DwmSetWindowAttribute, each sent as a 4-byte int.
    /// </summary>
    const int DwmwaUseImmersiveDarkMode=20,DwmwaSystemBackdropType=38,SystemBackdropMica=2;
    readonly IconRail rail;
    /// <summary>
    /// ScheduleRefresh sets the interval each time it restarts this timer, so the polling cadence
    /// follows the window's state.
    /// </summary>
    readonly DispatcherTimer refresh=new();
    readonly DispatcherTimer hostRefresh=new(){Interval=TimeSpan.FromSeconds(15)};
    readonly DispatcherTimer installedUpdateRefresh=new(){Interval=TimeSpan.FromSeconds(5)};
    /// <summary>
    /// Acts as a one-shot: its tick stops it before calling Update, so many ScheduleUpdate calls
    /// within 50 ms produce one Update.
    /// </summary>
    readonly DispatcherTimer coalesce=new(){Interval=TimeSpan.FromMilliseconds(50)};
    /// <summary>
    /// Prevents overlapping host checks, since the 15-second timer can fire while an earlier check
    /// is still awaiting.
    /// </summary>
    bool checkingLocalHost;
    /// <summary>
    /// Origin of the workspace whose sign-in was last confirmed, or null when that is unknown.
    /// UpdateWebHostStatus compares it with the current workspace origin.
    /// </summary>
    string authenticatedWorkspaceOrigin;
    /// <summary>
    /// Called only from ApplyWindowAppearance.
    /// </summary>
    [DllImport("dwmapi.dll")]static extern int DwmSetWindowAttribute(nint window,int attribute,ref int value,int size);
    /// <summary>
    /// Parks the link's source first. In web mode it switches to the native Network page, and
    /// OpenNativeAsync consumes the parked source after the model has started. Otherwise the import
    /// opens at once.
    /// </summary>
    public void ImportNetworkLink(Uri link){pendingNetworkImport=HoopNetworkHandoff.Source(link);if(!Preview&&webPreferred){OpenNativeAsync(HoopPage.Network);return;}OpenPendingNetworkImport();}
    /// <summary>
    /// The parked source is cleared before it is presented, so it is used once. It stays parked
    /// while the window is unloaded or sign-in is required, so that Loaded or Update can present it
    /// later.
    /// </summary>
    void OpenPendingNetworkImport(){if(!IsLoaded||DoorRequired||pendingNetworkImport is not{} source)return;pendingNetworkImport=null;Show(HoopPage.Network);network?.PresentImport(source,null);}
    public HoopPage Page{get;private set;}=HoopPage.Home;
    /// <summary>
    /// provisionedFor is the HoopApi instance that network provisioning last ran for.
    /// observedAppearance is the appearance key that Update last applied.
    /// </summary>
    SettingsPage settings;NetworkPage network;HoopApi provisionedFor;DoorPage door;OwnerLogin login;bool hoopPageOpen,newConversationPending;string observedAppearance="",pendingNetworkImport;
    /// <summary>
    /// closed is set by OnClosing and makes CompleteStartup, Update and RestoreFromTray do nothing.
    /// exiting makes OnClosing skip the close prompt.
    /// </summary>
    WebWorkspace workspace;bool webPreferred,modelStarted,restoringLogin,startupBlocked,exiting,closed;TrayIcon tray;WindowState trayRestoreState;Task webHostStartup;HoopConnectionState lastState;
    public MainWindow(bool preview=false,bool web=false,HoopRemoteModel model=null)
    {
        // webPreferred can only be true outside preview. The saved appearance for the model's
        // origin is restored before the window content is built.
        Preview=preview;webPreferred=!preview&&web;Model=model??new(preview);if(!preview)HoopAppearance.RestoreForOrigin(Model.Origin);Network=new(null);
        InitializeComponent();CaptionHost.Content=WindowCaption.Create(this);Media=new(this);MediaHost.Content=Media.Element;Closed+=delegate{Media.Dispose();};
        // The return button sits in the caption strip, so it must be marked hit-testable there;
        // otherwise WindowChrome treats clicks on it as caption clicks.
        var returnButton=new Button{Content="返回 Hoop",Height=30,Padding=new(14,0,14,0)};returnButton.Click+=delegate{OpenWebWorkspace();};WindowChrome.SetIsHitTestVisibleInChrome(returnButton,true);WorkspaceReturnHost.Content=returnButton;
        // The rail goes compact when the sheet is narrower than 900 px. For example, a width of
        // 880 compacts the rail, and the rail column is then resized to the rail's preferred
        // width.
        rail=new(this);RailHost.Content=rail.Element;Sheet.SizeChanged+=delegate(object _,SizeChangedEventArgs e){rail.Compact=e.NewSize.Width<900;
        rail.Rebuild();RailColumn.Width=new(rail.PreferredWidth);};
        // A Hoop-drawn seamless title strip: the native frame is removed and the
        // custom caption hosts our own buttons.
        WindowChrome.SetWindowChrome(this,new()
        {CaptionHeight=36,GlassFrameThickness=new(0,36,0,0),
         ResizeBorderThickness=new(6),CornerRadius=new(0),UseAeroCaptionButtons=false});
        if(!preview)
        {
            InstalledCopy.WriteRuntimeReceipt(Program.Version());
            // Caps the size at 94% of the work area, rounded down. For example, a 1280-wide work
            // area caps the width at 1203 (1203.2 floored). The minimum sizes are capped as well,
            // so they never exceed the work area.
            var work=SystemParameters.WorkArea;Width=Math.Min(Width,Math.Floor(work.Width*0.94));Height=Math.Min(Height,Math.Floor(work.Height*0.94));
            MinWidth=Math.Min(MinWidth,work.Width);MinHeight=Math.Min(MinHeight,work.Height);
        }
        // Model changes arrive on background threads.
        Model.Changed=ScheduleUpdate;Model.Host.Changed=ScheduleUpdate;Model.InstallTerminal=async()=>
        {
            // Without a connected API there is nothing to install from, so the delegate reports
            // false.
            if(Model.Api is not{} api)return false;
            // Installs only when the executable is missing. A failed install publishes the
            // terminal's status as the model notice.
            var local=Model.LocalTerminal;if(!File.Exists(LocalTerminal.Executable)&&!await local.InstallAsync(api)){Model.Notice=local.Status;return false;}
            // Connects only from NotConnected. Pages that the terminal asks to show open in this
            // window through OpenHoopPage.
            if(local.State==LocalTerminal.Phase.NotConnected)await local.ConnectAsync(api.Address,page=>OpenHoopPage(page.PathAndQuery));
            // The result is whether the executable exists afterwards, whatever the connect step
            // did.
            return File.Exists(LocalTerminal.Executable);
        };
        coalesce.Tick+=delegate{coalesce.Stop();Update();};
        // ScheduleRefresh restarts the timer with a fresh interval before the refresh is awaited.
        refresh.Tick+=async delegate{ScheduleRefresh();await Model.RefreshAsync();};
        hostRefresh.Tick+=async delegate{await CheckLocalHostAsync();};
        installedUpdateRefresh.Tick+=delegate{RefreshInstalledUpdate();};
        HoopAppearance.Changed+=delegate{rail.Rebuild();};
        // Outside preview the startup overlay stays up until StartAsync resolves it.
        if(preview)Show(HoopPage.Home);else BeginStartup();
        if(!preview)
        {
            HoopAppearance.FollowSystem();
            // A background start has already run the startup; the first showing only picks up a
            // parked import.
            Loaded+=async delegate{if(started)OpenPendingNetworkImport();else await StartAsync();};
            // Each of these events re-evaluates the poll interval. For example, deactivating a
            // visible window moves polling from 15 s to 60 s.
            Activated+=delegate{ScheduleRefresh();};Deactivated+=delegate{ScheduleRefresh();};StateChanged+=delegate{ScheduleRefresh();};
        }
    }
    /// <summary>
    /// Set first thing in StartAsync. Loaded checks it so that a background start is not followed
    /// by a second startup.
    /// </summary>
    bool started;
    /// <summary>
    /// A background start: the icon in the tray (or the window, when the tray refused it), and the
    /// startup the first Loaded would run.
    /// </summary>
    internal async void StartInBackground(){MinimizeToTray();if(ShowInTaskbar)RestoreFromTray();await StartAsync();}
    async Task StartAsync()
    {
        started=true;
        hostRefresh.Start();
        installedUpdateRefresh.Start();
        // Fast path: only when the local state loaded without error and a saved address parses. It
        // refreshes cookies, clears the overlay itself and opens the workspace without starting
        // the model or calling CompleteStartup.
        if(webPreferred&&Model.Local.LoadError is null&&HoopAddress.TryParse(Model.Local.Address??"",out var saved)&&saved is not null)
        {
            // Restore from a durable, non-secret local address hint.
            await Model.Cookies.RefreshAsync();restoringLogin=false;StartupOverlay.Visibility=Visibility.Collapsed;
            OpenWebWorkspace(saved);return;
        }
        // CompleteStartup sits in finally so the overlay is resolved even if the model start
        // throws. In that case the exception still propagates and the refresh scheduling and the
        // pending import are skipped.
        try{await StartModelAsync();}finally{CompleteStartup();}ScheduleRefresh();OpenPendingNetworkImport();
    }
    public HoopRemoteModel Model{get;}
    /// <summary>
    /// Ignores host and only posts a notice.
    /// </summary>
    public void OpenDesktop(string host=null)=>Notify("远程桌面共享页面尚未提供；没有启用本机原生远程桌面入口。");
    public NetworkClient Network{get;}
    public HoopMusicPlayer Media{get;}
    public bool Preview{get;}
    /// <summary>
    /// Null in preview, so callers get no owner window there.
    /// </summary>
    public Window Host=>Preview?null:this;
    public FrameworkElement MainPane=>ContentHost;
    public void ForceUpdate()=>Update();
    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        base.OnPreviewKeyDown(e);
        // Unwraps the real key when an IME or the Alt system path reports it as ImeProcessed or
        // System.
        var key=e.Key==Key.ImeProcessed?e.ImeProcessedKey:e.Key==Key.System?e.SystemKey:e.Key;
        // Ctrl+Shift+P opens actions; Ctrl+Alt+S and Ctrl+, open Hoop's native settings.
        if(!e.Handled&&!webPreferred&&!restoringLogin&&Keyboard.Modifiers==(ModifierKeys.Control|ModifierKeys.Shift)&&key==Key.P){OpenQuickActions();e.Handled=true;return;}
        if(!e.Handled&&!webPreferred&&!restoringLogin&&Keyboard.Modifiers==(ModifierKeys.Control|ModifierKeys.Alt)&&key==Key.S){Show(HoopPage.Settings);e.Handled=true;return;}
        // The remaining shortcuts need exactly Ctrl. Dead keys and events that are already handled
        // pass through.
        if(e.Handled||e.Key==Key.DeadCharProcessed||Keyboard.Modifiers!=ModifierKeys.Control||webPreferred||restoringLogin)return;
        switch(key)
        {
            case Key.N:if(!DoorRequired)StartNewConversation();break;
            case Key.K:if(DoorRequired)return;OpenSharedPage("/");OpenSharedPage("/");break;
            case Key.L:OpenSharedPage("/");break;
            case Key.B:OpenSharedPage("/");break;
            case Key.F:OpenSharedPage("/");break;
            case Key.OemComma:Show(HoopPage.Settings);break;
            // Unlisted keys leave e.Handled false, so the key still reaches the focused control.
            default:return;
        }
        e.Handled=true;
    }
    /// <summary>
    /// Each entry calls the same method as its keyboard shortcut, so both paths behave the same.
    /// </summary>
    void OpenQuickActions()=>QuickActionsDialog.Show(this,[
        ("新对话　Ctrl+N",StartNewConversation),
        ("搜索对话　Ctrl+K",()=>{if(!DoorRequired)OpenSharedPage("/");}),
        ("打开共享对话　Ctrl+B",()=>OpenSharedPage("/")),
        ("查找当前对话　Ctrl+F",()=>OpenSharedPage("/")),
        ("聚焦输入框　Ctrl+L",()=>OpenSharedPage("/")),
        ("查看本地 Git 更改",()=>GitReviewDialog.Show(this)),
        ("文件",()=>Show(HoopPage.Files)),
        ("应用与设备",()=>Show(HoopPage.Apps)),
        ("设置　Ctrl+Alt+S",()=>Show(HoopPage.Settings))]);
    /// <summary>
    /// The flag is set before the await, so StartAsync and OpenNativeAsync cannot start the model
    /// twice. A failed start is not repeated through this method; RetryStartup calls
    /// Model.StartAsync directly.
    /// </summary>
    async Task StartModelAsync()
    {
        if(modelStarted)return;modelStarted=true;
        await Model.StartAsync();
    }
    void BeginStartup()
    {
        // While restoringLogin is true, Update and the keyboard shortcuts do nothing until
        // CompleteStartup clears it.
        restoringLogin=true;startupBlocked=false;StartupText.Text="正在恢复登录…";StartupProgress.Visibility=Visibility.Visible;StartupRecovery.Visibility=Visibility.Collapsed;StartupOverlay.Visibility=Visibility.Visible;
    }
    void CompleteStartup()
    {
        // A close during startup must not bring the overlay or the pages back.
        if(closed)return;
        restoringLogin=false;
        // A transient failure must not present the sign-in surface as though the saved address had
        // been rejected. Give the user a deliberate retry path instead.
        if(!Model.SignedIn&&Model.Api is not null&&Model.State==HoopConnectionState.Recovery&&Model.RecoveryKind!=HoopConnectionErrorKind.Authentication)
        {
            // startupBlocked keeps Update from leaving this prompt until the model is signed in or
            // reports an authentication failure.
            startupBlocked=true;StartupText.Text="暂时无法连接你的 Hoop。你的登录和草稿仍然保留，可以重新连接。";
            StartupProgress.Visibility=Visibility.Collapsed;StartupRecovery.Visibility=Visibility.Visible;return;
        }
        // Update runs before a page is chosen, so the rail and DoorRequired reflect the current
        // model.
        startupBlocked=false;Update();
        // In web mode with an API no page is chosen here: Update has already opened the web
        // workspace.
        if(!webPreferred||Model.Api is null)
        {
            if(DoorRequired)Show(HoopPage.Door);
            else OpenSharedPage("/");
        }
        StartupOverlay.Visibility=Visibility.Collapsed;
    }
    async void RetryStartup(object sender,RoutedEventArgs e)
    {
        // Clicks are ignored while a restore is underway. Without an API the first start never
        // connected, so it starts again instead of refreshing.
        if(restoringLogin)return;BeginStartup();
        try{if(Model.Api is null)await Model.StartAsync();else await Model.RefreshAsync();}
        finally{CompleteStartup();}
    }
    /// <summary>
    /// Leaves the blocked state, so later Updates run their normal page logic again.
    /// </summary>
    void OpenStartupSettings(object sender,RoutedEventArgs e){startupBlocked=false;StartupOverlay.Visibility=Visibility.Collapsed;Show(HoopPage.Settings);}
    public void OpenSharedWorkspace()=>OpenWebWorkspace();
    void OpenWebWorkspace()
    {
        // Uses the locally saved address and does nothing when it is missing or fails to parse.
        if(HoopAddress.TryParse(Model.Local.Address??"",out var address)&&address is not null)OpenWebWorkspace(address);
    }
    void OpenWebWorkspace(HoopAddress address)
    {
        if(Preview)return;
        // Web mode detaches the model and stops native polling and the network page.
        // ScheduleRefresh also returns early while the workspace is visible, so polling stays off.
        webPreferred=true;Model.Detach();network?.Stop();refresh.Stop();coalesce.Stop();
        // The workspace is reused for the same origin. A new origin disposes the old one and
        // forgets its confirmed sign-in. The callbacks send native page requests, hoop changes and
        // network links back into this window.
        if(workspace?.Origin!=address.Origin)
        {
            authenticatedWorkspaceOrigin=null;
            workspace?.Dispose();workspace=new(address,Model,Model.Cookies,this,page=>OpenNativeAsync(page),()=>ChangeWorkspaceHoopAsync(),uri=>ImportNetworkLink(uri));
            WorkspaceHost.Content=workspace.Element;
        }
        Sheet.Visibility=Visibility.Collapsed;
        WorkspaceReturnHost.Visibility=Visibility.Collapsed;
        WorkspaceHost.Visibility=Visibility.Visible;
        // Runs at most one host preparation at a time; a new one starts only after the previous
        // one completes.
        if(webHostStartup is null||webHostStartup.IsCompleted)webHostStartup=PrepareWebHostAsync();
    }
    async Task PrepareWebHostAsync()
    {
        // Without the local executable there is no host to check, so only a status is shown.
        if(!File.Exists(LocalTerminal.Executable)){workspace?.LocalStatus("本机执行未配置");return;}
        await CheckLocalHostAsync();
    }
    async Task CheckLocalHostAsync()
    {
        if(Preview||checkingLocalHost)return;
        checkingLocalHost=true;
        try
        {
            var authenticated=false;
            // Sign-in is checked only while the web workspace is showing.
            if(webPreferred&&WorkspaceHost.Visibility==Visibility.Visible&&workspace is not null)
            {
                var origin=workspace.Origin;
                try
                {
                    // A short-lived client for the workspace origin that shares the model's cookie
                    // source.
                    using var api=new HoopApi(HoopAddress.Parse(origin),Model.Cookies.Source);
                    // The origin must be unchanged after the await. If the user switched hoops
                    // during the request, the result counts as not authenticated.
                    authenticated=(await api.AuthStateAsync()).Login&&workspace?.Origin==origin;
                    authenticatedWorkspaceOrigin=authenticated?origin:null;
                }
                catch(Exception ex) when(ex is HoopConnectionException or HttpRequestException or OperationCanceledException)
                {
                    // Authentication state is unknown, not absent.
                    authenticatedWorkspaceOrigin=null;
                    workspace.LocalStatus("尚未确认登录状态，本机连接会自动重试");
                }
            }
            // authenticated is true only when sign-in was confirmed for the visible workspace. In
            // every other case, including the non-web path, the host is maintained with false.
            await Model.MaintainLocalHostAsync(authenticated);
            // The status reflects both the sign-in result and the host state that was just
            // maintained.
            UpdateWebHostStatus();
        }
        finally{checkingLocalHost=false;}
    }
    void UpdateWebHostStatus()
    {
        if(workspace is null)return;
        // Checks run in order and the first match wins. When none match (Hello is null), the
        // previous status stays.
        if(authenticatedWorkspaceOrigin!=workspace.Origin)workspace.LocalStatus("尚未确认当前 Hoop 登录状态");
        else if(Model.LocalTerminal.State==LocalTerminal.Phase.NotConnected)
            workspace?.LocalStatus("设备需要重新确认：本机工具 → 本机应用与 Terminal");
        else if(!Model.Host.Connected)
            workspace?.LocalStatus(Model.Host.Status.Length>0?Model.Host.Status:"本机执行尚未配置：本机工具 → 本机应用与 Terminal");
        else if(Model.Host.Hello is{} host)
        {
            // The host must be enabled, bound to a hoop, and bound to this workspace's hoop before
            // it can count as connected to it.
            var workspaceHoop=HoopAddress.Parse(workspace.Origin);
            if(!host.RemoteEnabled)workspace.LocalStatus("本机远程开关已关闭");
            else if(string.IsNullOrWhiteSpace(host.RemoteHoop))workspace.LocalStatus("尚未确认本机服务属于当前 Hoop：本机工具 → 本机应用与 Terminal");
            else if(!TerminalWebControl.SameHoop(host.RemoteHoop,workspaceHoop))workspace.LocalStatus("本机服务连接的是另一个 Hoop，尚未确认当前账号可控制");
            else workspace.LocalStatus(TerminalWebControl.ConnectedTo(host,workspaceHoop)?"本机执行已连接":"本机服务已启动，正在连接当前 Hoop");
        }
    }
    async Task OpenNativeAsync(HoopPage target)
    {
        // Visibility is applied again after the await, so the native sheet is showing when Show
        // runs, whatever changed during the model start.
        ApplyNativeShellVisibility();await StartModelAsync();ApplyNativeShellVisibility();Show(target);ScheduleRefresh();OpenPendingNetworkImport();
    }
    void ApplyNativeShellVisibility()
    {
        // The return button is shown only when there is a workspace to return to.
        webPreferred=false;WorkspaceHost.Visibility=Visibility.Collapsed;Sheet.Visibility=Visibility.Visible;WorkspaceReturnHost.Visibility=workspace is null?Visibility.Collapsed:Visibility.Visible;
    }
    /// <summary>
    /// webPreferred is set after the Door starts editing, so Update reopens the workspace only once
    /// the Door stops editing or binding.
    /// </summary>
    async Task ChangeWorkspaceHoopAsync(){await OpenNativeAsync(HoopPage.Door);Door.Change();webPreferred=true;}
    public void PreviewOpenHistory(){}
    /// <summary>
    /// The flag makes ScheduleUpdate skip coalescing.
    /// </summary>
    public void PreviewCreating(){newConversationPending=true;if(Preview)Show(HoopPage.Home);else OpenSharedPage("/");}
    public SettingsPage Settings=>settings??=new(this);
    DoorPage Door=>door??=new(this);
    public bool DoorRequired=>Model.NeedsAuthentication;
    public void Show(HoopPage target)
    {
        // While sign-in is required, only Door, Settings and Drafts can be reached; any other
        // target becomes Door.
        if(DoorRequired&&target is not(HoopPage.Door or HoopPage.Settings or HoopPage.Drafts)) target=HoopPage.Door;
        // When signed in outside preview, web-owned pages go to a shared path. For example, Trade
        // opens /finance and Tasks opens /. Targets that map to null, such as Apps or Network,
        // fall through to the native handling below.
        if(!Preview&&!DoorRequired&&target is not(HoopPage.Home or HoopPage.Spaces or HoopPage.Catalog or HoopPage.Settings or HoopPage.Door or HoopPage.Drafts))
        {
            var path=target switch
            {
                HoopPage.Mail=>"/mail",HoopPage.Talk or HoopPage.Contacts=>"/talk",HoopPage.Phone=>"/phone",
                HoopPage.Files=>"/files",HoopPage.Calendar=>"/calendar",HoopPage.Memory=>"/memory",HoopPage.Study=>"/study",HoopPage.Previews=>"/previews",HoopPage.Browser=>"/browser",
                HoopPage.Finance or HoopPage.Trade=>"/finance",HoopPage.Overview or HoopPage.Desk or HoopPage.Tasks=>"/",
                HoopPage.SharedSettings or HoopPage.NavigationSettings=>"/settings",_=>null
            };
            if(path is not null){OpenSharedPage(path);return;}
        }
        // Leaving a page stops pending coalesced work and the network page, clears any login view,
        // and lets the Door release its state unless Door is the target.
        coalesce.Stop();
        if(Page==HoopPage.Network)network?.Stop();
        hoopPageOpen=false;login=null;if(target!=HoopPage.Door)door?.Leave();
        Page=target;
        // ActualWidth is 0 before layout, so the rail stays wide until the sheet has a measured
        // width.
        rail.Compact=Sheet.ActualWidth>0&&Sheet.ActualWidth<900;rail.Rebuild();RailColumn.Width=new(rail.PreferredWidth);
        switch(target)
        {
            // Outside preview, Home delegates to OpenSharedPage and does not set ContentHost here.
            case HoopPage.Home:if(Preview)ContentHost.Content=PageLayout.Text("聊天页面由共享网页提供。");else OpenSharedPage("/");break;
            case HoopPage.Door:ContentHost.Content=Door.Build();break;
            case HoopPage.Spaces:ContentHost.Content=PageLayout.Text("空间资料只保留在本机恢复；完整空间页面请从共享网页打开。");break;
            case HoopPage.Apps:ContentHost.Content=AppsPage.Build(this);break;
            case HoopPage.Network:
                // Created on first use and shared with ProvisionNetwork.
                network??=new(this);
                ContentHost.Content=network.Build();
                network.Appear();
                break;
            case HoopPage.Settings:settings??=new(this);ContentHost.Content=settings.Build();break;
            case HoopPage.SharedSettings:case HoopPage.NavigationSettings:ContentHost.Content=PageLayout.Text("设置页面由你 Hoop 的共享网页提供。");break;
            case HoopPage.Drafts:ContentHost.Content=DraftsPage.Build(this);break;
            // Durable user flows are shared web workflows owned by the Hoop server.
            case HoopPage.Files:case HoopPage.Memory:case HoopPage.Calendar:case HoopPage.Tasks:case HoopPage.Mail:case HoopPage.Talk:case HoopPage.Contacts:case HoopPage.Study:case HoopPage.Reader:case HoopPage.FilePreview:case HoopPage.Previews:case HoopPage.Phone:case HoopPage.Finance:case HoopPage.Trade:case HoopPage.Browser:case HoopPage.Desktop:ContentHost.Content=PageLayout.Text("这个页面已移到你 Hoop 的共享网页。请从共享页面打开。");break;
        }
    }
    public void Notify(string message){Model.Notice=message;Update();}
    /// <summary>
    /// Re-shows the current page so it is rebuilt with the new appearance.
    /// </summary>
    public void RefreshAppearance(){HoopAppearance.Apply();ApplyWindowAppearance();Show(Page);}
    public void StartNewConversation()
    {
        if(DoorRequired)return;
        // Uses the web menu action when the workspace is visible; otherwise it opens the shared
        // page.
        if(workspace is not null&&WorkspaceHost.Visibility is Visibility.Visible)workspace.SendMenuAction("new-conversation");
        else OpenSharedPage("/");
    }
    public void OpenHoopPage(string path)
    {
        if(DoorRequired||Model.Api is not{} api){Show(HoopPage.Door);return;}
        // Remembers the current page for the back action. hoopPageOpen stops Update from replacing
        // the login view.
        var back=Page;hoopPageOpen=true;
        login=new(api.Address,Model.Cookies,Notify,()=>Model.RefreshAsync(),path);
        ContentHost.Content=login.Build(()=>Show(back));
    }
    public void OpenHoop(string path){if(Model.Api is not{} api)Show(HoopPage.Door);else SystemShell.Open(api.Origin+path);}
    public void OpenSharedPage(string path)
    {
        if(workspace is not null&&WorkspaceHost.Visibility is Visibility.Visible)workspace.NavigateShared(path);
        else if(Model.Api is{} api)
        {
            // Navigation is deferred to Loaded priority so that the newly created workspace
            // element is in the visual tree first.
            OpenWebWorkspace(api.Address);Dispatcher.BeginInvoke(new Action(()=>workspace?.NavigateShared(path)),DispatcherPriority.Loaded);
        }
        else Show(HoopPage.Door);
    }
    public void ChangeHoop()=>Door.Change();
    public void ScheduleUpdate()
    {
        // Re-posts itself to the UI thread, because the model raises changes from background
        // threads.
        if(!Dispatcher.CheckAccess()){Dispatcher.InvokeAsync(ScheduleUpdate);return;}
        // Settle structural changes immediately, but coalesce bursts of streaming
        // text and activity updates into a single rebuild.
        var model=Model;
        // Streaming is detected differently by mode: a terminal run with text in the current turn,
        // or a busy model with live text.
        var streaming=model.Terminal is true?model.Run.Working&&model.Run.TurnHasText:model.Busy&&model.LiveText.Length>0;
        // Approvals and conversation transitions force an immediate Update, so an approval that
        // arrives mid-stream is not held back 50 ms.
        if(!streaming||model.Approvals.Count>0||newConversationPending||model.CreatingConversation||model.LoadingConversation)
        {
            coalesce.Stop();Update();return;
        }
        // A pending tick will pick this change up.
        if(coalesce.IsEnabled)return;
        coalesce.Start();
    }
    // Poll at a cadence that tracks the window's state, so an idle, hidden or
    // unfocused window stops waking every few seconds for no visible change.
    public static TimeSpan RefreshInterval(bool visible,bool active)
        =>TimeSpan.FromSeconds(visible?active?15:60:120);
    protected override void OnSourceInitialized(EventArgs e)
    {
        // The window handle exists from this point, so the DWM attributes can now be applied.
        base.OnSourceInitialized(e);
        ApplyWindowAppearance();
    }
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        base.OnClosing(e);
        // Respects a cancellation by another handler.
        if(e.Cancel)return;
        // Ask on actual closing rather than startup.
        if(!Preview&&!exiting)
        {
            // Uses the stored choice when there is one; otherwise it asks through the dialog and
            // saves the answer.
            var action=HoopCloseBehavior.Resolve(HoopSettings.Text("hoop.window.close"),()=>CloseChoiceDialog.Choose(this),value=>HoopSettings.SetText("hoop.window.close",value));
            // Any result other than Exit cancels the close. Only Minimize hides the window; any other
            // choice simply leaves it open.
            if(action!=HoopCloseAction.Exit){e.Cancel=true;if(action==HoopCloseAction.Minimize)MinimizeToTray();return;}
        }
        // Setting closed makes later callbacks inert. All timers stop and the tray icon and
        // workspace are released.
        closed=true;tray?.Dispose();tray=null;Model.Detach();refresh.Stop();hostRefresh.Stop();installedUpdateRefresh.Stop();coalesce.Stop();
        workspace?.Dispose();
    }
    /// <summary>
    /// The next close skips the prompt.
    /// </summary>
    internal void AllowExit()=>exiting=true;
    internal void ExitApplication()
    {
        // exiting is set before Shutdown, so the resulting OnClosing neither asks nor cancels.
        exiting=true;System.Windows.Application.Current.Shutdown();
    }
    void MinimizeToTray()
    {
        // Keep the visible window until the notification area has accepted the
        // icon; otherwise a tray-service failure can make the whole app vanish.
        try
        {
            // Created once, with its restore and exit actions wired to this window.
            tray??=new(RestoreFromTray,ExitApplication);
            if(!tray.EnsureVisible()){Notify("无法显示系统托盘图标，窗口保持打开。请稍后重试。");return;}
            // A minimized window is remembered as Normal, so restoring from the tray never brings
            // back a minimized window.
            trayRestoreState=WindowState==WindowState.Maximized?WindowState.Maximized:WindowState.Normal;Hide();ShowInTaskbar=false;
        }
        catch(Exception ex)when(ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            Notify("无法最小化到系统托盘，窗口保持打开。");RestoreFromTray();
        }
    }
    void RestoreFromTray()
    {
        // Does nothing after close or during exit.
        if(closed||exiting)return;
        ShowInTaskbar=true;WindowState=trayRestoreState;Show();Activate();ScheduleRefresh();
    }
    void Update()
    {
        // Both the overlay and the closed window suppress reconciliation.
        if(restoringLogin||closed)return;
        if(startupBlocked)
        {
            // The user chooses when to retry. Do not flicker back into a half-empty
            // shell or a sign-in prompt unless the server has authoritatively decided it.
            if(Model.SignedIn||Model.RecoveryKind==HoopConnectionErrorKind.Authentication)CompleteStartup();
            return;
        }
        RefreshInstalledUpdate();
        Media.CheckOwner();
        if(Model.SignedIn&&Model.Api is{} signedIn)
        {
            var uiPreferences=signedIn.UiPreferences;
            // Keep one durable local hint so the next start paints the last Hoop's mode.
            var appearanceKey=signedIn.Origin+"|"+uiPreferences+"|"+Model.SanAppearance+"|"+HoopCore.HoopWebTheme.Resolve(Model.SanAppearance?.Theme??uiPreferences.AppearanceMode,DateTime.Now.Hour);
            if(observedAppearance!=appearanceKey)
            {
                observedAppearance=appearanceKey;
                // SanTheme is applied only when the signed-in origin matches SanAppearance.Origin;
                // otherwise it is cleared with null.
                HoopAppearance.SharedAccessibility(uiPreferences.ReduceMotion,uiPreferences.ReduceTransparency);HoopAppearance.SanTheme(signedIn.Origin==SanAppearance.Origin?Model.SanAppearance:null);HoopAppearance.SharedTheme(uiPreferences.AppearanceMode);
                HoopAppearance.RememberForOrigin(signedIn.Origin,uiPreferences,Model.SanAppearance);
            }
        }
        if(webPreferred&&!Preview)
        {
            // While the workspace is visible, only the host status needs updating.
            if(WorkspaceHost.Visibility==Visibility.Visible)
            {
                UpdateWebHostStatus();
                return;
            }
            // In web mode with a connected API, the workspace is reopened unless the Door is being
            // edited or bound.
            if(Model.Api is{} webApi&&!Door.Editing&&!Door.Binding)
            {
                OpenWebWorkspace(webApi.Address);
                return;
            }
        }
        rail.Rebuild();
        // The width is replaced only when it differs, which avoids needless layout passes.
        if(RailColumn.Width.Value!=rail.PreferredWidth)RailColumn.Width=new GridLength(rail.PreferredWidth);
        if(DoorRequired)
        {
            // Settings and Drafts remain usable while sign-in is required.
            if(Page is HoopPage.Settings or HoopPage.Drafts){lastState=Model.State;return;}
            // The Door is rebuilt when another page or a login view is showing or its shape
            // changed; otherwise it refreshes in place.
            if(Page!=HoopPage.Door||hoopPageOpen||Door.Shape!=Door.CurrentShape)Show(HoopPage.Door);
            else Door.Refresh();
        }
        else if(!hoopPageOpen)
        {
            // After sign-in the Door gives way to the shared page unless it is being edited or
            // bound. Apps is rebuilt to reflect the new state.
            if(Page==HoopPage.Door&&!Door.Editing&&!Door.Binding)OpenSharedPage("/");
            else if(Page==HoopPage.Apps)Show(HoopPage.Apps);
        }
        lastState=Model.State;
        ProvisionNetwork();
        // Posted rather than run inline, so the import opens after this Update returns.
        if(pendingNetworkImport is not null&&!DoorRequired)Dispatcher.InvokeAsync(OpenPendingNetworkImport);
    }
    void RefreshInstalledUpdate()
    {
        if(Preview||UpdateBanner is null)return;
        // The banner appears when a replacement copy is installed or the updater has one ready.
        var available=InstalledCopy.HasInstalledReplacement()||Model.UpdateReady is not null;
        UpdateBanner.Visibility=available?Visibility.Visible:Visibility.Collapsed;
        if(!available)return;
        // Any work in progress disables the restart button and changes its text and tooltip.
        var working=Model.Busy||Model.CreatingConversation||Model.LoadingConversation||Model.Run.Working;
        UpdateBannerText.Text=working?"新版本已准备好；当前工作完成后可以更新":"新版本已准备好，更新会保留对话、草稿和后台任务";
        UpdateBannerButton.IsEnabled=!working;
        UpdateBannerButton.ToolTip=working?"请等当前这次工作完成后再更新":"重新打开 Hoop 以加载新版本";
    }
    void RestartForUpdate(object sender,RoutedEventArgs e)
    {
        var installed=InstalledCopy.HasInstalledReplacement();
        if(!installed&&Model.UpdateReady is null){RefreshInstalledUpdate();return;}
        if(Model.Busy||Model.CreatingConversation||Model.LoadingConversation||Model.Run.Working)
        {
            Notify("当前工作还在进行，完成后再点一次更新；后台任务不会被关闭。");return;
        }
        // An installed copy is launched with the current arguments, minus the executable path.
        // Otherwise the updater applies the new version.
        var started=installed
            ?InstalledCopy.LaunchCurrent([..Environment.GetCommandLineArgs().Skip(1)])
            :Updater.ApplyNow(Program.Version());
        // The app exits only after the new version has started.
        if(!started){Notify("新版本没有启动成功，当前窗口保持不变。");return;}
        ExitApplication();
    }
    void ProvisionNetwork()
    {
        // Runs once per HoopApi instance while connected; a new instance provisions again.
        if(Preview||Model.Api is not{} api||!Model.Connected||provisionedFor==api)return;
        provisionedFor=api;
        network??=new(this);
        // Fire-and-forget; ProvisionNetworkAsync absorbs the expected failures.
        _=ProvisionNetworkAsync(network);
    }
    static async Task ProvisionNetworkAsync(NetworkPage page)
    {
        // Only network, connection and import exceptions are swallowed; any other exception still
        // surfaces.
        try{await page.ProvisionAsync();}
        catch(Exception ex)when(ex is NetworkException or HoopConnectionException or HoopImportException){}
    }
    void ScheduleRefresh()
    {
        if(Preview)return;
        refresh.Stop();
        // Polling stays off while the web workspace is showing.
        if(webPreferred&&WorkspaceHost.Visibility==Visibility.Visible)return;
        var visible=IsVisible&&WindowState!=WindowState.Minimized;
        // For example, a visible but inactive window polls every 60 s, and a hidden or minimized
        // window polls every 120 s whatever its focus.
        refresh.Interval=RefreshInterval(visible,IsActive);
        refresh.Start();
    }
    void ApplyWindowAppearance()
    {
        // The handle is zero before the window source is initialized, so nothing is applied until
        // OnSourceInitialized.
        var handle=new WindowInteropHelper(this).Handle;if(handle==IntPtr.Zero)return;
        var dark=HoopAppearance.Dark?1:0;DwmSetWindowAttribute(handle,DwmwaUseImmersiveDarkMode,ref dark,sizeof(int));
        var backdrop=SystemBackdropMica;DwmSetWindowAttribute(handle,DwmwaSystemBackdropType,ref backdrop,sizeof(int));
    }
}
