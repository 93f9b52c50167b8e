/*
 * Forwards drawing, spotlight, cursor and capture-region calls to a lazily created OverlayWindow,
 * running each on the WPF UI thread. Most calls create and show the window first; Clear never
 * creates it, and Hide clears, closes and drops it, so the next call builds a fresh one.
 */
using System;
using System.Windows;
using ObviRo.Protocol;

namespace ObviRo.Views;

/// <summary>
/// Fachada de <see cref="OverlayWindow"/>: crea la ventana bajo demanda y ejecuta
/// todas las operaciones en el hilo de UI.
/// </summary>
public class AnnotationOverlayWindow
{
    private OverlayWindow? _window;

    public void SetCaptureRegion(int offsetX, int offsetY, int width, int height)
        => RunOnUI(() => { EnsureWindow(); _window?.SetCaptureRegion(offsetX, offsetY, width, height); });

    public void Prepare() => RunOnUI(EnsureWindow);

    public void Apply(DrawMessage msg)
        => RunOnUI(() => { EnsureWindow(); _window?.Upsert(msg); });

    public void ApplySpotlight(SpotlightMessage msg)
    {
        RunOnUI(() =>
        {
            // An inactive spotlight message never creates the window; it only reaches one that
            // already exists.
            if (msg.Active)
                EnsureWindow();
            _window?.SetSpotlight(msg);
        });
    }

    public void ShowCursor(double x, double y, string name)
        => RunOnUI(() => { EnsureWindow(); _window?.ShowCursorAt(x, y, name); });

    public void Clear() => RunOnUI(() => _window?.ClearAll());

    public void Hide() => RunOnUI(() =>
    {
        if (_window == null) return;
        _window.ClearAll();
        _window.Close();
        _window = null;
    });

    private static void RunOnUI(Action action)
    {
        var app = System.Windows.Application.Current;
        if (app is null) return; // WPF no está arrancado
        // From another thread the action is queued with BeginInvoke, so the caller returns before
        // it runs.
        if (app.Dispatcher.CheckAccess()) action();
        else app.Dispatcher.BeginInvoke(action);
    }

    private void EnsureWindow()
    {
        if (_window != null) return;
        _window = new OverlayWindow();
        _window.Show();
    }
}
