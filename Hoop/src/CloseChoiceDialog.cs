/*
 * Shows a modal window, centred on its owner, that asks whether closing should minimize to the
 * tray, exit, or cancel, and whether to remember that answer. Choose builds the window, blocks
 * until it closes, then reads two things: the action field that a button handler last wrote and
 * the checkbox state. Both values are plain instance state set during the dialog, read only after
 * it ends.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using HoopCore;

namespace Hoop;

/// <summary>关闭窗口时询问“最小化到托盘”还是“彻底退出”；选择后可记住。</summary>
internal sealed class CloseChoiceDialog : Window
{
    /// <summary>
    /// Stays Cancel when the window is closed without pressing a button.
    /// </summary>
    private HoopCloseAction action = HoopCloseAction.Cancel;
    private readonly CheckBox remember;

    private CloseChoiceDialog(Window owner)
    {
        remember = new CheckBox { Content = "记住我的选择，下次不再询问", Margin = new(0, 18, 0, 20) };
        // The width is fixed at 440 while the height follows the content, so the window grows to
        // fit the stacked text, checkbox and buttons.
        Owner = owner; Title = "关闭 Hoop"; Width = 440; SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // A resource reference rather than a fixed brush makes the background follow the
        // "Hoop.Canvas" resource if it is replaced later.
        ShowInTaskbar = false; SetResourceReference(BackgroundProperty, "Hoop.Canvas");
        var panel = new StackPanel { Margin = new(24) };
        panel.Children.Add(PageLayout.Text("关闭窗口时，你希望怎么做？", 18, 600, "Hoop.Label"));
        var note = PageLayout.Text(
            "最小化后收进右下角系统托盘，点击 Hoop 图标可恢复。彻底退出不会停止已经开始的后台任务。", 13,
            400, "Hoop.Secondary");
        note.Margin = new(0, 12, 0, 0);
        panel.Children.Add(note);
        remember.SetResourceReference(ForegroundProperty, "Hoop.Label");
        remember.FontFamily = HoopAppearance.Text;
        AutomationProperties.SetName(remember, "记住我的选择");
        panel.Children.Add(remember);
        var buttons = new StackPanel
        { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        // Each button records its action, then sets DialogResult, which closes the dialog.
        foreach (var (label, value) in new[]
        {
            ("最小化到托盘", HoopCloseAction.Minimize),
            ("彻底退出", HoopCloseAction.Exit),
            ("取消", HoopCloseAction.Cancel)
        }) buttons.Children.Add(new ActionButton(label,
            () => { action = value; DialogResult = true; })
        { Margin = new(8, 0, 0, 0) });
        panel.Children.Add(buttons);
        Content = panel;
    }

    public static (HoopCloseAction Action, bool Remember) Choose(Window owner)
    {
        var dialog = new CloseChoiceDialog(owner);
        // ShowDialog blocks until the window closes, so the fields read next already hold their
        // final values.
        dialog.ShowDialog();
        // Remember is returned even on Cancel. IsChecked is nullable, so null counts as unchecked.
        return (dialog.action, dialog.remember.IsChecked == true);
    }
}
