using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace BrivoVia;

/// <summary>Kurulum logosunun arkasında dönen halkalar. Spin halkaların hızıdır: 1 olağan, büyüğü daha hızlı.</summary>
public sealed class SetupHero : Grid
{
    readonly List<(RotateTransform Turn, double Seconds)> _rings = [];
    double _spin = 1;

    public SetupHero()
    {
        IsHitTestVisible = false;
        // Eksi süre halkayı ters yönde döndürür.
        Ring(156, 1.5, Theme.Alpha(Theme.BrandColor, 0x70), 14, [40, 24]);
        Ring(122, 2, Theme.Alpha(Theme.MintColor, 0x60), -10, [22, 16]);
        Ring(90, 1.5, Theme.Alpha(Theme.BrandLightColor, 0x45), 7, [12, 10]);
        Loaded += (_, _) => Turn();
    }

    public double Spin
    {
        get => _spin;
        set { _spin = value; Turn(); }
    }

    void Ring(double size, double thickness, Color color, double seconds, double[] dashes)
    {
        var turn = new RotateTransform();
        Children.Add(new Ellipse
        {
            Width = size,
            Height = size,
            Stroke = new SolidColorBrush(color),
            StrokeThickness = thickness,
            StrokeDashArray = new DoubleCollection(dashes),
            StrokeDashCap = PenLineCap.Round,
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = turn,
        });
        _rings.Add((turn, seconds));
    }

    void Turn()
    {
        foreach (var (turn, seconds) in _rings)
        {
            // Dönüş o anki açıdan sürer, hız değişince halka sıçramaz.
            var from = turn.Angle % 360;
            if (Theme.ReducedMotion || _spin <= 0)
            {
                turn.BeginAnimation(RotateTransform.AngleProperty, null);
                turn.Angle = from;
                continue;
            }
            var lap = new DoubleAnimation(from, from + Math.Sign(seconds) * 360, TimeSpan.FromSeconds(Math.Abs(seconds) / _spin))
            {
                RepeatBehavior = RepeatBehavior.Forever,
            };
            turn.BeginAnimation(RotateTransform.AngleProperty, lap);
        }
    }
}
