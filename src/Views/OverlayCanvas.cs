using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using ObviRo.Protocol;

namespace ObviRo.Views;

/// <summary>
/// Draws the viewer's annotations (laser, pen, spotlight, pointer) on the host's overlay window,
/// over the captured monitor, with the same fade and look as <see cref="AnnotationLayer"/>.
/// Incoming coordinates are normalized 0..1 over that monitor.
/// </summary>
internal class OverlayCanvas : FrameworkElement
{
    private readonly Dictionary<string, AnnotationLayer.Stroke> _strokes = new();
    private readonly DispatcherTimer _timer;
    private readonly Stopwatch _clock = Stopwatch.StartNew();

    /// <summary>The captured monitor in physical pixels on the virtual desktop; empty until set.</summary>
    private Int32Rect _region;
    private DpiScale _dpi = new(1, 1);

    private SpotlightMessage? _spotlight;
    private (Point Position, string Name)? _cursor;

    private static readonly Geometry PointerShape = Geometry.Parse("M 0,0 L 0,17 L 4.5,13 L 7.5,20 L 10,19 L 7,12 L 12.5,12 Z");
    private static readonly Brush PointerBrush = Brushes.DodgerBlue;
    private static readonly Brush LabelBackground = new SolidColorBrush(Color.FromArgb(0xCC, 0x20, 0x20, 0x20));

    public OverlayCanvas()
    {
        IsHitTestVisible = false;
        _timer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(1000.0 / 30.0) };
        _timer.Tick += (_, _) => Tick();
    }

    public void SetCaptureRegion(int offsetX, int offsetY, int width, int height)
    {
        _region = new Int32Rect(offsetX, offsetY, width, height);
        InvalidateVisual();
    }

    public void UpdateDpiScale(DpiScale dpi)
    {
        _dpi = dpi;
        InvalidateVisual();
    }

    /// <summary>Adds the message's points to its stroke, starting the stroke when its id is new.</summary>
    public void Upsert(DrawMessage msg)
    {
        double now = Now;
        if (!_strokes.TryGetValue(msg.StrokeId, out AnnotationLayer.Stroke? s))
        {
            s = new AnnotationLayer.Stroke { Tool = msg.Tool, Color = AnnotationLayer.ColorFromHex(msg.Color) };
            _strokes[msg.StrokeId] = s;
        }

        s.Points.AddRange(msg.Points.Select(p => new Point(p.X, p.Y)));
        s.LastUpdate = now;
        if (msg.Ended) s.Ended = true;

        if (!_timer.IsEnabled) _timer.Start();
        InvalidateVisual();
    }

    public void SetSpotlight(SpotlightMessage msg)
    {
        _spotlight = msg.Active ? msg : null;
        InvalidateVisual();
    }

    public void SetCursor(double x, double y, string name)
    {
        _cursor = (new Point(x, y), name);
        InvalidateVisual();
    }

    public void ClearAll()
    {
        _strokes.Clear();
        _spotlight = null;
        _cursor = null;
        _timer.Stop();
        InvalidateVisual();
    }

    private void Tick()
    {
        double now = Now;
        var victims = _strokes.Where(kv => AnnotationLayer.AlphaFor(kv.Value, now) <= 0.01).Select(kv => kv.Key).ToList();
        foreach (string k in victims) _strokes.Remove(k);
        InvalidateVisual();

        if (_strokes.Count == 0) _timer.Stop();
    }

    /// <summary>
    /// The captured monitor in this element's DIPs: physical pixels are scaled by the DPI and
    /// shifted by the window's origin, which sits at the virtual screen's top-left corner.
    /// </summary>
    private Rect CaptureArea()
    {
        if (_region.Width <= 0 || _region.Height <= 0)
            return new Rect(0, 0, ActualWidth, ActualHeight);

        return new Rect(
            _region.X / _dpi.DpiScaleX - SystemParameters.VirtualScreenLeft,
            _region.Y / _dpi.DpiScaleY - SystemParameters.VirtualScreenTop,
            _region.Width / _dpi.DpiScaleX,
            _region.Height / _dpi.DpiScaleY);
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        if (ActualWidth <= 0 || ActualHeight <= 0) return;

        Rect area = CaptureArea();
        Point N(Point n) => new(area.X + n.X * area.Width, area.Y + n.Y * area.Height);

        double now = Now;

        if (_spotlight is SpotlightMessage spot)
        {
            Point c = N(new Point(spot.X, spot.Y));
            double r = spot.Radius * Math.Min(area.Width, area.Height);

            // The captured monitor is dimmed except for the circle.
            CombinedGeometry cg = new(GeometryCombineMode.Exclude,
                new RectangleGeometry(area),
                new EllipseGeometry(c, r, r));

            dc.DrawGeometry(new SolidColorBrush(Colors.Black) { Opacity = AnnotationLayer.DimLevel }, null, cg);
            dc.DrawEllipse(null, new Pen(new SolidColorBrush(Colors.White) { Opacity = 0.35 }, 2), c, r, r);
        }

        AnnotationLayer.DrawStrokes(dc, _strokes.Values, N, now);

        if (_cursor is var (position, name))
        {
            Point tip = N(position);
            dc.PushTransform(new TranslateTransform(tip.X, tip.Y));
            dc.DrawGeometry(PointerBrush, new Pen(Brushes.White, 1.5), PointerShape);
            dc.Pop();

            var text = new FormattedText(name, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                new Typeface("Segoe UI"), 12, Brushes.White, _dpi.PixelsPerDip);
            Rect label = new(tip.X + 16, tip.Y + 16, text.Width + 10, text.Height + 4);
            dc.DrawRoundedRectangle(LabelBackground, null, label, 4, 4);
            dc.DrawText(text, new Point(label.X + 5, label.Y + 2));
        }
    }

    private double Now => _clock.Elapsed.TotalSeconds;
}
