/*
 * Builds the navigation column on each Rebuild. The visible rail items go, in preference order,
 * into a top stack, and the foot item goes into a bottom-docked stack, all inside a
 * Sidebar-coloured border exposed as Element. Each item's selected look, label visibility and
 * width are fixed when it is built, from shell.Page and Labelled at that moment. So a page change,
 * a preference change or a Compact change only shows after another Rebuild. Clicking an item asks
 * the shell to show the mapped page.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using HoopCore;

namespace Hoop;

/// <summary>
/// The navigation rail: HoopRail's sections in the order and under the names the signed-in
/// Hoop's navigation preferences give, hidden ones left out, and settings always at the foot.
/// Labels show under the symbols unless the rail is compact or the preferences turn them off.
/// </summary>
public sealed class IconRail
{
    private const double LabelledWidth = 72;
    private readonly IHoopShell shell;
    private readonly StackPanel top = new() { Margin = new Thickness(0, NativeDesignTokens.Space2, 0, 0) };
    private readonly StackPanel foot = new() { Margin = new Thickness(0, 0, 0, NativeDesignTokens.Space3) };

    public IconRail(IHoopShell shell)
    {
        this.shell = shell;
        var dock = new DockPanel { LastChildFill = true };
        // The foot is added first and docked to the bottom so the top stack fills the remaining
        // height.
        DockPanel.SetDock(foot, Dock.Bottom);
        dock.Children.Add(foot);
        dock.Children.Add(top);
        var ground = new Border { Child = dock };
        ground.SetResourceReference(Border.BackgroundProperty, "Hoop.Sidebar");
        AutomationProperties.SetName(ground, "导航");
        Element = ground;
        Rebuild();
    }

    public FrameworkElement Element { get; }
    /// <summary>
    /// Setting this does not rebuild; items keep their old layout until Rebuild runs.
    /// </summary>
    public bool Compact { get; set; }
    private bool Labelled => !Compact && shell.Model.NavigationPreferences.ShowLabels;
    /// <summary>
    /// Example: a labelled rail is 72 wide, leaving 72 minus Space2 for each cell; an unlabelled
    /// rail uses HoopRail's width and cell size.
    /// </summary>
    public double PreferredWidth => Labelled ? LabelledWidth : HoopRail.Width;

    public void Rebuild()
    {
        var preferences = shell.Model.NavigationPreferences;
        top.Children.Clear();
        foot.Children.Clear();
        foreach (var item in preferences.OrderedRail.Where(item => preferences.Visible(item.Section)))
            top.Children.Add(Item(item, preferences.Label(item.Section)));
        // The foot item is added without a Visible check, so it always shows.
        foot.Children.Add(Item(HoopRail.Foot, preferences.Label(HoopRail.Foot.Section)));
    }

    /// <summary>
    /// Chat opens the Home page, and any section not listed here maps to Settings.
    /// </summary>
    private static HoopPage Page(HoopRailSection section) => section switch
    {
        HoopRailSection.Overview => HoopPage.Overview,
        HoopRailSection.Chat => HoopPage.Home,
        HoopRailSection.Files => HoopPage.Files,
        HoopRailSection.Memory => HoopPage.Memory,
        HoopRailSection.Calendar => HoopPage.Calendar,
        HoopRailSection.Tasks => HoopPage.Tasks,
        HoopRailSection.Spaces => HoopPage.Spaces,
        HoopRailSection.Apps => HoopPage.Apps,
        HoopRailSection.Network => HoopPage.Network,
        _ => HoopPage.Settings
    };

    private FrameworkElement Item(HoopRailItem item, string label)
    {
        var page = Page(item.Section);
        // Compared once, at build time; the hover handlers below rely on this captured value.
        var selected = shell.Page == page;
        var ink = selected ? "Hoop.Label" : "Hoop.RailInk";
        var content = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        content.Children.Add(PageLayout.Glyph(item.Symbol, HoopRail.IconSize, ink));
        if (Labelled)
        {
            var text = PageLayout.Line(label, 10, selected ? 600 : 400, ink);
            text.HorizontalAlignment = HorizontalAlignment.Center;
            text.Margin = new Thickness(0, 2, 0, 0);
            content.Children.Add(text);
        }
        var cell = new Border
        {
            Width = Labelled ? LabelledWidth - NativeDesignTokens.Space2 : HoopRail.Cell,
            MinHeight = HoopRail.Cell, Padding = new Thickness(0, Labelled ? 5 : 0, 0, Labelled ? 5 : 0),
            CornerRadius = new CornerRadius(NativeDesignTokens.RadiusSm), Child = content,
            Background = Brushes.Transparent
        };
        if (selected) cell.SetResourceReference(Border.BackgroundProperty, "Hoop.Selection");
        var button = PageLayout.Pressable(cell, () => shell.Show(page), label);
        button.HorizontalAlignment = HorizontalAlignment.Center;
        button.Margin = new Thickness(0, 2, 0, 2);
        // Without labels, the name appears only as a tooltip.
        if (!Labelled) button.ToolTip = label;
        // A selected cell keeps its Selection ground on hover; other cells show a hairline ground
        // and return to transparent when the pointer leaves.
        button.MouseEnter += (_, _) => { if (!selected) cell.SetResourceReference(Border.BackgroundProperty, "Hoop.Hairline"); };
        button.MouseLeave += (_, _) => { if (!selected) cell.Background = Brushes.Transparent; };
        return button;
    }
}
