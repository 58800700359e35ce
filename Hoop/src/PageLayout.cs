using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace Hoop;

/// <summary>
/// Builders shared by the native pages. Every colour is a resource reference to a Hoop.* key, so
/// a page built once still follows HoopAppearance.Apply.
/// </summary>
public static class PageLayout
{
    /// <summary>A scrolling page whose column is at most width wide and centred.</summary>
    public static ScrollViewer PageStack(double width, out StackPanel stack)
    {
        stack = new StackPanel
        {
            MaxWidth = width,
            Margin = new Thickness(NativeDesignTokens.Space6, NativeDesignTokens.Space5, NativeDesignTokens.Space6, NativeDesignTokens.Space6)
        };
        var scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Focusable = false,
            Content = stack
        };
        scroll.SetResourceReference(Control.BackgroundProperty, "Hoop.Background");
        return scroll;
    }

    public static void Header(StackPanel stack, string title, string detail)
    {
        Add(stack, Text(title, 27, 600, "Hoop.Label"), 0);
        if (detail.Length > 0) Add(stack, Text(detail, 14, 400, "Hoop.Secondary"), NativeDesignTokens.Space2);
    }

    /// <summary>Wrapping text in the Hoop face.</summary>
    public static TextBlock Text(string text, double size = 14, double weight = 400, string key = "Hoop.Label")
    {
        var block = new TextBlock
        {
            Text = text, FontFamily = HoopAppearance.Text, FontSize = size,
            FontWeight = HoopAppearance.Weight(weight), TextWrapping = TextWrapping.Wrap
        };
        block.SetResourceReference(TextBlock.ForegroundProperty, key);
        return block;
    }

    /// <summary>One line that ends in an ellipsis when it does not fit.</summary>
    public static TextBlock Line(string text, double size = 14, double weight = 400, string key = "Hoop.Label")
    {
        var block = Text(text, size, weight, key);
        block.TextWrapping = TextWrapping.NoWrap;
        block.TextTrimming = TextTrimming.CharacterEllipsis;
        return block;
    }

    /// <summary>Adds element with spacing above it; the other sides of its margin are kept.</summary>
    public static void Add(StackPanel stack, FrameworkElement element, double spacing)
    {
        element.Margin = new Thickness(element.Margin.Left, spacing, element.Margin.Right, element.Margin.Bottom);
        stack.Children.Add(element);
    }

    public static void AddGroup(StackPanel stack, params IEnumerable<FrameworkElement> rows) =>
        Add(stack, Group(rows), NativeDesignTokens.Space4);

    /// <summary>A row with a tinted symbol, a title over its detail, and trailing actions.</summary>
    public static FrameworkElement PreferenceRow(string title, string detail, string symbol, string tintKey, params UIElement[] actions)
    {
        var trailing = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        foreach (var action in actions)
        {
            if (action is FrameworkElement element && trailing.Children.Count > 0 && element.Margin == default)
                element.Margin = new Thickness(NativeDesignTokens.Space2, 0, 0, 0);
            trailing.Children.Add(action);
        }
        return Row(title, detail, symbol, tintKey, trailing);
    }

    /// <summary>A whole-row button that opens another place.</summary>
    public static FrameworkElement NavigationRow(string title, string detail, string symbol, Action open)
    {
        var chevron = Glyph("chevron.right", 12, "Hoop.Tertiary");
        chevron.VerticalAlignment = VerticalAlignment.Center;
        var row = Row(title, detail, symbol, "Hoop.Accent", chevron);
        var button = Pressable(row, open, title);
        button.MouseEnter += (_, _) => row.SetResourceReference(Panel.BackgroundProperty, "Hoop.Hairline");
        button.MouseLeave += (_, _) => row.Background = Brushes.Transparent;
        return button;
    }

    /// <summary>A titled block; callers add its body below the two lines.</summary>
    public static StackPanel Section(string title, string detail)
    {
        var section = new StackPanel();
        section.Children.Add(Text(title, 16, 600, "Hoop.Label"));
        if (detail.Length > 0)
        {
            var line = Text(detail, 13, 400, "Hoop.Secondary");
            line.Margin = new Thickness(0, NativeDesignTokens.Space1, 0, 0);
            section.Children.Add(line);
        }
        return section;
    }

    public static PreferenceGroup Group(IEnumerable<FrameworkElement> rows) => new(rows);

    /// <summary>A low, diffuse elevation in the appearance's shadow ink.</summary>
    public static DropShadowEffect SoftShadow(double blur, double depth) => new()
    {
        BlurRadius = blur, ShadowDepth = depth, Direction = 270,
        Color = HoopAppearance.Shadow, Opacity = HoopAppearance.ShadowOpacity
    };

    public static Border Surface(string key)
    {
        var surface = new Border();
        surface.SetResourceReference(Border.BackgroundProperty, key);
        return surface;
    }

    /// <summary>A rounded, hairline-edged surface; the caller sets its Child.</summary>
    public static Border Card()
    {
        var card = Surface("Hoop.Chip");
        card.CornerRadius = new CornerRadius(NativeDesignTokens.RadiusLg);
        card.BorderThickness = new Thickness(1);
        card.SetResourceReference(Border.BorderBrushProperty, "Hoop.Hairline");
        return card;
    }

    /// <summary>A symbol drawn from the system icon font; see HoopSymbols for the names.</summary>
    public static TextBlock Glyph(string symbol, double size, string key)
    {
        var glyph = new TextBlock
        {
            Text = HoopSymbols.Glyph(symbol), FontFamily = Symbols, FontSize = size,
            TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center
        };
        glyph.SetResourceReference(TextBlock.ForegroundProperty, key);
        return glyph;
    }

    /// <summary>A horizontal run of controls with a small gap between them.</summary>
    public static FrameworkElement Rail(IEnumerable<UIElement> items)
    {
        var rail = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        foreach (var item in items)
        {
            if (item is FrameworkElement element && rail.Children.Count > 0)
                element.Margin = new Thickness(NativeDesignTokens.Space1, element.Margin.Top, element.Margin.Right, element.Margin.Bottom);
            rail.Children.Add(item);
        }
        return rail;
    }

    internal static readonly FontFamily Symbols = new("Segoe Fluent Icons, Segoe MDL2 Assets");

    /// <summary>A button template that draws only its content, for the kit's own looks.</summary>
    internal static ControlTemplate Bare() => new(typeof(Button))
    {
        VisualTree = new FrameworkElementFactory(typeof(ContentPresenter))
    };

    /// <summary>A borderless button around content that runs invoke on click.</summary>
    internal static Button Pressable(UIElement content, Action invoke, string name)
    {
        var button = new Button
        {
            Template = Bare(), Content = content, Cursor = Cursors.Hand
        };
        button.Click += (_, _) => invoke();
        if (name is { Length: > 0 }) AutomationProperties.SetName(button, name);
        return button;
    }

    private static Grid Row(string title, string detail, string symbol, string tintKey, FrameworkElement trailing)
    {
        var grid = new Grid { MinHeight = NativeDesignTokens.Row, Background = Brushes.Transparent };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var mark = Glyph(symbol, 18, tintKey);
        mark.Width = 28;
        mark.Margin = new Thickness(NativeDesignTokens.Space4, 0, NativeDesignTokens.Space3, 0);
        grid.Children.Add(mark);
        var words = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, NativeDesignTokens.Space3 - 2, NativeDesignTokens.Space3, NativeDesignTokens.Space3 - 2)
        };
        words.Children.Add(Text(title, 14, 500, "Hoop.Label"));
        if (detail.Length > 0) words.Children.Add(Text(detail, 12, 400, "Hoop.Secondary"));
        Grid.SetColumn(words, 1);
        grid.Children.Add(words);
        trailing.Margin = new Thickness(0, 0, NativeDesignTokens.Space4, 0);
        Grid.SetColumn(trailing, 2);
        grid.Children.Add(trailing);
        return grid;
    }
}

/// <summary>
/// Rows on one rounded surface with hairlines between the visible ones. The hairlines are drawn
/// in OnRender, so a caller that hides rows calls InvalidateVisual to redraw them.
/// </summary>
public sealed class PreferenceGroup : Border
{
    private readonly StackPanel rows = new();

    public PreferenceGroup(IEnumerable<FrameworkElement> rows)
    {
        foreach (var row in rows) this.rows.Children.Add(row);
        Child = this.rows;
        CornerRadius = new CornerRadius(NativeDesignTokens.RadiusMd);
        BorderThickness = new Thickness(1);
        SetResourceReference(BackgroundProperty, "Hoop.Chip");
        SetResourceReference(BorderBrushProperty, "Hoop.Hairline");
        // Round the rows' hover grounds into the corners.
        Loaded += (_, _) => Round();
        SizeChanged += (_, _) => Round();
    }

    private void Round() => rows.Clip = new RectangleGeometry(new Rect(0, 0, rows.ActualWidth, rows.ActualHeight),
        NativeDesignTokens.RadiusMd - 1, NativeDesignTokens.RadiusMd - 1);

    protected override void OnRender(DrawingContext context)
    {
        base.OnRender(context);
        if (TryFindResource("Hoop.Hairline") is not Brush ink) return;
        var pen = new Pen(ink, 1);
        bool first = true;
        foreach (UIElement row in rows.Children)
        {
            if (row.Visibility != Visibility.Visible || !row.IsArrangeValid) continue;
            if (first) { first = false; continue; }
            double y = Math.Round(row.TranslatePoint(new Point(0, 0), this).Y) + 0.5;
            context.DrawLine(pen, new Point(NativeDesignTokens.Space4, y), new Point(ActualWidth - NativeDesignTokens.Space4, y));
        }
    }
}
