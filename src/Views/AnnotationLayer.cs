using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using ObviRo.Input;
using ObviRo.Protocol;

namespace ObviRo.Views;

/// <summary>
/// Capa de anotación del host: laser + lápiz con fade + spotlight. WPF puro, sin XAML.
///
/// Requisitos:
/// - El visitante NUNCA escribe con el mouse local; todos los trazos entran por AddPoint
///   (que también emite DrawProduced para replicarse por el WebSocket).
/// - Laser: trazo con cola, vida útil <b>0.8 s</b> desde la última actualización.
/// - Lápiz (pen): los trazos persisten; al cerrar maneja <see cref="EndStroke"/>.
/// - Spotlight: círculo de radio 0.12 en coordenadas normalizadas con fondo ~60 % oscurecido
///   (relleno por geometría combinada).
/// - Honrar <see cref="UIElement.IsHitTestVisible"/> = false siempre.
///
/// El timer de esta capa es solo para animar el fade; no es el throttle del envío.
/// </summary>
public class AnnotationLayer : FrameworkElement
{
    private readonly Dictionary<string, Stroke> _strokes = new();
    private readonly DispatcherTimer _timer;

    private string? _activeStrokeId;
    private double _laserSegmentStarted;

    private Point? _spotlightPoint;

    // Duraciones y apariencia.
    private const double LaserLife = 0.8;
    private const double PenPersist = 4.0;
    private const double PenFade = 1.5;
    private const double SpotlightRadius = 0.12;
    internal const double DimLevel = 0.60;

    private readonly Stopwatch _clock = Stopwatch.StartNew();

    /// <summary>"laser" | "pen". Decide qué trazos crea el host al llamar AddPoint.</summary>
    public string? Tool { get; set; }

    public string ColorHex { get; set; } = "#FF3B30";

    /// <summary>Transformación local→normalizado usada en OnRender; la asigna el host al layout.</summary>
    public CoordinateTransformer? Transformer { get; set; }

    /// <summary>La capa local no admite edición de usuario (sí dibuja lo del visitante remoto).</summary>
    public AnnotationLayer()
    {
        IsHitTestVisible = false;
        // Render priority keeps the fade ticks in step with WPF's own drawing.
        _timer = new DispatcherTimer(DispatcherPriority.Render) { Interval = System.TimeSpan.FromMilliseconds(1000.0 / 30.0) };
        _timer.Tick += (_, _) => Tick();
    }

    // ---------- event contract POINT: consumido por el host ----------
    public event Action<DrawMessage>? DrawProduced;       // emisión de trazo (toda herramienta)
    public event Action<SpotlightMessage>? SpotlightProduced; // emisión de spotlight
    public event Action? ClearRequested;                  // limpiar todo localmente

    // ---------- API pública ----------

    /// <summary>
    /// Añade un punto a la herramienta activa (coordenadas normalizadas 0..1, origen arriba-izq).
    /// Laser y pen producen un DrawMessage con Ended=false y emiten DrawProduced.
    /// </summary>
    public void AddPoint(double nx, double ny)
    {
        // Any other Tool value, including null, adds no point and sends no message.
        if (Tool is not ("laser" or "pen")) return;

        // Out-of-range input is clamped to the edge rather than rejected, so strokes never leave
        // the shared area.
        Point p = new(System.Math.Clamp(nx, 0, 1), System.Math.Clamp(ny, 0, 1));
        double now = Now;

        // An invalid or non-6-digit hex string draws locally in red, while the raw ColorHex is
        // still sent as is.
        Color color = ColorFromHex(ColorHex);
        List<Point> added = new() { p };
        if (Tool == "laser")
        {
            // The laser segment length reuses SpotlightRadius as seconds: a new stroke id starts
            // once 0.12 s have passed since the segment began, so older pieces of the trail fade
            // out before newer ones.
            if (_activeStrokeId is null || now - _laserSegmentStarted > SpotlightRadius)
            {
                // nuevo segmento de laser cada 0.12 s para que la cola se desvanezca por tramos
                // It begins at the last point of the segment before, so the trail shows no gaps.
                if (_activeStrokeId != null && _strokes.TryGetValue(_activeStrokeId, out Stroke? before)) added.Insert(0, before.Points[^1]);
                _activeStrokeId = System.Guid.NewGuid().ToString("N").Substring(0, 8);
                _laserSegmentStarted = now;
                _strokes[_activeStrokeId] = new Stroke { Tool = "laser", Color = color, Points = new(added), LastUpdate = now };
            }
            else
            {
                Append(p, _activeStrokeId, now);
            }
        }
        else // pen
        {
            if (_activeStrokeId is null)
            {
                _activeStrokeId = System.Guid.NewGuid().ToString("N").Substring(0, 8);
                _strokes[_activeStrokeId] = new Stroke { Tool = "pen", Color = color, Points = new() { p }, LastUpdate = now };
            }
            else
            {
                Append(p, _activeStrokeId, now);
            }
        }

        // El mensaje lleva SIEMPRE el id del trazo.
        DrawProduced?.Invoke(new DrawMessage
        {
            Tool = Tool,
            StrokeId = _activeStrokeId,
            Points = added.Select(q => new DrawPoint { X = q.X, Y = q.Y }).ToList(),
            Color = ColorHex,
            Ended = false
        });

        StartTimer();
        InvalidateVisual();
    }

    /// <summary>Cierra el trazo activo (Ended=true). El lápiz persiste 4 + PenFade = 5.5 segundos.</summary>
    public void EndStroke()
    {
        if (_activeStrokeId is null) return;

        double now = Now;
        // If the stroke was already removed by a clear, the end message is still sent so the
        // remote side can close the id.
        if (_strokes.TryGetValue(_activeStrokeId, out Stroke? s)) { s.Ended = true; s.LastUpdate = now; }

        DrawProduced?.Invoke(new DrawMessage
        {
            Tool = Tool ?? "laser",
            StrokeId = _activeStrokeId,
            Points = new(),
            Color = ColorHex,
            Ended = true
        });

        _activeStrokeId = null;
        InvalidateVisual();
    }

    /// <summary>Spotlight en coordenadas normalizadas. Radio fijo 0.12.</summary>
    public void UpdateSpotlight(double nx, double ny)
    {
        Point p = new(System.Math.Clamp(nx, 0, 1), System.Math.Clamp(ny, 0, 1));
        _spotlightPoint = p;

        SpotlightProduced?.Invoke(new SpotlightMessage
        {
            X = p.X, Y = p.Y, Radius = SpotlightRadius, Active = true
        });

        // The timer keeps running while a spotlight is shown; Tick stops it only when there are no
        // strokes and no spotlight.
        StartTimer();
        InvalidateVisual();
    }

    /// <summary>Apaga el spotlight (emite SpotlightMessage con Active=false).</summary>
    public void EndSpotlight()
    {
        // Ending with no spotlight active sends nothing, so repeated calls do not flood the
        // channel.
        if (_spotlightPoint is null) return;
        Point p = _spotlightPoint.Value;
        _spotlightPoint = null;

        SpotlightProduced?.Invoke(new SpotlightMessage
        {
            X = p.X, Y = p.Y, Radius = SpotlightRadius, Active = false
        });

        InvalidateVisual();
    }

    /// <summary>Limpia todos los trazos y dispara ClearRequested para propagar por el canal.</summary>
    public void ClearAll()
    {
        _strokes.Clear();
        _activeStrokeId = null;
        ClearRequested?.Invoke();
        InvalidateVisual();
    }

    /// <summary>Limpia estado local sin emitir ClearRequested (p.ej. visitante se desconectó remoto).</summary>
    public void ResetLocal()
    {
        _strokes.Clear();
        _activeStrokeId = null;
        _spotlightPoint = null;
        // Stopping here is safe because every path that adds a stroke or spotlight restarts the
        // timer.
        _timer.Stop();
        InvalidateVisual();
    }

    // ---------- internamente ----------

    private void Append(Point p, string id, double now)
    {
        // Points for an id that was already pruned or cleared are dropped silently.
        if (!_strokes.TryGetValue(id, out Stroke? s)) return;
        s.Points.Add(p);
        s.LastUpdate = now;
    }

    private void StartTimer()
    {
        if (!_timer.IsEnabled) _timer.Start();
    }

    private void Tick()
    {
        double now = Now;
        // Limpia trazos muertos: laser con vida agotada, pen con Ended + persist + fade agotado.
        var victims = _strokes.Where(kv => AlphaFor(kv.Value, now) <= 0.01).Select(kv => kv.Key).ToList();
        foreach (string k in victims) _strokes.Remove(k);
        InvalidateVisual();

        // Tick keeps invalidating while strokes exist, which is what drives the fade animation at
        // about 30 frames per second.
        if (_strokes.Count == 0 && _spotlightPoint is null) _timer.Stop();
    }

    /// <summary>
    /// Alpha calculado 100 % en el host (renderizado local).
    /// </summary>
    internal static double AlphaFor(Stroke s, double now)
    {
        double since = now - s.LastUpdate;
        if (s.Tool == "laser")
        {
            // Cola del laser: desvanecimiento lineal en toda la vida de 0.8 s desde LastUpdate.
            return System.Math.Max(0, 1 - since / LaserLife);
        }

        // Pen: persiste mientras no termine; al terminar empieza persist + fade lineal.
        if (!s.Ended) return 1.0;
        // Only ended strokes start counting down; an unfinished pen stroke stays at full opacity
        // however old its last point is.
        if (since <= PenPersist) return 1.0;
        // Pen example: a stroke ended at t=10 stays fully opaque until t=14, is at half opacity at
        // t=14.75 and reaches zero at t=15.5.
        return System.Math.Max(0, 1 - (since - PenPersist) / PenFade);
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        if (ActualWidth <= 0 || ActualHeight <= 0) return;

        // With no Transformer the whole element is the target area, so normalized 0..1 maps to the
        // full width and height.
        Rect area = Transformer?.RenderRect(new Size(ActualWidth, ActualHeight)) ?? new Rect(0, 0, ActualWidth, ActualHeight);
        if (area.Width <= 0 || area.Height <= 0) return;
        // N maps normalized coordinates into pixels; with an area at (100,50) sized 800x600, the
        // point (0.5,0.5) becomes (500,350).
        Point N(Point n) => new(area.X + n.X * area.Width, area.Y + n.Y * area.Height);

        double now = Now;

        // Spotlight: fondo oscuro con agujero + anillo claro delgado.
        if (_spotlightPoint is Point spot)
        {
            Point c = N(spot);
            // The radius scales with the shorter side so the hole stays circular; with a 1920x1080
            // area it is 0.12 x 1080 = 129.6 px.
            double r = SpotlightRadius * System.Math.Min(area.Width, area.Height);

            // Geometría combinada: rectángulo completo sobre la zona renderizada, menos el círculo.
            CombinedGeometry cg = new(GeometryCombineMode.Exclude,
                new RectangleGeometry(new Rect(0, 0, ActualWidth, ActualHeight)),
                new EllipseGeometry(c, r, r));

            dc.DrawGeometry(new SolidColorBrush(Colors.Black) { Opacity = DimLevel }, null, cg);

            // anillo blanco sutil al borde del spotlight (sobre el frame, donde está el foco)
            dc.DrawEllipse(null, new Pen(new SolidColorBrush(Colors.White) { Opacity = 0.35 }, 2), c, r, r);
        }

        DrawStrokes(dc, _strokes.Values, N, now);
    }

    /// <summary>
    /// Draws the strokes with their fade; N maps normalized points into the element.
    /// </summary>
    internal static void DrawStrokes(DrawingContext dc, IEnumerable<Stroke> strokes, Func<Point, Point> N, double now)
    {
        // Trazos.
        foreach (Stroke s in strokes)
        {
            double a = AlphaFor(s, now);
            if (a <= 0.01 || s.Points.Count == 0) continue;

            var pts = s.Points.Select(N).ToList();
            double width = s.Tool == "laser" ? 6 : 4;

            // Halo glow: trazo grueso sólido siguiendo mismos puntos.
            Pen glow = new(new SolidColorBrush(s.Color) { Opacity = a * 0.35 }, width + 6) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
            Pen main = new(new SolidColorBrush(s.Color) { Opacity = a }, width) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };

            Geometry poly = BuildPolyline(pts);
            dc.DrawGeometry(null, glow, poly);
            dc.DrawGeometry(null, main, poly);

            // punta destacada del laser (último punto)
            if (s.Tool == "laser")
                dc.DrawEllipse(new SolidColorBrush(s.Color) { Opacity = a }, null, pts[^1], 5, 5);
        }
    }

    private static Geometry BuildPolyline(List<Point> pts)
    {
        StreamGeometry sg = new();
        using (StreamGeometryContext ctx = sg.Open())
        {
            if (pts.Count == 1)
            {
                // un solo punto: punto gordo
                ctx.BeginFigure(pts[0], false, false);
                // A figure with a single point strokes nothing, so a tiny 0.1 unit segment is
                // added and the round caps turn it into a dot.
                ctx.LineTo(new Point(pts[0].X + 0.1, pts[0].Y), true, false);
            }
            else
            {
                ctx.BeginFigure(pts[0], false, false);
                // The segments are stroked with smooth joins so the rounded LineJoin of the pen
                // applies.
                ctx.PolyLineTo(pts.Skip(1).ToList(), true, true);
            }
        }
        // Freezing makes the geometry read-only, which lets WPF render it without tracking
        // changes.
        sg.Freeze();
        return sg;
    }

    internal static Color ColorFromHex(string hex)
    {
        string h = hex.TrimStart('#');
        if (h.Length == 6 && int.TryParse(h, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out int val))
            return Color.FromRgb((byte)((val >> 16) & 0xFF), (byte)((val >> 8) & 0xFF), (byte)(val & 0xFF));
        return Colors.Red;
    }

    private double Now => _clock.Elapsed.TotalSeconds;

    // ---------- interno: modelo de trazo ----------

    internal sealed class Stroke
    {
        public string Tool = "laser";
        public List<Point> Points = new();
        public Color Color;
        public double LastUpdate;   // segundos del reloj local de la capa
        public bool Ended;
    }
}
