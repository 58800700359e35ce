/*
 * Shows a run phase as a small coloured ring and dot beside a text label. Show sets the label text
 * and accessible name, raises a live-region event for screen readers, and picks one colour for
 * ring and dot. For Running and Thinking the ring is dashed and spins. Animate starts or stops the
 * spin only when that state changes.
 */
using System.Windows.Automation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace Hoop;

public sealed class HoopStatusMark
{
    readonly Grid mark;
    readonly Ellipse ring, dot;
    readonly RotateTransform turn;
    readonly TextBlock label;
    bool moving;

    public HoopStatusMark()
    {
        mark = new() { Width = 16, Height = 16, VerticalAlignment = VerticalAlignment.Center };
        ring = new() { StrokeThickness = 1.6 };
        dot = new() { Width = 6, Height = 6, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        // Rotation centre 8,8 is the middle of the 16×16 mark, so the ring spins in place.
        turn = new(0, 8, 8);
        ring.StrokeDashArray = new() { 7, 2.2 };
        ring.RenderTransform = turn;
        mark.Children.Add(ring);
        mark.Children.Add(dot);
        label = PageLayout.Line(string.Empty, 13, 500, "Hoop.Secondary");
        label.VerticalAlignment = VerticalAlignment.Center;
        label.Margin = new(8, 0, 0, 0);
        Element = new StackPanel { Orientation = Orientation.Horizontal, Children = { mark, label } };
        AutomationProperties.SetLiveSetting(label, AutomationLiveSetting.Polite);
    }
    public FrameworkElement Element { get; }
    public void Show(HoopCore.TerminalRunPhase phase, string detail)
    {
        string text = HoopCore.TerminalRun.Label(phase);
        // An empty detail shows the phase label alone; otherwise the detail follows a separator.
        label.Text = detail.Length == 0 ? text : text + " · " + detail;
        AutomationProperties.SetName(Element, label.Text);
        // The live setting alone announces nothing; the change must be raised as an event.
        System.Windows.Automation.Peers.UIElementAutomationPeer.CreatePeerForElement(label)
            ?.RaiseAutomationEvent(System.Windows.Automation.Peers.AutomationEvents.LiveRegionChanged);
        // Phases not listed, including Running and Thinking, get the Agent colour.
        Color color = phase switch
        {
            HoopCore.TerminalRunPhase.Failed => HoopAppearance.Failure,
            HoopCore.TerminalRunPhase.Disconnected or HoopCore.TerminalRunPhase.Stopped => HoopAppearance.Warning,
            HoopCore.TerminalRunPhase.WaitingApproval or HoopCore.TerminalRunPhase.WaitingAnswer => HoopAppearance.Gate,
            HoopCore.TerminalRunPhase.Idle => HoopAppearance.Secondary,
            HoopCore.TerminalRunPhase.Done => HoopAppearance.Success,
            _ => HoopAppearance.Agent
        };
        SolidColorBrush brush = new(color);
        // The frozen brush is immutable and shared by the ring and the dot.
        brush.Freeze();
        ring.Stroke = brush;
        dot.Fill = brush;
        bool moves = phase is HoopCore.TerminalRunPhase.Running or HoopCore.TerminalRunPhase.Thinking;
        // null removes the dashes, giving a solid ring for phases that do not move.
        ring.StrokeDashArray = moves ? new() { 7, 2.2 } : null;
        // When the system's client-area animation setting is off, moving phases keep the dashed
        // ring but do not spin.
        Animate(moves && SystemParameters.ClientAreaAnimation);
    }
    void Animate(bool on)
    {
        // Skipping an unchanged state keeps repeated Show calls from restarting the spin at angle
        // 0.
        if (on == moving) return;
        moving = on;
        if (on) turn.BeginAnimation(RotateTransform.AngleProperty, new System.Windows.Media.Animation.DoubleAnimation(0, 360, TimeSpan.FromSeconds(2.4)) { RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever });
        else { turn.BeginAnimation(RotateTransform.AngleProperty, null); turn.Angle = 0; }
    }
}
