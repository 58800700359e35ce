/*
 * Builds small owned modal windows from one shared frame: a title, an optional body and a
 * right-aligned row of ActionButtons. Each call then blocks in ShowDialog until the window closes.
 * Each button's callback stores its outcome in a local captured by the caller before it closes the
 * window, so the value read after ShowDialog returns reflects that press. Closing by Escape or the
 * caption leaves the starting -1 or null.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;

namespace Hoop;

/// <summary>Small modal dialogs in the Hoop look: a choice of buttons, a confirmation, a prompt.</summary>
public static class HoopDialog
{
    /// <summary>The index of the pressed button, or -1 when the dialog is closed without one.</summary>
    public static int Choose(Window? owner, string title, string body, params string[] buttons)
    {
        var window = Frame(owner, title, body, out var panel);
        var choice = -1;
        // Closing the window is what lets ShowDialog return; choice is set first, so it is already
        // stored when read afterwards.
        panel.Children.Add(Buttons(buttons, index => { choice = index; window.Close(); }));
        window.ShowDialog();
        return choice;
    }

    /// <summary>
    /// True only for the first button; cancel, Escape and closing the window all give false.
    /// </summary>
    public static bool Confirm(Window? owner, string title, string body, string ok, string cancel) =>
        Choose(owner, title, body, ok, cancel) == 0;

    /// <summary>The entered text, or null when cancelled.</summary>
    public static string? Prompt(Window? owner, string title, string body, string initial, string ok, string cancel)
    {
        var window = Frame(owner, title, body, out var panel);
        var field = new TextBox
        {
            Text = initial, FontFamily = HoopAppearance.Text, FontSize = 14, Height = 36,
            Padding = new Thickness(8, 0, 8, 0), VerticalContentAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, NativeDesignTokens.Space3, 0, 0)
        };
        field.SetResourceReference(Control.BackgroundProperty, "Hoop.Background");
        field.SetResourceReference(Control.ForegroundProperty, "Hoop.Label");
        AutomationProperties.SetName(field, title);
        panel.Children.Add(field);
        string? result = null;
        // result is written only here, so Cancel, Escape and the caption close return null, while
        // an empty field returns an empty string.
        void accept() { result = field.Text; window.Close(); }
        // Enter accepts without a button press; marking it handled stops it from going further.
        field.KeyDown += (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; accept(); } };
        panel.Children.Add(Buttons([ok, cancel], index => { if (index == 0) accept(); else window.Close(); }));
        // Runs once the window has loaded, so the field gets focus and its whole initial text is
        // selected, letting typing replace it.
        window.Loaded += (_, _) => { field.Focus(); field.SelectAll(); };
        window.ShowDialog();
        return result;
    }

    private static Window Frame(Window? owner, string title, string body, out StackPanel panel)
    {
        var window = new Window
        {
            Title = title, Width = 440, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner
        };
        // Owner is set only when one is given; otherwise the window centres on the screen.
        if (owner is not null) window.Owner = owner;
        window.SetResourceReference(Control.BackgroundProperty, "Hoop.Canvas");
        // Escape closes without a choice.
        window.PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) { e.Handled = true; window.Close(); } };
        panel = new StackPanel { Margin = new Thickness(NativeDesignTokens.Space5) };
        panel.Children.Add(PageLayout.Text(title, 18, 600, "Hoop.Label"));
        if (body.Length > 0)
        {
            var text = PageLayout.Text(body, 13, 400, "Hoop.Secondary");
            text.Margin = new Thickness(0, NativeDesignTokens.Space3, 0, 0);
            panel.Children.Add(text);
        }
        window.Content = panel;
        return window;
    }

    private static WrapPanel Buttons(IReadOnlyList<string> labels, Action<int> pressed)
    {
        var row = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, NativeDesignTokens.Space5, 0, 0) };
        for (var index = 0; index < labels.Count; index++)
        {
            // A per-iteration copy is needed because the for loop variable is shared by every
            // lambda and would read labels.Count after the loop.
            var chosen = index;
            row.Children.Add(new ActionButton(labels[index], () => pressed(chosen)) { Margin = new Thickness(NativeDesignTokens.Space2, 0, 0, 0) });
        }
        return row;
    }
}
