using System.Runtime.InteropServices;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;

namespace Hoop;

/// <summary>
/// The notification-area icon, through Shell_NotifyIcon and a hidden window that receives its
/// clicks. A left click restores the window; a right click offers restore and exit. When
/// Explorer restarts, the icon is added again.
/// </summary>
public sealed class TrayIcon : IDisposable
{
    const int NimAdd = 0, NimDelete = 2, NifMessage = 1, NifIcon = 2, NifTip = 4, Callback = 0x8000 + 1,
        WmLButtonUp = 0x0202, WmRButtonUp = 0x0205, IdiApplication = 32512;
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct NotifyIconData
    {
        public int Size; public nint Window; public int Id, Flags, CallbackMessage; public nint Icon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Tip;
        public int State, StateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string Info;
        public int Version;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string InfoTitle;
        public int InfoFlags; public Guid Item; public nint BalloonIcon;
    }
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)] static extern bool Shell_NotifyIcon(int message, ref NotifyIconData data);
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)] static extern nint ExtractIcon(nint instance, string file, int index);
    [DllImport("user32.dll")] static extern nint LoadIcon(nint instance, nint name);
    [DllImport("user32.dll")] static extern bool DestroyIcon(nint icon);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int RegisterWindowMessage(string name);
    [DllImport("user32.dll")] static extern bool SetForegroundWindow(nint window);

    readonly Action restore, exit;
    readonly HwndSource window;
    readonly nint icon;
    readonly bool ownIcon;
    readonly int taskbarCreated = RegisterWindowMessage("TaskbarCreated");
    bool added, disposed;

    public TrayIcon(Action restore, Action exit)
    {
        this.restore = restore; this.exit = exit;
        // A plain hidden top-level window: unlike a message-only one it also hears TaskbarCreated.
        window = new HwndSource(new HwndSourceParameters("Hoop tray") { Width = 0, Height = 0, WindowStyle = 0 });
        window.AddHook(Hook);
        // The program's own icon, or the system's application icon when the file carries none.
        var own = ExtractIcon(0, Environment.ProcessPath ?? string.Empty, 0);
        ownIcon = own > 1;
        icon = ownIcon ? own : LoadIcon(0, IdiApplication);
    }

    /// <summary>Adds the icon if it is not showing; false when the notification area refused it.</summary>
    public bool EnsureVisible()
    {
        if (disposed) return false;
        if (added) return true;
        var data = Data();
        data.Flags = NifMessage | NifIcon | NifTip; data.CallbackMessage = Callback; data.Icon = icon; data.Tip = "Hoop";
        return added = Shell_NotifyIcon(NimAdd, ref data);
    }

    NotifyIconData Data() => new() { Size = Marshal.SizeOf<NotifyIconData>(), Window = window.Handle, Id = 1, Tip = "", Info = "", InfoTitle = "" };

    nint Hook(nint hwnd, int message, nint wParam, nint lParam, ref bool handled)
    {
        if (message == taskbarCreated && added) { added = false; EnsureVisible(); }
        else if (message == Callback && (int)lParam == WmLButtonUp) { restore(); handled = true; }
        else if (message == Callback && (int)lParam == WmRButtonUp) { Menu(); handled = true; }
        return 0;
    }

    void Menu()
    {
        var menu = new ContextMenu { Placement = PlacementMode.MousePoint };
        var open = new MenuItem { Header = "打开 Hoop" }; open.Click += delegate { restore(); };
        var quit = new MenuItem { Header = "退出 Hoop" }; quit.Click += delegate { exit(); };
        menu.Items.Add(open); menu.Items.Add(quit);
        menu.IsOpen = true;
        // The menu closes on an outside click only when its own window is in the foreground.
        if (System.Windows.PresentationSource.FromVisual(menu) is HwndSource source) SetForegroundWindow(source.Handle);
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        if (added) { var data = Data(); Shell_NotifyIcon(NimDelete, ref data); added = false; }
        if (ownIcon) DestroyIcon(icon);
        window.Dispose();
    }
}
