/*
 * Builds the settings page as a scrolling stack: a header, a search box with an overlaid hint,
 * category tabs, and groups of navigation rows, each group tagged with a category and each row
 * with a keyword string. The selected category and the query are kept in fields that outlive one
 * Build call, so when a tab or a setting change asks the shell to show Settings again, both are
 * restored. A local Filter function shows the rows of the current category while the query is
 * empty, and otherwise shows keyword matches across all categories. It also hides groups that have
 * no visible rows and shows an empty-state line when nothing matches.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using HoopCore;

namespace Hoop;

public sealed class SettingsPage
{
    private readonly IHoopShell shell;
    private string category = "general";
    private string query = string.Empty;
    public SettingsPage(IHoopShell shell) => this.shell = shell;
    /// <summary>
    /// Changing the category also clears the query, so the new category is not filtered by an old
    /// search.
    /// </summary>
    public void SelectCategory(string value) { category = value; query = string.Empty; }

    public FrameworkElement Build()
    {
        var model = shell.Model;
        var scroll = PageLayout.PageStack(760, out var page);
        PageLayout.Header(page, "设置", "");
        // The box starts with the stored query so that a search survives the page being built
        // again.
        var search = new TextBox { Text = query, FontFamily = HoopAppearance.Text, FontSize = 14, Padding = new Thickness(12, 8, 12, 8) };
        AutomationProperties.SetName(search, "搜索设置");
        var searchHint = PageLayout.Text("搜索设置", 14, 400, "Hoop.Placeholder");
        // The hint sits in the same Grid cell on top of the TextBox, and turning hit testing off
        // lets clicks reach the box underneath.
        searchHint.IsHitTestVisible = false;
        searchHint.Margin = new Thickness(13, 9, 0, 0);
        var searchWell = new Grid();
        searchWell.Children.Add(search);
        searchWell.Children.Add(searchHint);
        PageLayout.Add(page, searchWell, 16);
        var tabs = new StackPanel { Orientation = Orientation.Horizontal };
        // Each tab's click handler captures its own id, sets the category, clears the query and
        // asks the shell to show Settings again; only the first tab has no left margin.
        foreach (var (id, label, symbol) in Categories) { var item = id; var tab = new SymbolButton(symbol, label, label + "设置", () => { category = item; query = string.Empty; shell.Show(HoopPage.Settings); }) { Selected = category == item, Margin = new Thickness(tabs.Children.Count == 0 ? 0 : 8, 0, 0, 0) }; tabs.Children.Add(tab); }
        PageLayout.Add(page, tabs, 16);
        var cards = new List<Card>();
        cards.Add(Add(page, "general",
            (PageLayout.NavigationRow("关闭窗口时", HoopCloseBehavior.Title(HoopCloseBehavior.Parse(HoopSettings.Text("hoop.window.close"))), "macwindow", () =>
            {
                // The returned index follows the button order: 0 means ask, 1 minimize, 2 exit;
                // cancel or any other result leaves the setting unchanged.
                var choice = HoopDialog.Choose(shell.Host, "关闭窗口时",
                    "选择点击右上角关闭按钮后的行为。最小化后收进右下角系统托盘，点击托盘图标可恢复。",
                    "每次询问", "最小化到托盘", "彻底退出", "取消");
                if (choice is 0 or 1 or 2)
                {
                    var value = choice switch { 1 => "minimize", 2 => "exit", _ => "ask" };
                    HoopSettings.SetText("hoop.window.close", value);
                    shell.Show(HoopPage.Settings);
                }
            }), "关闭 退出 最小化 托盘 记住 窗口"),
            (PageLayout.NavigationRow("键盘快捷键", "共享网页负责对话和输入；这里保留系统快捷键", "keyboard", () => HoopDialog.Choose(shell.Host, "键盘快捷键", "Ctrl+N　打开共享网页的新对话\nCtrl+K　打开共享网页\nCtrl+L　打开共享网页\nCtrl+F　打开共享网页\nCtrl+Shift+P　快捷操作\nCtrl+Alt+S　打开设置\nCtrl+V　粘贴文字或图片\nShift+Enter　换行", "关闭")), "快捷键 键盘 搜索 输入")));
        // The update row appears only when the model reports a ready version, and it belongs to no
        // card, so the search never hides it.
        if (model.UpdateReady is { } version)
        {
            var update = PageLayout.PreferenceRow("新版本 " + version + " 已就绪", "下次打开 Hoop 时自动安装", "arrow.clockwise", "Hoop.Accent", new SymbolButton("arrow.clockwise", "重启并更新", "重启并更新 Hoop", () =>
            {
                // In preview nothing happens; otherwise the app exits only if ApplyNow returns
                // true and the main window is a MainWindow.
                if (!shell.Preview && Updater.ApplyNow(Program.Version()) && Application.Current.MainWindow is MainWindow main) main.ExitApplication();
            }) { Selected = true });
            PageLayout.AddGroup(page, update);
        }
        // The subtitle depends on whether the model's origin equals SanAppearance.Origin.
        cards.Add(Add(page, "general",
            (PageLayout.NavigationRow("外观与桌面", model.Origin == SanAppearance.Origin ? "更多配色与自定义颜色，和网页同步" : "与网页共用白、黄、黑主题及按时间切换", "circle.lefthalf.filled", () => shell.Show(HoopPage.SharedSettings)), "外观 桌面 主题 白 黄 黑 跟随时间 背景 棕 自定义 配色")));
        cards.Add(Add(page, "general",
            (PageLayout.NavigationRow(model.Identity, "我的 Hoop 与账户", "person.crop.circle", () => shell.Show(HoopPage.SharedSettings)), "账户 身份 主人 Hoop 共享 设置"),
            (PageLayout.NavigationRow("更换 Hoop", model.Origin.Length == 0 ? "绑定你的 Hoop 地址" : model.Origin, "arrow.triangle.2.circlepath", shell.ChangeHoop), "账号 更换 Hoop 绑定 地址 连接 登录"),
            (PageLayout.NavigationRow("Windows 权限", "由 Windows 设置管理", "lock.shield", () => shell.Show(HoopPage.Apps)), "Windows 权限 系统 设置")));
        cards.Add(Add(page, "data",
            (PageLayout.NavigationRow("本机草稿", "恢复这台电脑上保留的草稿", "bubble.left.and.text.bubble.right", () => shell.Show(HoopPage.Drafts)), "本机 草稿 离线 对话"),
            (PageLayout.NavigationRow("备份与导出", "管理 Hoop 上的资料", "square.and.arrow.up", () => shell.Show(HoopPage.SharedSettings)), "备份 导出 迁移"),
            (PageLayout.NavigationRow("本机文件", "打开资料文件夹", "folder", () => SystemShell.Reveal(HoopSettings.FilePath)), "本机 数据 文件夹 文件")));
        cards.Add(Add(page, "advanced",
            (PageLayout.NavigationRow("Hoop for Terminal", "编程与自动化", "chevron.left.forwardslash.chevron.right", () => shell.OpenSharedPage("/terminal/")), "Hoop for Terminal hoop 终端 编程 自动化"),
            (PageLayout.NavigationRow("关于 Hoop", "版本与诊断", "info.circle", ShowDiagnostics), "关于 版本 诊断 高级")));
        // The empty-state line is added after every card so that it appears below them.
        var empty = PageLayout.Text("没有找到相关设置", 14, 400, "Hoop.Secondary");
        PageLayout.Add(page, empty, 18);
        void Filter(string text)
        {
            query = text;
            var value = text.Trim();
            var visibleTotal = 0;
            foreach (var card in cards)
            {
                var visible = 0;
                foreach (var entry in card.Entries)
                {
                    // With a blank trimmed query, rows follow the card's category; otherwise a
                    // case-insensitive substring match on keywords ignores the category, so "托盘"
                    // finds the close-behavior row even while the data tab is selected.
                    var match = value.Length == 0 ? card.Category == category : entry.Keywords.Contains(value, StringComparison.CurrentCultureIgnoreCase);
                    entry.View.Visibility = match ? Visibility.Visible : Visibility.Collapsed;
                    if (match) visible++;
                }
                // A card with no visible rows is collapsed so that no empty group frame is left.
                card.View.Visibility = visible == 0 ? Visibility.Collapsed : Visibility.Visible;
                card.View.InvalidateVisual();
                visibleTotal += visible;
            }
            empty.Visibility = visibleTotal > 0 ? Visibility.Collapsed : Visibility.Visible;
            // The hint uses the untrimmed text, so typing only spaces hides the hint while the
            // rows still filter as if the query were empty.
            searchHint.Visibility = text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        search.TextChanged += (_, _) => Filter(search.Text);
        // Running the filter once before returning makes the first render match the stored query
        // and category.
        Filter(query);
        return scroll;
    }

    /// <summary>
    /// The order of this array sets the order of the tabs, and each id must match the category
    /// strings passed to Add.
    /// </summary>
    private static readonly (string id, string label, string symbol)[] Categories =
    [
        ("general", "通用", "slider.horizontal.3"),
        ("data", "资料", "tray.full"),
        ("advanced", "高级", "gearshape.2")
    ];

    private sealed record Card(PreferenceGroup View, string Category, IReadOnlyList<Entry> Entries);
    private sealed record Entry(FrameworkElement View, string Keywords);

    /// <summary>
    /// Each row is paired with its keywords, the rows are wrapped in one group that is appended
    /// with a spacing of 18, and the group and its entries are returned so Filter can toggle them.
    /// </summary>
    private static Card Add(StackPanel stack, string category, params (FrameworkElement row, string keywords)[] rows)
    {
        var entries = rows.Select(row => new Entry(row.row, row.keywords)).ToList();
        var group = PageLayout.Group(entries.Select(entry => entry.View));
        PageLayout.Add(stack, group, 18);
        return new Card(group, category, entries);
    }

    private void ShowDiagnostics()
    {
        // The text combines the current version, the model's state message and its origin.
        var body = $"版本：{Program.Version()}\n连接：{shell.Model.StateMessage}\n地址：{shell.Model.Origin}\n\n关闭窗口不会发送停止命令。卸载此 App 不会删除 Hoop 数据。\n\n原生能力回执只证明打开结果，不能代替模块内操作的完成证明。";
        HoopDialog.Choose(shell.Host, "Hoop · 原生 Windows 入口", body, "关闭");
    }
}
