namespace ObviRo.Models;

/// <summary>
/// The captured monitor's size and its position on the virtual desktop, in physical pixels.
/// </summary>
public record ScreenInfo(int Width, int Height, int OffsetX, int OffsetY);
