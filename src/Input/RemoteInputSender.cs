using System.Windows;
using System.Windows.Input;
using ObviRo.Protocol;

namespace ObviRo.Input;

/// <summary>
/// Turns the viewer's mouse and keyboard input into mouse and key messages for the host.
/// </summary>
public class RemoteInputSender
{
    private static readonly Key[] ModifierKeys =
    {
        Key.LeftCtrl, Key.RightCtrl, Key.LeftShift, Key.RightShift,
        Key.LeftAlt, Key.RightAlt, Key.LWin, Key.RWin
    };

    private readonly CoordinateTransformer _transformer;
    private readonly HashSet<int> _heldModifiers = new();
    private (double x, double y) _lastPosition;

    /// <summary>Sends one encoded message; set by the view that owns this sender.</summary>
    public Func<string, Task>? SendMessage { get; set; }

    public RemoteInputSender(CoordinateTransformer transformer)
    {
        _transformer = transformer;
    }

    /// <summary>
    /// Points outside the host screen are dropped, except a button release, which goes out at the
    /// last position on the screen so no button stays down on the host.
    /// </summary>
    public void HandleMouseEvent(Point position, Size viewerSize, string action, int button = 0,
        double deltaX = 0, double deltaY = 0, int clickCount = 1)
    {
        var norm = _transformer.ViewerToNormalized(position, viewerSize);
        if (norm == null && action != "up") return;
        if (norm != null) _lastPosition = norm.Value;

        Send(new MouseEventMessage
        {
            X = _lastPosition.x,
            Y = _lastPosition.y,
            Action = action,
            Button = button,
            DeltaX = deltaX,
            DeltaY = deltaY,
            ClickCount = clickCount
        });
    }

    /// <summary>
    /// Sends the key's virtual-key code. Modifier keys are remembered from their own down and up
    /// events; <paramref name="modifiers"/> is WPF's modifier state at the time of the event.
    /// </summary>
    public void HandleKeyEvent(Key key, string action, System.Windows.Input.ModifierKeys modifiers)
    {
        int vk = KeyInterop.VirtualKeyFromKey(key);
        if (vk == 0) return;

        if (Array.IndexOf(ModifierKeys, key) >= 0)
        {
            if (action == "down") _heldModifiers.Add(vk);
            else _heldModifiers.Remove(vk);
        }

        Send(new KeyEventMessage { KeyCode = vk, Action = action });
    }

    /// <summary>
    /// Sends a key-up for every modifier still held, e.g. when the display loses focus.
    /// </summary>
    public void ReleaseHeldModifiers()
    {
        foreach (int vk in _heldModifiers)
            Send(new KeyEventMessage { KeyCode = vk, Action = "up" });
        _heldModifiers.Clear();
    }

    private void Send<T>(T message) where T : BaseMessage
    {
        _ = SendMessage?.Invoke(ProtocolEncoder.Encode(message));
    }
}
