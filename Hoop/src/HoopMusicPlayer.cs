/*
 * Plays audio from the signed-in Hoop API. Each track is downloaded into a cache file named by a
 * hash of server origin and path, then played by a manually controlled MediaElement inside a grid
 * that is collapsed while no track is set. Public commands, the media events and a background
 * timer update the flags opened, requested and Playing and the State text. Each such change calls
 * Raise, which sets visibility and fires Changed so every control panel built by BuildControls
 * redraws. A queue copied from the playlist drives previous, next and automatic advance, and
 * CheckOwner stops playback once the shell's API object changes.
 */
using System.Runtime.InteropServices;
using System.Windows.Automation;
using System.Windows.Interop;
using System.Windows.Threading;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Hoop;

public sealed class HoopMusicPlayer : IDisposable
{
    readonly IHoopShell shell;
    /// <summary>
    /// The volume starts from the saved setting, which the volume slider writes back.
    /// </summary>
    readonly MediaElement player = new() { LoadedBehavior = MediaState.Manual, UnloadedBehavior = MediaState.Stop, Volume = HoopSettings.Number("native.music.volume", 0.8) };
    /// <summary>
    /// Each 450 ms tick checks whether playback has advanced and refreshes the displayed time.
    /// </summary>
    readonly DispatcherTimer clock = new(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(450) };
    readonly Grid root = new() { Visibility = Visibility.Collapsed, Background = new SolidColorBrush(Color.FromArgb(132, 12, 13, 14)) };
    /// <summary>
    /// One source per PlayAsync call; it is cancelled when a newer load starts or Stop runs.
    /// </summary>
    CancellationTokenSource? loading;
    /// <summary>
    /// The API object that loaded the current track; CheckOwner and PlayAsync compare it with
    /// shell.Model.Api.
    /// </summary>
    HoopCore.HoopApi? owner;
    System.Text.Json.Nodes.JsonObject[] queue = Array.Empty<System.Text.Json.Nodes.JsonObject>();
    int index = -1;
    /// <summary>
    /// opened is true once MediaOpened fired for the current source. requested records that
    /// playback is wanted even before the media opens, so Open can start it.
    /// </summary>
    bool opened, requested;
    bool disposed;
    /// <summary>
    /// Position at the last tick; Playing turns true only after the position moves past it.
    /// </summary>
    double observed;

    public bool Playing { get; private set; }
    public string State { get; private set; } = "尚未播放";
    public System.Text.Json.Nodes.JsonObject? Track { get; private set; }
    public double Duration => opened && player.NaturalDuration.HasTimeSpan ? player.NaturalDuration.TimeSpan.TotalSeconds : 0;
    public double Position => opened ? player.Position.TotalSeconds : 0;
    public FrameworkElement Element => root;
    public event Action? Changed;

    /// <summary>
    /// The element holds the media element and the compact controls, and shows only while a track
    /// is loaded.
    /// </summary>
    public HoopMusicPlayer(IHoopShell shell)
    {
        this.shell = shell;
        player.MediaOpened += Open;
        player.MediaEnded += Ended;
        player.MediaFailed += Failed;
        clock.Tick += Tick;
        root.Children.Add(player);
        root.Children.Add(BuildControls(compact: true));
    }

    public void CheckOwner()
    {
        // Stops when shell.Model.Api is no longer the object that loaded the track, including when
        // it is null.
        if (owner is not null && owner != shell.Model.Api) Stop();
    }

    internal void PreviewTrack()
    {
        if (!shell.Preview) return;
        // Fills a sample track without loading media, so the layout can be shown; opened stays
        // false, so the seek slider stays disabled.
        Track = new() { ["title"] = "一首歌", ["artist"] = "乐队" };
        State = "合成播放界面预览";
        Raise();
    }

    void Raise()
    {
        root.Visibility = Track is null ? Visibility.Collapsed : Visibility.Visible;
        Changed?.Invoke();
    }

    public async Task PlayAsync(System.Text.Json.Nodes.JsonObject track, IEnumerable<System.Text.Json.Nodes.JsonObject> playlist)
    {
        if (shell.Preview || disposed) return;
        HoopCore.HoopApi api = shell.Model.Api ?? throw new InvalidOperationException("请先登录 Hoop。");
        string path = HoopCore.HoopMusic.Path(HoopCore.HoopWorkspaceApi.Text(track, "path"));
        // The queue holds deep copies of at most 5000 entries, so later edits to the caller's
        // objects do not reach it. Entries are matched against the path after HoopMusic.Path.
        queue = playlist.Take(5000).Select(t => t.DeepClone().AsObject()).ToArray();
        index = Array.FindIndex(queue, t => HoopCore.HoopWorkspaceApi.Text(t, "path") == path);
        // A track that is not in the playlist becomes a one-track queue.
        if (index < 0) { queue = new[] { track.DeepClone().AsObject() }; index = 0; }
        // If the same track is already open for the same API, playback resumes without reloading,
        // though the queue was still replaced.
        if (opened && owner == api && HoopCore.HoopWorkspaceApi.Text(Track, "path") == path) { Resume(); return; }
        loading?.Cancel();
        loading?.Dispose();
        loading = new();
        var token = loading.Token;
        // The old source is cleared before the download so the previous track stops. requested is
        // set so Open starts the new track once it opens.
        player.Stop();
        player.Source = null;
        opened = false;
        Playing = false;
        requested = true;
        owner = api;
        Track = track.DeepClone().AsObject();
        State = "正在载入音乐…";
        Raise();
        try
        {
            string cache = HoopPaths.Cache("hoop-music");
            Directory.CreateDirectory(cache);
            // The name is the hex SHA-256 of origin + "/" + path plus the path's extension. For
            // example, "a/b.mp3" gives 64 hex characters + ".mp3", so the same file from the same
            // server reuses one cache name.
            string name = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(api.Origin + "/" + path))) + Path.GetExtension(path);
            string file = Path.Combine(cache, name);
            await api.DownloadBoundedAsync("/api/mind/files/get?path=" + HoopCore.HoopApi.Query(path), file, 256_000_000, token);
            token.ThrowIfCancellationRequested();
            // If the player was disposed or the API changed during the download, playback does not
            // start.
            if (disposed || api != shell.Model.Api) return;
            player.Source = new(file);
            clock.Start();
            player.Play();
        }
        catch (OperationCanceledException) { }
        catch (Exception error) when (error is HoopCore.HoopConnectionException or IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
        {
            // An error is reported only when this load was not superseded.
            if (!token.IsCancellationRequested) { State = "音乐未能载入：" + error.Message; requested = false; Raise(); }
        }
    }
    public void Pause() { requested = false; if (!opened) return; Playing = false; player.Pause(); State = "已暂停"; Raise(); }
    /// <summary>
    /// Resetting observed means Tick marks Playing only after real progress from here.
    /// </summary>
    public void Resume() { requested = true; if (!opened) return; observed = Position; player.Play(); State = "等待播放回执…"; Raise(); }
    /// <summary>
    /// The target comes from HoopMusic.Position using Duration. observed is reset so the jump is
    /// not read as playback progress.
    /// </summary>
    public void Seek(double seconds) { if (!opened) return; player.Position = TimeSpan.FromSeconds(HoopCore.HoopMusic.Position(seconds, Duration)); observed = Position; Raise(); }
    public async Task StepAsync(int direction)
    {
        if (queue.Length == 0) return;
        // The next index comes from HoopMusic.Next, and the queue is passed back as the playlist,
        // so PlayAsync rebuilds it from copies.
        await PlayAsync(queue[HoopCore.HoopMusic.Next(index, queue.Length, direction)], queue);
    }
    public void Stop()
    {
        // The download is cancelled, but its source is disposed only by the next PlayAsync or by
        // Dispose.
        loading?.Cancel();
        player.Stop();
        player.Source = null;
        clock.Stop();
        opened = false;
        requested = false;
        Playing = false;
        Track = null;
        queue = Array.Empty<System.Text.Json.Nodes.JsonObject>();
        index = -1;
        owner = null;
        State = "尚未播放";
        Raise();
    }
    /// <summary>
    /// Each call builds a new panel bound to this player. The compact one lives inside the player's
    /// own grid; others are full-size page panels.
    /// </summary>
    public FrameworkElement BuildControls(bool compact = false)
    {
        StackPanel panel = new()
        {
            Margin = compact ? new(66, 8, 18, 10) : new(0, 10, 0, 12)
        };
        TextBlock title = PageLayout.Text("尚未播放", compact ? 13 : 18, 500, "Hoop.Label"), line = PageLayout.Text("", 12, 400, "Hoop.Secondary");
        WrapPanel row = new();
        void button(string label, Action action) => row.Children.Add(new ActionButton(label, action) { Margin = new(0, 5, 8, 5) });
        panel.Children.Add(title);
        panel.Children.Add(line);
        panel.Children.Add(row);
        button("上一首", () => _ = StepAsync(-1));
        // The toggle follows requested rather than Playing, so a press while loading or waiting
        // for the receipt pauses.
        button("播放 / 暂停", () => { if (requested) Pause(); else Resume(); });
        button("下一首", () => _ = StepAsync(1));
        button("停止音乐", Stop);
        if (compact) button("打开音乐库", () => shell.Show(HoopPage.Study));
        // The seek value is a fraction of Duration from 0 to 1; the volume also runs from 0 to 1.
        Slider seek = new() { Minimum = 0, Maximum = 1, MinWidth = 150, Margin = new(0, 7, 10, 5) }, volume = new() { Minimum = 0, Maximum = 1, Value = player.Volume, Width = 100, Margin = new(0, 5, 10, 5) };
        AutomationProperties.SetName(seek, compact ? "迷你播放器进度" : "音乐播放进度");
        panel.Children.Add(seek);
        AutomationProperties.SetName(volume, compact ? "迷你播放器音量" : "音乐播放音量");
        row.Children.Add(PageLayout.Text("音量", 12, 400, "Hoop.Label"));
        row.Children.Add(volume);
        // draw sets slider values, which raises ValueChanged. Without this guard, a redraw at 0.5
        // of a 200-second track would call Seek(100) and rewrite the volume setting.
        bool drawing = false;
        // A slider value of 0.25 on a 240-second track seeks to 60 seconds.
        seek.ValueChanged += (_, _) => { if (!drawing && opened) Seek(seek.Value * Duration); };
        volume.ValueChanged += (_, _) =>
        {
            if (shell.Preview || drawing) return;
            player.Volume = volume.Value;
            HoopSettings.SetNumber("native.music.volume", volume.Value);
            Raise();
        };
        void draw()
        {
            drawing = true;
            title.Text = Track is null ? "尚未播放" : HoopCore.HoopWorkspaceApi.Text(Track, "title", HoopCore.HoopWorkspaceApi.Text(Track, "file"));
            line.Text = Track is null ? "播放控制只影响本机音乐。" : $"{State} · {TimeText(Position)} / {TimeText(Duration)} · {HoopCore.HoopWorkspaceApi.Text(Track, "artist")}";
            // With an unknown Duration of 0 the slider shows 0 instead of dividing by zero.
            seek.Value = Duration > 0 ? Math.Clamp(Position / Duration, 0, 1) : 0;
            seek.IsEnabled = opened;
            volume.Value = player.Volume;
            drawing = false;
        }
        // The compact panel subscribes for the player's lifetime. Full panels subscribe only while
        // loaded and unsubscribe on unload, so a discarded page stops being redrawn.
        if (compact) Changed += draw;
        panel.Loaded += (_, _) => { if (!compact) Changed += draw; draw(); };
        panel.Unloaded += (_, _) => { if (!compact) Changed -= draw; };
        // The first draw shows the current state even before Loaded fires.
        draw();
        return panel;
    }
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        Stop();
        loading?.Dispose();
    }
    void Open(object s, RoutedEventArgs e)
    {
        // Ignores an opened event after Stop cleared the source or after disposal.
        if (disposed || player.Source is null) return;
        opened = true;
        observed = 0;
        State = "媒体已打开";
        // Playback starts only if it is still wanted, so Pause during loading leaves the track
        // paused.
        if (requested) player.Play();
        Raise();
    }
    void Ended(object s, RoutedEventArgs e)
    {
        Playing = false;
        requested = false;
        State = "播放结束";
        Raise();
        // Advances automatically only when the queue has more than one track.
        if (queue.Length > 1) _ = StepAsync(1);
    }
    void Failed(object s, ExceptionRoutedEventArgs e)
    {
        // Track is kept, so the panel stays visible showing the failure text.
        opened = false;
        Playing = false;
        requested = false;
        State = "Windows 无法播放此格式，可从文件页下载后打开。";
        Raise();
    }
    void Tick(object? s, EventArgs e)
    {
        // Playing is set once the position has moved more than 10 ms since the last tick; for
        // example, observed 12.30 and position 12.75 counts as playing.
        if (opened && requested && Position > observed + 0.01) { Playing = true; State = "正在本机播放"; }
        observed = Position;
        Raise();
    }
    /// <summary>
    /// NaN, infinity and negative values show as 0:00; 75.4 seconds shows as 1:15 and 3725 as
    /// 1:02:05.
    /// </summary>
    internal static string TimeText(double value) => TimeSpan.FromSeconds(Math.Max(0, double.IsFinite(value) ? value : 0)) is var time && time.TotalHours >= 1
        ? $@"{(int)time.TotalHours}:{time:mm\:ss}" : time.ToString(@"m\:ss");
}
