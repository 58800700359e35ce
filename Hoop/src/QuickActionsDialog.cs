/*
 * Builds and shows a modal picker over the owner window, then runs at most one action once the
 * picker has closed. The filter function rebuilds `shown` and the list's titles together, so a
 * list index always points at the same entry in `shown`. The run function reads the selected index
 * against `shown`, stores that action in `chosen`, and closes the window. Keys are handled at
 * window level, so the arrows, Enter and Escape act on the list while the focus stays in the
 * search box.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;

namespace Hoop;

/// <summary>
/// A filterable list of commands. Typing narrows the list, Enter or a click runs the selected
/// one after the dialog has closed, Escape closes without running anything.
/// </summary>
public static class QuickActionsDialog
{
    public static void Show(Window owner, (string Title, Action Run)[] actions)
    {
        var window = new Window
        {
            Owner = owner, Title = "快捷操作", Width = 460, Height = 420, ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false, WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        window.SetResourceReference(Control.BackgroundProperty, "Hoop.Canvas");
        var layout = new DockPanel { Margin = new Thickness(NativeDesignTokens.Space4) };
        var search = new TextBox
        {
            FontFamily = HoopAppearance.Text, FontSize = 14, Height = 36, Padding = new Thickness(8, 0, 8, 0),
            VerticalContentAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 0, NativeDesignTokens.Space3)
        };
        search.SetResourceReference(Control.BackgroundProperty, "Hoop.Background");
        search.SetResourceReference(Control.ForegroundProperty, "Hoop.Label");
        AutomationProperties.SetName(search, "搜索操作");
        DockPanel.SetDock(search, Dock.Top);
        layout.Children.Add(search);
        var list = new ListBox { FontFamily = HoopAppearance.Text, FontSize = 14, BorderThickness = new Thickness(0) };
        list.SetResourceReference(Control.BackgroundProperty, "Hoop.Canvas");
        list.SetResourceReference(Control.ForegroundProperty, "Hoop.Label");
        AutomationProperties.SetName(list, "快捷操作");
        layout.Children.Add(list);
        window.Content = layout;

        // This starts as all the actions, but the filter call before ShowDialog replaces it before
        // anything is displayed.
        var shown = actions.ToList();
        void filter()
        {
            var query = search.Text.Trim();
            // Titles are matched by substring, using the current culture and ignoring case. For
            // example, the query "se" keeps both "Settings" and "Close". A blank query trims to
            // empty, and every title contains the empty string, so it keeps everything.
            shown = actions.Where(action => action.Title.Contains(query, StringComparison.CurrentCultureIgnoreCase)).ToList();
            list.ItemsSource = shown.Select(action => action.Title).ToList();
            // When nothing matches, the selection stays at -1, so Enter falls through the bounds
            // check in run and does nothing.
            if (shown.Count > 0) list.SelectedIndex = 0;
        }
        Action? chosen = null;
        void run()
        {
            if (list.SelectedIndex < 0 || list.SelectedIndex >= shown.Count) return;
            chosen = shown[list.SelectedIndex].Run;
            window.Close();
        }
        search.TextChanged += (_, _) => filter();
        // PreviewKeyDown fires before the text box sees the key. Keys not listed return without
        // being handled, so they still reach the search box as typing.
        window.PreviewKeyDown += (_, e) =>
        {
            switch (e.Key)
            {
                case Key.Escape: window.Close(); break;
                case Key.Enter: run(); break;
                // Down stops at the last item; with 3 items and index 2 selected, the index stays
                // at 2. Up likewise stops at 0.
                case Key.Down when list.Items.Count > 0: list.SelectedIndex = Math.Min(list.SelectedIndex + 1, list.Items.Count - 1); list.ScrollIntoView(list.SelectedItem); break;
                case Key.Up when list.Items.Count > 0: list.SelectedIndex = Math.Max(list.SelectedIndex - 1, 0); list.ScrollIntoView(list.SelectedItem); break;
                default: return;
            }
            e.Handled = true;
        };
        list.PreviewMouseLeftButtonUp += (_, e) =>
        {
            // Only a click on an item runs it; the scroll bar and empty space do not.
            if (e.OriginalSource is DependencyObject source && ItemsControl.ContainerFromElement(list, source) is ListBoxItem) run();
        };
        // The search box is focused on load, so typing filters straight away.
        window.Loaded += (_, _) => search.Focus();
        filter();
        window.ShowDialog();
        // Run after the dialog is gone, so an action that opens its own window gets the owner back.
        chosen?.Invoke();
    }
}
