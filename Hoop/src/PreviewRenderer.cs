/*
 * Renders one preview page of the Windows shell to a PNG file, with no user interaction. Render
 * decodes the lowercased page name into a target, a pixel size and appearance values, and rejects
 * targets outside a fixed set of five. It then builds a preview MainWindow, fills its model with
 * fixture data through Install, and moves the window's content into a standalone surface.
 * Substrings of the name switch on extra states, and each change is followed by a measure and
 * arrange pass through Layout. After Drain runs queued dispatcher work, the surface is drawn into
 * a bitmap and encoded as PNG.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using HoopCore;

namespace Hoop;

public static class PreviewRenderer
{
    /// <summary>
    /// The output size comes from the decoded preview. The page text is matched only in lowercase,
    /// so "Settings-Data" behaves like "settings-data".
    /// </summary>
    public static void Render(string path, string page)
    {
        HoopSettings.ReadOnly = true;
        var name = page.ToLowerInvariant();
        var preview = HoopPreviewPage.Decode(name);
        // Only Apps, Network, Settings, Door and Drafts continue past this switch. Any other
        // target throws before any window is created.
        switch (preview.Target)
        {
            case HoopPreviewTarget.Apps:
            case HoopPreviewTarget.Network:
            case HoopPreviewTarget.Settings:
            case HoopPreviewTarget.Door:
            case HoopPreviewTarget.Drafts:
                break;
            default:
                throw new ArgumentException($"shared business or unknown preview is not rendered by the Windows shell: {page}");
        }
        HoopAppearance.PreviewDark = preview.Dark;
        HoopAppearance.PreviewTheme = preview.Theme;
        // Apply runs after both preview values are assigned, so it sees the dark flag and theme
        // together.
        HoopAppearance.Apply();
        var width = preview.Width;
        var height = preview.Height;
        var window = new MainWindow(preview: true);
        // Fixture data is installed before Show and before category selection, so the first
        // displayed page already has it.
        Install(window.Model, name);
        if (name.Contains("data", System.StringComparison.Ordinal))
            window.Settings.SelectCategory("data");
        // If the name contains both "data" and "advanced", this later call wins and the advanced
        // category stays selected.
        if (name.Contains("advanced", System.StringComparison.Ordinal))
            window.Settings.SelectCategory("advanced");
        window.Show(Target(preview.Target));
        // The import overlay is placed after Show, so it replaces whatever Show left in the main
        // pane.
        if (name.Contains("import", System.StringComparison.Ordinal))
            Overlay(window);
        if (name.Contains("creating", System.StringComparison.Ordinal))
            window.PreviewCreating();
        // A WPF element can have only one logical parent. The window's Content is cleared before
        // the element becomes the surface's Child, because reparenting an attached element would
        // throw.
        var content = window.Content as UIElement ?? throw new InvalidOperationException("preview: no content");
        window.Content = null;
        var surface = PageLayout.Surface("Hoop.Background");
        surface.Child = content;
        Layout(surface, width, height);
        // History opens only after the first layout, then gets its own layout pass.
        if (name.Contains("history", System.StringComparison.Ordinal))
        {
            window.PreviewOpenHistory();
            Layout(surface, width, height);
        }
        // Simulates streaming over 120 frames. The text is the frame's unit repeated min(frame,
        // 24) times: frame 5 gives 5 copies, frame 100 gives 24. The text grows until frame 24,
        // then keeps its length while the frame number inside it changes.
        if (name.Contains("stream", System.StringComparison.Ordinal))
        {
            window.Model.Busy = true;
            for (int frame = 1; frame <= 120; frame++)
            {
                var unit = $"流式输出第{frame}段，这段文字会不断增长，用来复现逐块到达时的界面重排。";
                window.Model.LiveText = string.Concat(Enumerable.Repeat(unit, Math.Min(frame, 24)));
                window.ForceUpdate();
                Layout(surface, width, height);
            }
            // Busy is cleared after the loop, so the final image shows the finished state followed
            // by a last relayout.
            window.Model.Busy = false;
            window.ForceUpdate();
            Layout(surface, width, height);
        }
        // The hover search runs after layout, because templates, and so the buttons inside them,
        // are built during measure.
        if (name.Contains("hover", System.StringComparison.Ordinal))
        {
            Hover(surface, "新对话");
            Layout(surface, width, height);
        }
        // Pending dispatcher work is flushed before the last layout, so the bitmap reflects it.
        Drain();
        Layout(surface, width, height);
        // At 96 DPI, one device-independent unit maps to one pixel, so the bitmap matches the
        // layout size exactly.
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(surface);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        // GetDirectoryName returns null for a root path, so the current directory is used instead.
        // File.Create then overwrites any existing file.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)) ?? ".");
        using var file = File.Create(path);
        encoder.Save(file);
    }

    /// <summary>
    /// Maps preview targets to shell pages. The Home target maps to Overview, and any unlisted
    /// value falls back to HoopPage.Home.
    /// </summary>
    private static HoopPage Target(HoopPreviewTarget target) => target switch
    {
        HoopPreviewTarget.Home => HoopPage.Overview,
        HoopPreviewTarget.Desk => HoopPage.Desk,
        HoopPreviewTarget.Desktop => HoopPage.Desktop,
        HoopPreviewTarget.Files => HoopPage.Files,
        HoopPreviewTarget.FilePreview => HoopPage.FilePreview,
        HoopPreviewTarget.Previews => HoopPage.Previews,
        HoopPreviewTarget.Memory => HoopPage.Memory,
        HoopPreviewTarget.Calendar => HoopPage.Calendar,
        HoopPreviewTarget.Tasks => HoopPage.Tasks,
        HoopPreviewTarget.Mail => HoopPage.Mail,
        HoopPreviewTarget.Talk => HoopPage.Talk,
        HoopPreviewTarget.Contacts => HoopPage.Contacts,
        HoopPreviewTarget.Study => HoopPage.Study,
        HoopPreviewTarget.Reader => HoopPage.Reader,
        HoopPreviewTarget.Phone => HoopPage.Phone,
        HoopPreviewTarget.Finance => HoopPage.Finance,
        HoopPreviewTarget.Trade => HoopPage.Trade,
        HoopPreviewTarget.Browser => HoopPage.Browser,
        HoopPreviewTarget.Network => HoopPage.Network,
        HoopPreviewTarget.Door => HoopPage.Door,
        HoopPreviewTarget.Settings => HoopPage.Settings,
        HoopPreviewTarget.SharedSettings => HoopPage.SharedSettings,
        HoopPreviewTarget.Drafts => HoopPage.Drafts,
        HoopPreviewTarget.Spaces => HoopPage.Spaces,
        HoopPreviewTarget.Apps => HoopPage.Apps,
        _ => HoopPage.Home,
    };

    /// <summary>
    /// Fills the model from substrings of the name, and order matters because later steps overwrite
    /// earlier ones. Names without "door" or "signed-out" get the signed-in fixture, and the
    /// terminal, settings, apps and home steps later clear its Notice. For "door-signin-error-2fa",
    /// the error message wins, but the two-factor flag is still passed as true.
    /// </summary>
    private static void Install(HoopRemoteModel model, string name)
    {
        if (!name.Contains("door", System.StringComparison.Ordinal)
            && !name.Contains("signed-out", System.StringComparison.Ordinal))
        {
            model.Identity = "Taylor";
            model.State = HoopConnectionState.Authenticated;
            model.Conversations = new[]
            {
                new HoopConversation("fixture-one", "继续我的产品工作：把 Hoop 的首页整理成可长期使用的形态",
                    false, new[] { "chat" }, null, null, null),
                new HoopConversation("fixture-two", "昨天读过的文档", false, new[] { "chat" },
                    Json("{\"state\":\"needs-review\"}"), null, null),
                new HoopConversation("fixture-three", "给这台电脑连接 VPN 的网络配置复查", true, new[] { "chat" }, null, null, null),
            };
            model.Conversation = "fixture-one";
            model.Notice = "上次发送结果待确认，草稿仍保留。请查看此对话，再到设置 → 本机草稿决定是否重发。";
        }
        if (name.Contains("door-signin", System.StringComparison.Ordinal))
            model.PreviewDoor("taylor.workspace.example", name.Contains("stale", System.StringComparison.Ordinal),
                name.Contains("error", System.StringComparison.Ordinal) ? "用户名或密码不对。请再试一次。"
                : name.Contains("2fa", System.StringComparison.Ordinal) ? "请输入验证器中的动态验证码，或一枚恢复码。"
                : string.Empty, name.Contains("2fa", System.StringComparison.Ordinal));
        if (name.Contains("conversation", System.StringComparison.Ordinal))
            model.Messages = new System.Collections.Generic.List<HoopCore.Markdown.HoopTranscriptMessage>
            {
                new HoopCore.Markdown.HoopTranscriptMessage(HoopCore.Markdown.HoopTranscriptRole.Owner,
                    "继续我在 Hoop 上开始的产品工作。"),
                new HoopCore.Markdown.HoopTranscriptMessage(HoopCore.Markdown.HoopTranscriptRole.Assistant,
                    "## 从哪里继续\n\n上次停在 **VPN 配置复查**，还剩两件事：\n\n1. 确认 TUN 接管 DNS\n" +
                    "2. 把这台电脑的连接结果写回 Hoop\n\n```bash\nhoop connect --check\nhoop connect --status\n```\n\n" +
                    "| 项目 | 状态 |\n| --- | --- |\n| 隧道 | 已通 |\n| DNS | 待确认 |\n\n" +
                    "> 关闭这台电脑不会停止 Hoop 上的工作。\n\n细节见 [连接说明](https://workspace.example/connect)。"),
            };
        // With "new" in the name, the run starts empty with no session id. Otherwise the run is
        // built by folding two steps: the first prompt is sent, then marked delivered.
        if (name.StartsWith("terminal", System.StringComparison.Ordinal))
        {
            model.Notice = string.Empty;
            model.Conversation = "fixture-one";
            if (name.Contains("new", System.StringComparison.Ordinal))
                model.PreviewRun("local", "C:\\Users\\taylor\\code\\hoop-site", null, TerminalRun.Empty);
            else
            {
                var run = TerminalRun.Empty;
                run = TerminalRunFold.OwnerSent(run, "p1", "把首页标题改成「Hoop 在你的电脑上」，然后跑一遍测试。", TerminalRunPhase.Running);
                run = TerminalRunFold.PromptReceived(run, "p1", "delivered");
                // Each event string is parsed through Json and folded into the run in array order.
                foreach (var frame in PreviewEvents)
                    run = TerminalRunFold.Event(run, Json(frame));
                // A "stopping" name requests a stop. Any other name instead queues a second prompt
                // sent in the Stopping phase.
                if (name.Contains("stopping", System.StringComparison.Ordinal))
                    run = TerminalRunFold.StopRequestedBy(run);
                else
                {
                    run = TerminalRunFold.OwnerSent(run, "p2", "顺便把副标题也改短一点。", TerminalRunPhase.Stopping);
                    run = TerminalRunFold.PromptReceived(run, "p2", "queued");
                }
                model.PreviewRun("local", "C:\\Users\\taylor\\code\\hoop-site", "s-20260924-fixture", run);
            }
        }
        if (name.Contains("settings", System.StringComparison.Ordinal)
            || name.Contains("apps", System.StringComparison.Ordinal)
            || name.StartsWith("home", System.StringComparison.Ordinal))
            model.Notice = string.Empty;
        // This check runs last, so "home-empty" keeps the signed-in state but shows no
        // conversations.
        if (name == "home-empty") model.Conversations = Array.Empty<HoopConversation>();
    }

    /// <summary>
    /// Seven event frames form one turn: a start, two live text deltas, and a grep call with its
    /// result. An edit call is then left pending, followed by a required owner decision on that
    /// item. The text deltas carry no version, seq or turn fields.
    /// </summary>
    private static readonly string[] PreviewEvents = new[]
    {
        """{"v":2,"seq":1,"turn":"t-01","type":"turn.start","prompt":"把首页标题改成「Hoop 在你的电脑上」，然后跑一遍测试。"}""",
        """{"type":"text","live":true,"delta":"先看一下首页现在的标题在哪里。"}""",
        """{"v":2,"seq":2,"turn":"t-01","type":"item","item":{"id":"i-01","kind":"tool_call","tool":"grep","input":{"pattern":"<h1","path":"src"},"state":"running"}}""",
        """{"v":2,"seq":3,"turn":"t-01","type":"item","item":{"id":"i-02","kind":"tool_result","callId":"i-01","ok":true,"output":"src/index.html:12: <h1>Hoop</h1>"}}""",
        """{"type":"text","live":true,"delta":"\n\n标题在 `src/index.html` 第 12 行。现在修改它："}""",
        """{"v":2,"seq":4,"turn":"t-01","type":"item","item":{"id":"i-03","kind":"tool_call","tool":"edit_file","input":{"path":"src/index.html","old_string":"<h1>Hoop</h1>","new_string":"<h1>Hoop 在你的电脑上</h1>"},"risk":["write"],"state":"pending"}}""",
        """{"v":2,"seq":5,"turn":"t-01","type":"owner-decision.required","itemId":"i-03","tool":"edit_file","risk":["write"],"reason":"write","state":"waiting-owner"}""",
    };

    /// <summary>
    /// The dialog surface is taken out of the dialog in the same way as the window content, then
    /// sized to 520 by 300 and centered 48 units from the top. It is shown only when MainPane is a
    /// ContentPresenter; otherwise nothing is placed.
    /// </summary>
    private static void Overlay(MainWindow window)
    {
        var dialog = new NetworkImportDialog(window.Network, null, "hy2://synthetic@vpn.example.test#My%20Hoop");
        var surface = dialog.Surface;
        dialog.Content = null;
        surface.Width = 520;
        surface.Height = 300;
        surface.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        surface.VerticalAlignment = System.Windows.VerticalAlignment.Top;
        surface.Margin = new Thickness(0, 48, 0, 0);
        if (window.MainPane is ContentPresenter presenter) presenter.Content = surface;
    }

    /// <summary>
    /// Measures and arranges at the origin with the fixed size, then UpdateLayout completes any
    /// layout still pending. Later steps such as the hover search and rendering rely on this.
    /// </summary>
    private static void Layout(FrameworkElement surface, int width, int height)
    {
        surface.Measure(new Size(width, height));
        surface.Arrange(new Rect(0, 0, width, height));
        surface.UpdateLayout();
    }

    /// <summary>
    /// Walks the visual tree depth first. The walk stops descending at a matching button but
    /// continues with its siblings, so every button whose ToolTip is exactly that string is marked
    /// hovered. A ToolTip that is not a string never matches.
    /// </summary>
    private static void Hover(DependencyObject root, string tooltip)
    {
        if (root is ActionButton button && button.ToolTip as string == tooltip)
        {
            button.ForceHovered();
            return;
        }
        var count = VisualTreeHelper.GetChildrenCount(root);
        for (int index = 0; index < count; index++)
            Hover(VisualTreeHelper.GetChild(root, index), tooltip);
    }

    /// <summary>
    /// A synchronous Invoke at ContextIdle returns only after the dispatcher has run queued work of
    /// higher priority, such as layout and rendering.
    /// </summary>
    private static void Drain()
        => System.Windows.Threading.Dispatcher.CurrentDispatcher.Invoke(delegate { }, System.Windows.Threading.DispatcherPriority.ContextIdle);

    /// <summary>
    /// Clone makes the element independent of the JsonDocument, which is disposed when the using
    /// block ends.
    /// </summary>
    private static System.Text.Json.JsonElement Json(string text)
    {
        using var document = System.Text.Json.JsonDocument.Parse(text);
        return document.RootElement.Clone();
    }
}
