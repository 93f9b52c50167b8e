using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using ObviRo.Helpers;
using ObviRo.Protocol;

namespace ObviRo.Views;

/// <summary>
/// Ventana overlay WPF: click-through, no aparece en Alt+Tab, no roba foco, excluida de
/// la captura de pantalla (WDA_EXCLUDEFROMCAPTURE). Contiene el canvas de anotación.
/// </summary>
internal class OverlayWindow : Window
{
    private readonly OverlayCanvas _canvas = new();

    public OverlayWindow()
    {
        WindowStyle = WindowStyle.None;
        // Transparency requires WindowStyle.None; it is what lets only the drawn pixels show.
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        ResizeMode = ResizeMode.NoResize;
        IsHitTestVisible = false;
        Focusable = false;

        Content = _canvas;

        // Cubre toda la pantalla virtual (multimonitor)
        Left = SystemParameters.VirtualScreenLeft;
        Top = SystemParameters.VirtualScreenTop;
        Width = SystemParameters.VirtualScreenWidth;
        Height = SystemParameters.VirtualScreenHeight;

        SourceInitialized += OnSourceInitialized;
    }

    private void OnSourceInitialized(object? sender, EventArgs e)
    {
        IntPtr hwnd = new WindowInteropHelper(this).Handle;
        // The native styles need a real handle, so nothing is applied if it is not yet created.
        if (hwnd == IntPtr.Zero) return;

        // Click-through + no activar + fuera de Alt+Tab
        int exStyle = NativeMethods.GetWindowLong(hwnd, NativeMethods.GWL_EXSTYLE);
        // WS_EX_TRANSPARENT only lets clicks through together with WS_EX_LAYERED; NOACTIVATE keeps
        // focus with the app underneath, and TOOLWINDOW keeps the window out of Alt+Tab.
        exStyle |= NativeMethods.WS_EX_LAYERED | NativeMethods.WS_EX_TRANSPARENT
                 | NativeMethods.WS_EX_NOACTIVATE | NativeMethods.WS_EX_TOOLWINDOW;
        NativeMethods.SetWindowLong(hwnd, NativeMethods.GWL_EXSTYLE, exStyle);

        // Excluir del capturador: la app de captura NO verá estos píxeles
        NativeMethods.SetWindowDisplayAffinity(hwnd, NativeMethods.WDA_EXCLUDEFROMCAPTURE);
        // The DPI is read here because it is only known once the window has a native handle.
        _canvas.UpdateDpiScale(VisualTreeHelper.GetDpi(this));
    }

    public void SetCaptureRegion(int offsetX, int offsetY, int width, int height)
        => _canvas.SetCaptureRegion(offsetX, offsetY, width, height);

    public void Upsert(DrawMessage msg) => _canvas.Upsert(msg);

    public void SetSpotlight(SpotlightMessage msg) => _canvas.SetSpotlight(msg);

    public void ShowCursorAt(double x, double y, string name) => _canvas.SetCursor(x, y, name);

    public void ClearAll() => _canvas.ClearAll();
}
