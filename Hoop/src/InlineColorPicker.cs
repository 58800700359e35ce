/*
 * Edits one color as hue, saturation and brightness, kept in step with a hex textbox. Mouse drags
 * and arrow keys on the square set saturation and brightness, and the slider sets hue. Each of
 * these goes through Publish, which redraws and writes the hex text. Typing a valid hex value runs
 * the reverse conversion into the same fields. The shared updating flag keeps each direction from
 * setting off the other while it writes.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using HoopCore;
using Brushes=System.Windows.Media.Brushes;
using Color=System.Windows.Media.Color;
using ColorConverter=System.Windows.Media.ColorConverter;
using Cursors=System.Windows.Input.Cursors;
using HorizontalAlignment=System.Windows.HorizontalAlignment;
using KeyEventArgs=System.Windows.Input.KeyEventArgs;
using MouseButtonEventArgs=
    System.Windows.Input.MouseButtonEventArgs;
using MouseEventArgs=System.Windows.Input.MouseEventArgs;
using TextBox=System.Windows.Controls.TextBox;
using UserControl=System.Windows.Controls.UserControl;

namespace Hoop;

// A saturation and brightness square with a separate hue slider.
// Keyboard arrows fine tune the square, and the textbox holds the
// exact value.
sealed class InlineColorPicker:StackPanel
{
    readonly Grid square;
    readonly Slider hue;
    readonly Ellipse marker;
    /// <summary>
    /// Both range from 0 to 1; the hue is held only in the slider's Value, from 0 to 360.
    /// </summary>
    double saturation,brightness;
    /// <summary>
    /// True while code writes Hex.Text or hue.Value, so the change handlers skip their own
    /// reaction.
    /// </summary>
    bool updating;
    public TextBox Hex{get;}=new()
    {
        MaxLength=7,Width=108,
        HorizontalAlignment=HorizontalAlignment.Left,
        Margin=new(0,6,0,10)
    };
    public InlineColorPicker(string label,string initial)
    {
        square=new()
        {
            Width=224,
            Height=128,
            ClipToBounds=true,
            Focusable=true,
            Cursor=Cursors.Cross
        };
        hue=new()
        {
            Minimum=0,
            Maximum=360,
            Width=224,
            SmallChange=1,
            LargeChange=15,
            Margin=new(0,6,0,0)
        };
        marker=new()
        {
            Width=12,
            Height=12,
            Stroke=Brushes.White,
            StrokeThickness=2,
            Fill=Brushes.Transparent,
            Effect=new DropShadowEffect
            {BlurRadius=2,ShadowDepth=0,Color=Colors.Black}
        };
        Margin=new(0,0,18,0);
        Children.Add(PageLayout.Text(label,13,400,"Hoop.Label"));
        // Screen readers get the label plus a suffix for palette, hue and color code.
        AutomationProperties.SetName(square,label+"调色盘");
        AutomationProperties.SetName(hue,label+"色相");
        AutomationProperties.SetName(Hex,label+"色号");
        // Angle 0 runs the white fade left to right and angle 90 runs the black fade top to
        // bottom. Stacked over the pure-hue background, they make saturation rise to the right and
        // brightness fall downward.
        var white=new LinearGradientBrush(Colors.White,Colors.Transparent,
            0);
        var black=new LinearGradientBrush(Colors.Transparent,Colors.Black,
            90);
        square.Children.Add(new System.Windows.Shapes.Rectangle{Fill=white});
        square.Children.Add(new System.Windows.Shapes.Rectangle{Fill=black});
        // The marker layer ignores hit testing, so clicks fall through to the square.
        var markerHost=new Canvas{IsHitTestVisible=false};
        markerHost.Children.Add(marker);
        square.Children.Add(markerHost);
        Children.Add(square);
        // A fixed hue strip is drawn above the slider as a guide, with stops at 60 degree steps
        // from red back to red.
        var band=new Border
        {
            Height=10,
            Width=224,
            Margin=new(0,8,0,0),
            Background=new LinearGradientBrush(new()
            {
                new(Colors.Red,0),new(Colors.Yellow,1/6.0),
                new(Colors.Lime,2/6.0),new(Colors.Cyan,0.5),
                new(Colors.Blue,4/6.0),new(Colors.Magenta,5/6.0),
                new(Colors.Red,1)
            },0)
        };
        Children.Add(band);
        Children.Add(hue);
        Children.Add(Hex);
        square.MouseLeftButtonDown+=OnSquarePressed;
        square.MouseMove+=OnSquareMoved;
        square.MouseLeftButtonUp+=OnSquareReleased;
        square.KeyDown+=OnSquareKeyDown;
        hue.ValueChanged+=OnHueChanged;
        Hex.TextChanged+=OnHexChanged;
        // Set after the handlers are attached, so that OnHexChanged derives the starting hue,
        // saturation and brightness from it.
        Hex.Text=initial;
    }
    void OnSquarePressed(object? c,MouseButtonEventArgs e)
    {
        square.Focus();
        // Capture keeps drags reporting after the pointer leaves the square, and Pick clamps those
        // positions to the edges.
        square.CaptureMouse();
        Pick(e);
        e.Handled=true;
    }
    void OnSquareMoved(object? c,MouseEventArgs e)
    {
        if(square.IsMouseCaptured&&e.LeftButton==MouseButtonState.Pressed)Pick(e);
    }
    void OnSquareReleased(object? c,MouseButtonEventArgs e)
    {
        square.ReleaseMouseCapture();
        e.Handled=true;
    }
    void OnSquareKeyDown(object? c,KeyEventArgs e)
    {
        if(e.Key is Key.Up or Key.Down or Key.Left or Key.Right)
        {
            // Left and Right move saturation and Up and Down move brightness, in 0.01 steps
            // clamped to 0 to 1; the other axis adds zero.
            saturation=Math.Clamp(saturation+(e.Key==Key.Left?-0.01:
                e.Key==Key.Right?0.01:0),0,1);
            brightness=Math.Clamp(brightness+(e.Key==Key.Down?-0.01:
                e.Key==Key.Up?0.01:0),0,1);
            Publish();
            e.Handled=true;
        }
    }
    void OnHueChanged(object? c,RoutedPropertyChangedEventArgs<double> e)
    {
        if(!updating)Publish();
    }
    void OnHexChanged(object? c,TextChangedEventArgs e)
    {
        // Partial or invalid input is ignored until it passes the hex check, so the current color
        // stays as it is.
        if(updating||!SanAppearance.HexValid(Hex.Text.Trim()))return;
        // The guard goes on before hue.Value is set, so OnHueChanged does not Publish and rewrite
        // the text being typed.
        updating=true;
        var color=(Color)ColorConverter.ConvertFromString(
            Hex.Text.Trim());
        // V is the largest channel, S=(V-Min)/V.
        double max=Math.Max(color.R,Math.Max(color.G,color.B))/255.0,
            min=Math.Min(color.R,Math.Min(color.G,color.B))/255.0,
            chroma=max-min;
        // Achromatic input keeps the last hue.
        brightness=max;
        saturation=max==0?0:chroma/max;
        if(chroma>0)
        {
            double red=color.R/255.0,green=color.G/255.0,
                blue=color.B/255.0;
            // The hue sector depends on which channel is largest and is scaled by 60 degrees.
            // Adding 360 and taking the remainder wraps negatives: #FF0080 gives (0-0.502)*60 =
            // -30.1, which is stored as 329.9.
            hue.Value=(((max==red?(green-blue)/chroma:
                max==green?(blue-red)/chroma+2:
                (red-green)/chroma+4)*60)+360)%360;
        }
        Draw();
        updating=false;
    }
    /// <summary>
    /// HSV to RGB conversion: c is the chroma, x is the middle component within the 60 degree
    /// sector, and m lifts every channel to the brightness. An h of 360 lands in the last branch
    /// with x equal to 0, which gives red.
    /// </summary>
    static Color Hsv(double h,double s,double v)
    {
        var c=v*s;
        var x=c*(1-Math.Abs((h/60)%2-1));
        var m=v-c;
        double r,g,b;
        if(h<60)(r,g,b)=(c,x,0);
        else if(h<120)(r,g,b)=(x,c,0);
        else if(h<180)(r,g,b)=(0,c,x);
        else if(h<240)(r,g,b)=(0,x,c);
        else if(h<300)(r,g,b)=(x,0,c);
        else(r,g,b)=(c,0,x);
        return Color.FromRgb((byte)Math.Round((r+m)*255),
            (byte)Math.Round((g+m)*255),
            (byte)Math.Round((b+m)*255));
    }
    void Draw()
    {
        // Only the hue at full saturation and brightness is painted; the two overlays supply the
        // rest.
        square.Background=new SolidColorBrush(Hsv(hue.Value,1,1));
        // The offset of 6 centres the 12 pixel marker on the chosen point.
        Canvas.SetLeft(marker,saturation*square.Width-6);
        Canvas.SetTop(marker,(1-brightness)*square.Height-6);
    }
    void Publish()
    {
        Draw();
        updating=true;
        // Color.ToString gives #AARRGGBB. Dropping the first three characters and putting # back
        // yields #RRGGBB, so #FFFF0000 becomes #FF0000.
        Hex.Text=Hsv(hue.Value,saturation,brightness).ToString()[3..].Insert(0,"#");
        updating=false;
    }
    void Pick(MouseEventArgs e)
    {
        var p=e.GetPosition(square);
        saturation=Math.Clamp(p.X/square.Width,0,1);
        // Y is inverted so that the top edge is full brightness and the bottom edge is zero.
        brightness=1-Math.Clamp(p.Y/square.Height,0,1);
        Publish();
    }
}
