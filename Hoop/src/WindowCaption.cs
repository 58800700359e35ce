/*
 * Builds the right-aligned minimise, maximise-or-restore and close buttons for a window, and sets
 * the window's background resource. Caption() wraps each glyph in a 46-by-36 ground and marks the
 * button as hit-testable inside the chrome. A StateChanged handler keeps the middle button's glyph
 * and accessible name in step with the window state.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shell;

namespace Hoop;

/// <summary>
/// The minimise, maximise and close buttons of a window whose frame WindowChrome removed. Only
/// the buttons take the pointer; the rest of the 36-high strip stays the window's caption.
/// </summary>
public static class WindowCaption
{
    /// <summary>
    /// The brush is frozen once and shared by every close button this class creates.
    /// </summary>
    private static readonly Brush CloseHover = Frozen(Color.FromRgb(0xC4, 0x2B, 0x1C));

    public static FrameworkElement Create(Window window)
    {
        // The frameless window's own ground is the strip behind the caption, seamless with the page.
        window.SetResourceReference(Control.BackgroundProperty, "Hoop.Background");
        var strip = new StackPanel
        {
            Orientation = Orientation.Horizontal, Height = 36,
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top
        };
        strip.Children.Add(Caption("minus", "最小化", false, () => SystemCommands.MinimizeWindow(window), out _));
        // The starting glyph and name come from the current state. The out glyph is kept so
        // StateChanged can replace its text later.
        var maximize = Caption(Maximized(window) ? "square.on.square" : "square", Maximized(window) ? "还原" : "最大化", false, () =>
        {
            if (Maximized(window)) SystemCommands.RestoreWindow(window);
            else SystemCommands.MaximizeWindow(window);
        }, out var glyph);
        strip.Children.Add(maximize);
        strip.Children.Add(Caption("xmark", "关闭", true, () => SystemCommands.CloseWindow(window), out _));
        // This runs whenever the window is maximised or restored, whether by this button or by any
        // other means.
        window.StateChanged += delegate
        {
            glyph.Text = HoopSymbols.Glyph(Maximized(window) ? "square.on.square" : "square");
            AutomationProperties.SetName(maximize, Maximized(window) ? "还原" : "最大化");
        };
        return strip;
    }

    private static Brush Frozen(Color colour)
    {
        var brush = new SolidColorBrush(colour);
        brush.Freeze();
        return brush;
    }

    private static bool Maximized(Window window) => window.WindowState == WindowState.Maximized;

    private static Button Caption(string symbol, string name, bool close, Action invoke, out TextBlock glyph)
    {
        glyph = PageLayout.Glyph(symbol, 10, "Hoop.Label");
        var ground = new Border { Width = 46, Height = 36, Background = Brushes.Transparent, Child = glyph };
        var button = PageLayout.Pressable(ground, invoke, name);
        // Because the button is not focusable, clicking it does not pull keyboard focus away from
        // the page.
        button.Focusable = false;
        button.ToolTip = name;
        // Without this, WindowChrome treats the area as caption, and a press would drag the window
        // instead of clicking the button.
        WindowChrome.SetIsHitTestVisibleInChrome(button, true);
        // An out parameter cannot be captured by a lambda, so the hover handlers use this local
        // copy.
        var mark = glyph;
        button.MouseEnter += delegate
        {
            if (close) { ground.Background = CloseHover; mark.Foreground = Brushes.White; }
            else ground.SetResourceReference(Border.BackgroundProperty, "Hoop.Hairline");
        };
        button.MouseLeave += delegate
        {
            // Leaving the button also restores the label resource on the glyph, undoing the white
            // foreground that the close button's hover set.
            ground.Background = Brushes.Transparent;
            mark.SetResourceReference(TextBlock.ForegroundProperty, "Hoop.Label");
        };
        return button;
    }
}
