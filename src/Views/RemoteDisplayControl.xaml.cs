/*
 * Shows the remote screen in a bitmap and turns local mouse, wheel and key input into either
 * annotation actions or remote input messages. Frames arrive through UpdateFrame and are copied
 * into a WriteableBitmap that is replaced only when the frame size changes. Each mouse button and
 * move handler first offers the event to HandleAnnotationMouse. Only when no annotation tool is
 * set does the event go to RemoteInputSender, with the pointer position relative to DisplayImage
 * and the image's rendered size. One CoordinateTransformer instance is shared by the sender and
 * the annotation layer, so SetHostScreenSize affects both. The annotation events are wired on the
 * first call to SetSendMessage.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using ObviRo.Input;
using ObviRo.Protocol;

namespace ObviRo.Views;

public partial class RemoteDisplayControl : UserControl
{
    /// <summary>
    /// Bitmap currently assigned to DisplayImage.Source; it stays null until the first frame with a
    /// positive width and height.
    /// </summary>
    private WriteableBitmap? _bitmap;
    private readonly RemoteInputSender _inputSender;
    private readonly CoordinateTransformer _transformer;
    /// <summary>
    /// True from an annotation "down" until the matching "up", so that a tool change or pointer
    /// release can close the open stroke.
    /// </summary>
    private bool _annotating;
    /// <summary>
    /// Keeps the annotation event subscriptions from being added again when SetSendMessage is
    /// called more than once.
    /// </summary>
    private bool _annotationWired;

    public string AnnotationTool
    {
        get => Annotations.Tool;
        set
        {
            // Setting the same tool again returns early, so an open stroke or spotlight is left
            // running.
            if (Annotations.Tool == value)
            {
                return;
            }

            // The old tool is wound down before the switch, so points from a stroke in progress do
            // not carry over into the new tool.
            if (Annotations.Tool == "spotlight")
            {
                Annotations.EndSpotlight();
            }
            if (_annotating)
            {
                Annotations.EndStroke();
                _annotating = false;
            }
            Annotations.Tool = value;
        }
    }

    public string AnnotationColor
    {
        get => Annotations.ColorHex;
        set => Annotations.ColorHex = value;
    }

    public void ClearAnnotations() => Annotations.ClearAll();

    public RemoteDisplayControl()
    {
        InitializeComponent();
        // The transformer is created first because the sender and the annotation layer must share
        // this one instance.
        _transformer = new CoordinateTransformer();
        _inputSender = new RemoteInputSender(_transformer);
        Annotations.Transformer = _transformer;
    }

    public void SetSendMessage(Func<string, Task> sendMessage)
    {
        _inputSender.SendMessage = sendMessage;
        // The sender callback is replaced on every call, and the annotation events, subscribed
        // once, go through the current one.
        if (_annotationWired)
        {
            return;
        }
        _annotationWired = true;

        Annotations.DrawProduced += msg => _inputSender.SendMessage?.Invoke(ProtocolEncoder.Encode(msg));
        Annotations.SpotlightProduced += msg => _inputSender.SendMessage?.Invoke(ProtocolEncoder.Encode(msg));
        Annotations.ClearRequested += () => _inputSender.SendMessage?.Invoke(ProtocolEncoder.Encode(new DrawClearMessage()));
    }

    /// <summary>
    /// Returns true whenever an annotation tool is set, which tells the caller not to forward the
    /// event as remote input; it returns false only when Tool is null. Spotlight follows the
    /// pointer in every phase. When ViewerToNormalized gives null, no point is added, but the event
    /// is still consumed.
    /// </summary>
    private bool HandleAnnotationMouse(MouseEventArgs e, string phase)
    {
        if (Annotations.Tool == null)
        {
            return false;
        }

        var pos = e.GetPosition(DisplayImage);
        var viewerSize = new Size(DisplayImage.ActualWidth, DisplayImage.ActualHeight);
        var norm = _transformer.ViewerToNormalized(pos, viewerSize);

        if (Annotations.Tool == "spotlight")
        {
            if (norm != null)
            {
                Annotations.UpdateSpotlight(norm.Value.x, norm.Value.y);
            }

            return true;
        }

        switch (phase)
        {
            case "down":
                // The stroke counts as started even if the down position gave no normalized point,
                // so later moves can still add points.
                _annotating = true;
                if (norm != null)
                {
                    Annotations.AddPoint(norm.Value.x, norm.Value.y);
                }
                break;
            case "move":
                if (_annotating && norm != null)
                {
                    Annotations.AddPoint(norm.Value.x, norm.Value.y);
                }
                break;
            case "up":
                if (_annotating)
                {
                    Annotations.EndStroke();
                }
                _annotating = false;
                break;
        }

        return true;
    }

    public void SetHostScreenSize(int width, int height)
    {
        _transformer.HostScreenWidth = width;
        _transformer.HostScreenHeight = height;
    }

    /// <summary>
    /// A width or height of zero or less is ignored. The buffer is read as BGRA rows with a stride
    /// of width*4, so a 1920-pixel-wide frame takes 7680 bytes per row.
    /// </summary>
    public void UpdateFrame(byte[] bgraData, int width, int height)
    {
        if (width <= 0 || height <= 0)
        {
            return;
        }

        // A new bitmap, and a new Source assignment, is made only when the size changes; same-size
        // frames reuse the existing bitmap.
        if (_bitmap == null || _bitmap.PixelWidth != width || _bitmap.PixelHeight != height)
        {
            _bitmap = new WriteableBitmap(width, height, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null);
            DisplayImage.Source = _bitmap;
        }

        // The finally block makes sure the bitmap is unlocked even if WritePixels throws.
        _bitmap.Lock();
        try
        {
            _bitmap.WritePixels(new Int32Rect(0, 0, width, height), bgraData, width * 4, 0);
        }
        finally
        {
            _bitmap.Unlock();
        }
    }

    private void OnMouseMove(object sender, MouseEventArgs e)
    {
        if (!IsVisible)
            return;
        if (HandleAnnotationMouse(e, "move"))
        {
            return;
        }

        var pos = e.GetPosition(DisplayImage);
        var viewerSize = new Size(DisplayImage.ActualWidth, DisplayImage.ActualHeight);

        // While a button is held since OnMouseDown, moves are sent as "drag" with that button
        // index.
        if (_pressedButton >= 0)
        {
            _inputSender.HandleMouseEvent(new Point(pos.X, pos.Y), viewerSize, "drag", _pressedButton);
        }
        else
        {
            _inputSender.HandleMouseEvent(new Point(pos.X, pos.Y), viewerSize, "move");
        }
    }

    /// <summary>
    /// -1 means no button is held; otherwise the value is 0, 1 or 2, as returned by GetMouseButton.
    /// </summary>
    private int _pressedButton = -1;

    private void OnMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (!IsVisible)
            return;
        // Focus and capture are taken before the annotation check, so keys and the matching
        // mouse-up reach this control in both modes.
        Keyboard.Focus(this);
        Mouse.Capture(this);
        if (HandleAnnotationMouse(e, "down"))
        {
            return;
        }

        var pos = e.GetPosition(DisplayImage);
        var viewerSize = new Size(DisplayImage.ActualWidth, DisplayImage.ActualHeight);

        int button = GetMouseButton(e.ChangedButton);
        _pressedButton = button;
        _inputSender.HandleMouseEvent(new Point(pos.X, pos.Y), viewerSize, "down", button, 0, 0, e.ClickCount);
    }

    private void OnMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (!IsVisible)
            return;
        // Drag state and capture are cleared before the annotation check, so they never outlive
        // the button press in either mode.
        _pressedButton = -1;
        ReleaseMouseCapture();
        if (HandleAnnotationMouse(e, "up"))
        {
            return;
        }

        var pos = e.GetPosition(DisplayImage);
        var viewerSize = new Size(DisplayImage.ActualWidth, DisplayImage.ActualHeight);

        int button = GetMouseButton(e.ChangedButton);
        _inputSender.HandleMouseEvent(new Point(pos.X, pos.Y), viewerSize, "up", button);
    }

    private void OnMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (!IsVisible) return;
        var pos = e.GetPosition(DisplayImage);
        var viewerSize = new Size(DisplayImage.ActualWidth, DisplayImage.ActualHeight);

        // One wheel notch (Delta 120) becomes 10.0, and Delta -240 becomes -20.0. The wheel is
        // never offered to annotations.
        double scrollAmount = (e.Delta / 120.0) * 10.0;
        _inputSender.HandleMouseEvent(new Point(pos.X, pos.Y), viewerSize, "scroll", 0, 0, scrollAmount);
    }

    private void OnMouseEnter(object sender, MouseEventArgs e)
    {
        if (IsVisible && !IsKeyboardFocused)
            Keyboard.Focus(this);
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (!IsKeyboardFocusWithin) return;
        // Alt combinations arrive as Key.System with the real key in SystemKey; for example,
        // Alt+F4 is sent as F4.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        _inputSender.HandleKeyEvent(key, "down", Keyboard.Modifiers);
        // Marking the event handled keeps keys such as Tab or the arrows from moving focus
        // locally.
        e.Handled = true;
    }

    private void OnPreviewKeyUp(object sender, KeyEventArgs e)
    {
        if (!IsKeyboardFocusWithin) return;
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        _inputSender.HandleKeyEvent(key, "up", Keyboard.Modifiers);
        e.Handled = true;
    }

    private void OnLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        _inputSender.ReleaseHeldModifiers();
    }

    public void ReleaseHeldModifiers()
    {
        _inputSender.ReleaseHeldModifiers();
    }

    public void ResetAnnotations()
    {
        // Going through the property closes any spotlight or open stroke before the local
        // annotation state is reset.
        AnnotationTool = null;
        Annotations.ResetLocal();
    }

    /// <summary>
    /// Buttons other than left, right and middle, such as the X buttons, fall back to 0, the same
    /// value as left.
    /// </summary>
    private static int GetMouseButton(MouseButton button)
    {
        return button switch
        {
            MouseButton.Left => 0,
            MouseButton.Right => 1,
            MouseButton.Middle => 2,
            _ => 0
        };
    }
}
