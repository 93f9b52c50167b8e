using System.Windows;

namespace ObviRo.Input;

/// <summary>
/// Maps between the viewer's display area and the host screen, which is shown fitted uniformly
/// (letterboxed) into that area.
/// </summary>
public class CoordinateTransformer
{
    /// <summary>Host screen size in pixels; 0 while the host has not sent it.</summary>
    public int HostScreenWidth { get; set; }
    public int HostScreenHeight { get; set; }

    /// <summary>
    /// Where the host screen sits inside an area of the given size; the whole area while the host
    /// size is unknown.
    /// </summary>
    public Rect RenderRect(Size size)
    {
        if (HostScreenWidth <= 0 || HostScreenHeight <= 0)
            return new Rect(0, 0, size.Width, size.Height);

        double scale = Math.Min(size.Width / HostScreenWidth, size.Height / HostScreenHeight);
        double width = HostScreenWidth * scale;
        double height = HostScreenHeight * scale;
        return new Rect((size.Width - width) / 2, (size.Height - height) / 2, width, height);
    }

    /// <summary>
    /// The point's 0..1 position on the host screen, or null when it falls outside it.
    /// </summary>
    public (double x, double y)? ViewerToNormalized(Point point, Size size)
    {
        Rect rect = RenderRect(size);
        if (rect.Width <= 0 || rect.Height <= 0) return null;

        double x = (point.X - rect.X) / rect.Width;
        double y = (point.Y - rect.Y) / rect.Height;
        if (x < 0 || x > 1 || y < 0 || y > 1) return null;
        return (x, y);
    }
}
