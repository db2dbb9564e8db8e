/*
 * Draws an animated scene: a clipped dotted backdrop, a halo, three tilted elliptical rings that
 * each carry a moving node, and a bitmap mark on a rounded plate. SetMotion, SetPhase and
 * SetPalette store targets or brushes and request a redraw. While the element is loaded,
 * RenderFrame runs on every composition frame and eases the current phase, energy and pointer
 * offset toward their targets. OnRender then builds all geometry from those values and the clock
 * time kept in _last. Nodes behind the mark are drawn before it and the rest after it, which gives
 * a front and back effect.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Lorrevio.Installer;

public sealed class OrbitScene : FrameworkElement
{
    private static readonly BitmapImage Mark = new(new Uri("pack://application:,,,/Brand/Mark.png"));
    /// <summary>
    /// Base ring rotations in radians, which OnRender converts to degrees for the RotateTransform.
    /// </summary>
    private static readonly double[] Tilts = [-0.52, 0.47, -0.11];
    private static readonly double[] Phases = [0.10, 2.45, 4.12];
    private Point _currentPointer;
    private Point _targetPointer;
    /// <summary>
    /// _last is the clock time of the last accepted frame, and OnRender also uses it as the
    /// animation time.
    /// </summary>
    private double _phase, _targetPhase, _energy, _targetEnergy, _last;
    /// <summary>
    /// OnRender fills _nodes and _depth in its ring loop, and DrawNodes reads them afterwards.
    /// </summary>
    private readonly Point[] _nodes = new Point[3];
    private readonly double[] _depth = new double[3];
    private readonly Stopwatch _clock = new();
    private Pen[] _ringPens = [];
    private Brush _ambient = Brushes.Transparent, _halo = Brushes.Transparent, _node = Brushes.Transparent, _dots = Brushes.Transparent;
    private Pen _plate = new(Brushes.Transparent, 1);
    private bool _animate = true;

    public OrbitScene()
    {
        IsHitTestVisible = true;
        MouseMove += (_, args) =>
        {
            Point position = args.GetPosition(this);
            // Maps the pointer to a small offset that is zero at the centre and ±6.5 horizontally,
            // ±5 vertically at the edges; with width 400 and x 300 it gives (0.75 − 0.5) × 13 =
            // 3.25. Math.Max avoids dividing by zero before layout.
            _targetPointer = new((position.X / Math.Max(1, ActualWidth) - .5) * 13,
                                 (position.Y / Math.Max(1, ActualHeight) - .5) * 10);
        };
        MouseLeave += (_, _) => _targetPointer = default;
        // Rendering is a static event, so the handler is attached only while the element is
        // loaded.
        Loaded += (_, _) => { _clock.Start(); CompositionTarget.Rendering += RenderFrame; };
        Unloaded += (_, _) => { CompositionTarget.Rendering -= RenderFrame; _clock.Stop(); };
        SetPalette(false);
    }
    /// <summary>
    /// With motion off, RenderFrame stops easing and OnRender uses time 0, so the scene holds a
    /// fixed centred pose, with phase and energy snapped to their targets.
    /// </summary>
    internal void SetMotion(bool enabled) { _animate = enabled; if (!enabled) { _currentPointer = default; _phase = _targetPhase; _energy = _targetEnergy; } InvalidateVisual(); }
    internal void SetPhase(int page, bool active)
    {
        // Energy is 1 when active, 0.35 on page 4 when idle, and 0 otherwise.
        _targetPhase = page; _targetEnergy = active ? 1 : page == 4 ? .35 : 0;
        // No frames will ease these values while motion is off, so they jump straight to their
        // targets.
        if (!_animate) { _phase = _targetPhase; _energy = _targetEnergy; }
        InvalidateVisual();
    }
    internal void SetPalette(bool light)
    {
        Color ink = light ? Color.FromRgb(32, 35, 44) : Color.FromRgb(226, 230, 246);
        Color surface = light ? Color.FromRgb(253, 253, 255) : Color.FromRgb(51, 53, 65);
        Color deep = light ? Color.FromRgb(225, 227, 233) : Color.FromRgb(23, 23, 29);
        _ambient = Radial(surface, deep); _halo = Radial(WithAlpha(ink, light ? 58 : 42), WithAlpha(ink, 0));
        _dots = Solid(WithAlpha(ink, 34));
        _node = Solid(light ? Color.FromRgb(48, 52, 69) : Color.FromRgb(239, 242, 255));
        _plate = Frozen(new Pen(Solid(WithAlpha(ink, light ? 24 : 38)), 1.1));
        // The array is replaced rather than changed, and every pen is frozen.
        _ringPens = new Pen[3];
        for (int i = 0; i < _ringPens.Length; i++)
        {
            LinearGradientBrush gradient = new() { StartPoint = new(0, .85), EndPoint = new(1, .1) };
            gradient.GradientStops.Add(new GradientStop(WithAlpha(ink, 16), 0));
            gradient.GradientStops.Add(new GradientStop(WithAlpha(ink, i == 0 ? 145 : 103), .33));
            gradient.GradientStops.Add(new GradientStop(WithAlpha(ink, 30), .71));
            gradient.GradientStops.Add(new GradientStop(WithAlpha(ink, 90), 1));
            _ringPens[i] = Frozen(new Pen(Frozen(gradient), i == 0 ? 1.18 : .9));
        }
        InvalidateVisual();
    }
    private static T Frozen<T>(T value) where T : Freezable { value.Freeze(); return value; }
    private static Brush Solid(Color color) => Frozen(new SolidColorBrush(color));
    private static Color WithAlpha(Color color, int alpha) => Color.FromArgb((byte)alpha, color.R, color.G, color.B);
    private static Brush Radial(Color middle, Color edge) => Frozen(new RadialGradientBrush(middle, edge));

    private void RenderFrame(object? sender, EventArgs args)
    {
        if (!_animate || !IsVisible || Window.GetWindow(this)?.WindowState == WindowState.Minimized) return;
        double now = _clock.Elapsed.TotalSeconds;
        double delta = now - _last;
        // Frames less than 15 ms apart are skipped without moving _last, so the elapsed time
        // carries over to the next frame.
        if (delta < .015) return;
        _last = now;
        // At 60 fps, delta 0.0167 gives 1 − e^−0.08 ≈ 0.077 of the gap closed per frame. The 0.05
        // cap limits a step after a long pause to about 0.21.
        double smooth = 1 - Math.Exp(-Math.Min(delta, .05) * 4.8);
        _phase += (_targetPhase - _phase) * smooth;
        _energy += (_targetEnergy - _energy) * smooth;
        _currentPointer.X += (_targetPointer.X - _currentPointer.X) * smooth;
        _currentPointer.Y += (_targetPointer.Y - _currentPointer.Y) * smooth;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext drawing)
    {
        double width = ActualWidth, height = ActualHeight;
        // Returning before PushClip keeps the final Pop balanced.
        if (width <= 0 || height <= 0) return;
        drawing.PushClip(new RectangleGeometry(new Rect(0, 0, width, height), 24, 24));
        drawing.DrawRectangle(_ambient, null, new(0, 0, width, height));
        for (double x = 20; x < width; x += 22)
            for (double y = 16; y < height; y += 22)
                drawing.DrawEllipse(_dots, null, new(x, y), .65, .65);

        double time = _animate ? _last : 0;
        Point center = new(width / 2 + _currentPointer.X,
                           height * .48 + _currentPointer.Y + Math.Sin(_phase * .75) * 11);
        // Fits a 445 × 570 design size; for example 445 × 285 gives min(1, 0.5) = 0.5.
        double scale = Math.Min(width / 445, height / 570);
        double haloRadius = (139 + 20 * _energy) * scale;
        drawing.DrawEllipse(_halo, null, center, haloRadius * 1.45, haloRadius * 1.20);

        for (int index = 0; index < _ringPens.Length; index++)
        {
            double rx = (139 + index * 17 + _energy * 12) * scale;
            double ry = (72 + index * 25 + Math.Sin(time * .27 + index) * 8) * scale;
            double tilt = Tilts[index] + Math.Sin(time * .19 + index) * .12 + _phase * .21;
            double angle = Phases[index] + time * (.29 + .09 * index) + _phase * .74;
            // Finds the node's point on the unrotated ellipse, then rotates it by tilt about the
            // centre, the same rotation the ring gets below, so the node stays on its ring.
            double x0 = Math.Cos(angle) * rx, y0 = Math.Sin(angle) * ry;
            _nodes[index] = new(center.X + x0 * Math.Cos(tilt) - y0 * Math.Sin(tilt),
                                center.Y + x0 * Math.Sin(tilt) + y0 * Math.Cos(tilt));
            // With y pointing down, a positive sine puts the node on the lower half of its ring,
            // which is treated as the front.
            _depth[index] = Math.Sin(angle);
            drawing.PushTransform(new RotateTransform(tilt * 180 / Math.PI, center.X, center.Y));
            drawing.DrawEllipse(null, _ringPens[index], center, rx, ry);
            drawing.Pop();
        }

        // Back nodes are drawn first so the plate and the mark cover them.
        DrawNodes(drawing, scale, false);
        double markSize = scale * (125 + _energy * 7);
        double lift = _animate ? Math.Sin(time * 1.05) * 3 * scale : 0;
        Rect icon = new(center.X - markSize / 2, center.Y - markSize / 2 - lift, markSize, markSize);
        drawing.DrawRoundedRectangle(null, _plate,
            new Rect(icon.X - 10, icon.Y - 10, markSize + 20, markSize + 20), 30, 30);
        drawing.DrawImage(Mark, icon);
        DrawNodes(drawing, scale, true);
        drawing.Pop();
    }

    private void DrawNodes(DrawingContext drawing, double scale, bool foreground)
    {
        for (int index = 0; index < _nodes.Length; index++)
        {
            // Each node is drawn in exactly one pass, and depth 0 counts as back.
            if ((_depth[index] > 0) != foreground) continue;
            // Front nodes are larger; depth between −1 and 1 gives a base size from 1.55 to 3.75,
            // before energy and scale are added.
            double size = (2.65 + _depth[index] * 1.1 + _energy * .45) * scale;
            drawing.DrawEllipse(_halo, null, _nodes[index], size * 3.2, size * 3.2);
            drawing.DrawEllipse(_node, null, _nodes[index], size, size);
        }
    }
}
