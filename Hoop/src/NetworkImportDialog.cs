using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using HoopCore;
using Microsoft.Win32;

namespace Hoop;

/// <summary>Bounded, explicit import/edit flow: preview, save, and connection are distinct steps.</summary>
public sealed class NetworkImportDialog : Window
{
    private const int Limit = 2_000_000;
    private readonly NetworkClient client;
    private readonly string? profileId;
    private readonly TextBox source = new();
    /// <summary>
    /// Only ChooseFile checks this byte count, against the file's length on disk before reading it;
    /// pasted text has no size check here.
    /// </summary>
    private readonly TextBlock preview;
    private readonly TextBlock notice;
    private readonly StackPanel stack;
    private readonly ActionButton save;
    private readonly ActionButton connect;
    private readonly ActionButton read;
    private string content = string.Empty;
    /// <summary>
    /// Holds the reply of the latest preview that finished while still current. Save and connect
    /// are enabled only while it reports Ok, and SaveAsync takes the import name from it.
    /// </summary>
    private HoopNetworkReply? previewReply;
    /// <summary>
    /// Once set, the source box becomes read-only and reading is disabled, so later saves cannot
    /// change what was stored. A later connect attempt reuses this id instead of saving again.
    /// </summary>
    private string? savedProfileId;
    private bool busy;
    /// <summary>
    /// Each preview, save or text edit increments this. Async work keeps the value it started with
    /// and drops its results if the value has moved on, so an older reply cannot overwrite newer
    /// state.
    /// </summary>
    private int generation;

    /// <summary>Creates an edit window without automatically reconnecting existing networking.</summary>
    public NetworkImportDialog(NetworkClient client, string? profileId, string? initialSource)
    {
        this.client = client;
        this.profileId = profileId;
        Title = profileId == null ? "导入网络配置" : "编辑网络配置";
        Width = 520; Height = 300; ResizeMode = ResizeMode.NoResize; WindowStartupLocation = WindowStartupLocation.CenterOwner; ShowInTaskbar = false;
        SetResourceReference(BackgroundProperty, "Hoop.Background");
        stack = new StackPanel { Orientation = Orientation.Vertical, Margin = new Thickness(24, 22, 24, 20) };
        stack.Children.Add(PageLayout.Text(Title, 19, 600, "Hoop.Label"));
        var hint = PageLayout.Text("粘贴链接或 JSON，先读取预览，再明确保存。不会自动连接。", 12, 400, "Hoop.Secondary");
        hint.Margin = new Thickness(0, 10, 0, 0);
        stack.Children.Add(hint);
        source.Text = initialSource ?? string.Empty;
        source.FontFamily = HoopAppearance.Text;
        source.FontSize = 13;
        source.Padding = new Thickness(10, 8, 10, 8);
        source.Margin = new Thickness(0, 12, 0, 0);
        AutomationProperties.SetName(source, "配置链接或 JSON");
        preview = PageLayout.Text("读取配置后，这里会显示协议和安全的配置名称。", 13, 400, "Hoop.Secondary");
        preview.Margin = new Thickness(0, 12, 0, 0);
        notice = PageLayout.Text(string.Empty, 12, 400, "Hoop.Secondary");
        notice.Margin = new Thickness(0, 8, 0, 0);
        // Edits made while busy are ignored because the box is read-only then. Any other edit
        // discards the previewed content, so a save can never send text that was not previewed.
        source.TextChanged += (_, _) => { if (busy) return; generation++; previewReply = null; content = string.Empty; notice.Text = "内容已改变，请重新读取预览。"; Refresh(); };
        stack.Children.Add(source);
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
        row.Children.Add(new SymbolButton("doc.text", "选择文件", "选择 JSON 配置文件", ChooseFile));
        read = new ActionButton("读取预览", ReadPreview) { Margin = new Thickness(8, 0, 0, 0) };
        row.Children.Add(read);
        stack.Children.Add(row);
        stack.Children.Add(preview);
        stack.Children.Add(notice);
        save = new ActionButton("保存", () => Save(false));
        connect = new ActionButton(profileId == null ? "保存并连接" : "重试连接", () => Save(true)) { Margin = new Thickness(8, 0, 0, 0) };
        // Closing reports true when a profile was already saved, even if its connection failed, so
        // the caller can tell that something changed.
        var close = new ActionButton("取消", () => DialogResult = savedProfileId != null) { Margin = new Thickness(8, 0, 0, 0) };
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 16, 0, 0) };
        actions.Children.Add(save); actions.Children.Add(connect); actions.Children.Add(close);
        stack.Children.Add(actions);
        Surface = new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Content = Surface;
        Refresh();
        // Text passed in at construction is previewed as soon as the window loads, without waiting
        // for a click.
        if (!string.IsNullOrWhiteSpace(initialSource)) Loaded += (_, _) => ReadPreview();
    }

    /// <summary>The scrollable content surface of the dialog.</summary>
    public FrameworkElement Surface { get; }

    private void Refresh()
    {
        // Saving needs a successful preview, no work in flight, and nothing saved yet. Connect
        // needs a successful preview and no work in flight; when editing it retries the connection.
        save.IsEnabled = previewReply?.Ok == true && !busy && savedProfileId == null;
        connect.IsEnabled = previewReply?.Ok == true && !busy;
        read.IsEnabled = !busy && savedProfileId == null;
        // After a save the input stays frozen, so the only action left is to retry the connection.
        source.IsReadOnly = busy || savedProfileId != null;
        preview.Text = previewReply is { Ok: true } reply
            ? $"预览：{reply.Name ?? "未命名配置"} · {reply.ProtocolName ?? "协议未知"}"
            : "读取配置后，这里会显示协议和安全的配置名称。";
    }

    private void ReadPreview()
    {
        if (busy || savedProfileId != null) return;
        string input = source.Text.Trim();
        if (input.Length == 0) { notice.Text = "请输入链接或 JSON。"; return; }
        busy = true; notice.Text = "正在读取配置预览…"; Refresh();
        int token = ++generation;
        // The task is not awaited. ReadPreviewAsync handles the expected failures itself and
        // updates the UI when it ends.
        _ = ReadPreviewAsync(input, token);
    }

    private async Task ReadPreviewAsync(string input, int token)
    {
        try
        {
            string normalized = await NormalizeAsync(input);
            var reply = await client.RunAsync("preview-import", new Dictionary<string, string> { ["content"] = normalized });
            // Checked after both awaits, because a text edit or a newer request may have changed
            // generation meanwhile.
            if (token != generation) return;
            content = normalized; previewReply = reply; notice.Text = reply.Ok ? "已读取，确认后才会保存。" : reply.Error ?? "配置无法读取。";
        }
        catch (Exception ex) when (ex is NetworkException or HoopImportException or HttpRequestException or IOException or UriFormatException or OperationCanceledException)
        {
            if (token != generation) return;
            content = string.Empty; previewReply = null; notice.Text = ex is NetworkException n ? n.Message : HoopVpnImport.Message(ex);
        }
        // Only the current operation clears busy, so a stale one cannot re-enable the buttons
        // while newer work runs.
        if (token == generation) { busy = false; Refresh(); }
    }

    private void Save(bool connect)
    {
        // Also blocks double clicks, because busy is set before the first await.
        if (busy || previewReply is not { Ok: true }) return;
        busy = true; notice.Text = "正在保存…"; Refresh();
        int token = ++generation; _ = SaveAsync(connect, token);
    }

    private async Task SaveAsync(bool alsoConnect, int token)
    {
        try
        {
            var arguments = new Dictionary<string, string> { ["content"] = content };
            // An edit addresses the existing profile by id. An import sends the previewed name
            // instead, or an empty string when the preview gave none.
            if (profileId != null) arguments["id"] = profileId; else arguments["name"] = previewReply?.Name ?? string.Empty;
            // If an earlier save succeeded but its connect failed, a second click skips saving
            // again. For example, import returns id "a", connect fails, and the next click sends
            // only connect with id "a".
            var reply = savedProfileId is { } savedId
                ? new HoopNetworkReply { Ok = true, SelectedId = savedId }
                : await client.RunAsync(profileId == null ? "import" : "edit", arguments);
            if (token != generation) return;
            if (!reply.Ok) { notice.Text = reply.Error ?? reply.Detail ?? "保存没有完成。"; busy = false; Refresh(); return; }
            // Stays null if the reply carries no SelectedId, and then the save button stays
            // enabled.
            savedProfileId = reply.SelectedId;
            if (alsoConnect)
            {
                // An edit connects the edited profile. A save that returns no id cannot be
                // connected. The profile is kept and the dialog stays open.
                string? id = profileId ?? reply.SelectedId; if (id == null) { notice.Text = "配置已保存，但未取得可连接的配置。"; busy = false; Refresh(); return; }
                var connection = await client.RunAsync("connect", new Dictionary<string, string> { ["id"] = id });
                if (token != generation) return;
                if (!connection.Ok) { notice.Text = connection.Error ?? connection.Detail ?? "配置已保存，但连接没有完成。"; busy = false; Refresh(); return; }
            }
            // Setting DialogResult closes the dialog as a success, but only after the save and any
            // requested connect both report Ok.
            notice.Text = alsoConnect ? "已保存，并已发起连接。" : "已保存配置。"; busy = false; Refresh(); DialogResult = true;
        }
        catch (NetworkException) { if (token == generation) { notice.Text = "保存结果尚未确认，请刷新配置列表。"; busy = false; Refresh(); } }
    }

    private void ChooseFile()
    {
        if (busy || savedProfileId != null) return;
        var dialog = new OpenFileDialog { Filter = "JSON|*.json", Multiselect = false };
        // ShowDialog returns a nullable bool, so both cancel (false) and null end here.
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            var info = new FileInfo(dialog.FileName);
            // Checking the length before reading keeps an oversized file out of memory. The limit
            // is 2,000,000 bytes, reported to the user as 2 MB.
            if (info.Length > Limit) { notice.Text = "配置文件超过 2 MB。"; return; }
            // Setting Text fires TextChanged, which clears the old preview. The ReadPreview call
            // that follows then starts a fresh preview.
            source.Text = File.ReadAllText(dialog.FileName);
            ReadPreview();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { notice.Text = "无法读取所选文件。"; }
    }

    /// <summary>
    /// Links and JSON files both go through HoopVpnImport.LoadAsync, and its text result is what
    /// the preview and the save send as content.
    /// </summary>
    private static Task<string> NormalizeAsync(string input) => HoopVpnImport.LoadAsync(input, null);
}
