/*
 * Defines text and symbol buttons that draw only their own Border and TextBlock, with no system
 * button look. ActionButton builds the chip and label, then repaints them whenever hover,
 * enablement or loading changes. Each subclass overrides Paint to change grounds, inks and opacity
 * on the same Chrome and Label. Colours are resource references to Hoop.* keys, so a theme change
 * shows without another Paint call. The base constructor calls Paint before a subclass constructor
 * has run, so each subclass calls Paint again once its own setup is done.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Hoop;

/// <summary>
/// A plain text button on a chip ground. Invoke runs on click and can be replaced after
/// construction; the look is repainted from the Hoop.* resources, so it follows the theme.
/// </summary>
public class ActionButton : Button
{
    /// <summary>
    /// Subclasses restyle its padding, height, border and child after the base constructor has run.
    /// </summary>
    protected readonly Border Chrome = new() { CornerRadius = new CornerRadius(NativeDesignTokens.RadiusXs), BorderThickness = new Thickness(1) };
    protected readonly TextBlock Label;
    private bool forced;

    public ActionButton(string title, Action invoke)
    {
        Invoke = invoke;
        Label = PageLayout.Line(title, 13, 500, "Hoop.Label");
        Label.VerticalAlignment = VerticalAlignment.Center;
        Label.HorizontalAlignment = HorizontalAlignment.Center;
        Chrome.Padding = new Thickness(NativeDesignTokens.Space3, 0, NativeDesignTokens.Space3, 0);
        Chrome.MinHeight = 32;
        Chrome.Child = Label;
        // The bare template shows only Content, so Chrome is the whole visible button.
        Template = PageLayout.Bare();
        Content = Chrome;
        Cursor = Cursors.Hand;
        // An empty title leaves the automation name unset; SymbolButton sets it from help instead.
        if (title.Length > 0) AutomationProperties.SetName(this, title);
        // Invoke is read at click time, so a replaced action takes effect on the next click.
        Click += (_, _) => Invoke();
        MouseEnter += (_, _) => Paint();
        MouseLeave += (_, _) => Paint();
        IsEnabledChanged += (_, _) => Paint();
        Loaded += (_, _) => Paint();
        Paint();
    }

    public Action Invoke { get; set; }

    /// <summary>Paints the hover look without a pointer, for rendered previews.</summary>
    public void ForceHovered() { forced = true; Paint(); }

    /// <summary>
    /// ForceHovered cannot be undone: once set, the button paints as hovered for its lifetime.
    /// </summary>
    protected bool Hovered => forced || IsMouseOver;

    protected virtual void Paint()
    {
        // The selection ground shows only while the button is hovered and enabled; a disabled
        // button stays on the chip ground.
        Chrome.SetResourceReference(Border.BackgroundProperty, Hovered && IsEnabled ? "Hoop.Selection" : "Hoop.Chip");
        Chrome.SetResourceReference(Border.BorderBrushProperty, "Hoop.Border");
        Label.SetResourceReference(TextBlock.ForegroundProperty, IsEnabled ? "Hoop.Label" : "Hoop.Disabled");
    }
}

/// <summary>
/// A symbol with an optional title; help is the tooltip. Quiet drops the ground until hovered,
/// Selected fills it with the accent.
/// </summary>
public class SymbolButton : ActionButton
{
    private readonly TextBlock symbol;
    private bool quiet, selected;

    public SymbolButton(string symbol, string title, string help, Action invoke) : base(title, invoke)
    {
        this.symbol = PageLayout.Glyph(symbol, 14, "Hoop.Label");
        this.symbol.VerticalAlignment = VerticalAlignment.Center;
        var row = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        row.Children.Add(this.symbol);
        Chrome.Child = row;
        if (title.Length > 0)
        {
            Label.Margin = new Thickness(NativeDesignTokens.Space2, 0, 0, 0);
            row.Children.Add(Label);
        }
        else Chrome.Padding = new Thickness(NativeDesignTokens.Space2, 0, NativeDesignTokens.Space2, 0);
        if (help.Length > 0) ToolTip = help;
        AutomationProperties.SetName(this, help.Length > 0 ? help : title);
        Paint();
    }

    public bool Quiet { get => quiet; set { quiet = value; Paint(); } }
    public bool Selected { get => selected; set { selected = value; Paint(); } }

    protected override void Paint()
    {
        base.Paint();
        // Paint runs from the base constructor before symbol is assigned, so that first call stops
        // after base.Paint.
        if (symbol is null) return;
        string ink = !IsEnabled ? "Hoop.Disabled" : selected ? "Hoop.OnAccent" : "Hoop.Label";
        symbol.SetResourceReference(TextBlock.ForegroundProperty, ink);
        Label.SetResourceReference(TextBlock.ForegroundProperty, ink);
        // These replace the base ground. A quiet button under the pointer keeps the base's
        // Hoop.Selection ground, but the line below clears its border.
        if (selected) Chrome.SetResourceReference(Border.BackgroundProperty, "Hoop.AccentFill");
        else if (quiet && !Hovered) Chrome.Background = Brushes.Transparent;
        if (quiet || selected) Chrome.BorderBrush = Brushes.Transparent;
    }
}

/// <summary>The accent-filled main action of a card, as wide as its column.</summary>
public class PrimaryButton : ActionButton
{
    public PrimaryButton(string title, Action invoke) : base(title, invoke)
    {
        Chrome.MinHeight = 38;
        Chrome.BorderThickness = new Thickness(0);
        Chrome.SetResourceReference(Border.CornerRadiusProperty, "Hoop.FieldRadius");
        Label.FontWeight = FontWeights.SemiBold;
        Label.FontSize = 14;
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        Paint();
    }

    public void SetTitle(string title)
    {
        Label.Text = title;
        // Keeps the accessible name in step with the visible title.
        AutomationProperties.SetName(this, title);
    }

    protected override void Paint()
    {
        Chrome.SetResourceReference(Border.BackgroundProperty, "Hoop.AccentFill");
        Label.SetResourceReference(TextBlock.ForegroundProperty, "Hoop.OnAccent");
        // Example: a disabled button gives 0.5 whether or not it is hovered, an enabled hovered
        // one gives 0.88, and any other case is fully opaque.
        Chrome.Opacity = !IsEnabled ? 0.5 : Hovered ? 0.88 : 1;
    }
}

/// <summary>Accent text with no ground, underlined while hovered.</summary>
public class LinkButton : ActionButton
{
    public LinkButton(string title, Action invoke) : base(title, invoke)
    {
        Chrome.Padding = new Thickness(0);
        Chrome.MinHeight = 0;
        Chrome.BorderThickness = new Thickness(0);
        Label.FontWeight = FontWeights.Normal;
        Paint();
    }

    protected override void Paint()
    {
        // base.Paint is not called, so a link never gets a chip ground or a border.
        Chrome.Background = Brushes.Transparent;
        Label.SetResourceReference(TextBlock.ForegroundProperty, IsEnabled ? "Hoop.Accent" : "Hoop.Disabled");
        Label.TextDecorations = Hovered && IsEnabled ? TextDecorations.Underline : null;
    }
}
