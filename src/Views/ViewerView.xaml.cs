/*
 * Connects a ViewerViewModel to the RemoteDisplayControl and the toolbar. When the data context
 * changes, the event subscriptions move from the old view model to the new one, and the display's
 * encoded messages are routed back to the view model by type. Connecting grows the window to 80%
 * of the work area. Disconnecting clears the annotation tools, releases held modifier keys and
 * sets the window back to 700 by 550. The combo box and recent-connection handlers pass the
 * selection to view model commands.
 */
using System.Windows;
using System.Windows.Controls;
using ObviRo.Protocol;
using ObviRo.ViewModels;

namespace ObviRo.Views;

public partial class ViewerView : UserControl
{
    private ViewerViewModel? _vm;

    public ViewerView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // The old view model is unsubscribed first, so it no longer drives this view after the
        // context changes.
        if (_vm != null)
        {
            _vm.OnVideoFrame -= HandleVideoFrame;
            _vm.OnScreenInfoReceived -= HandleScreenInfo;
            _vm.OnConnectedToHost -= HandleConnected;
            _vm.OnDisconnectedFromHost -= HandleDisconnected;
        }

        _vm = DataContext as ViewerViewModel;

        if (_vm != null)
        {
            _vm.OnVideoFrame += HandleVideoFrame;
            _vm.OnScreenInfoReceived += HandleScreenInfo;
            _vm.OnConnectedToHost += HandleConnected;
            _vm.OnDisconnectedFromHost += HandleDisconnected;
            // Input and annotations arrive here as encoded JSON and reach the current view model by
            // type; with no view model, another type, or a payload that decodes to null, nothing is sent.
            RemoteDisplay.SetSendMessage(async json =>
            {
                if (_vm == null)
                {
                    return;
                }

                string type = ProtocolEncoder.DecodeType(json);
                if (type == "mouse")
                {
                    var m = ProtocolEncoder.Decode<MouseEventMessage>(json);
                    if (m != null) await _vm.SendMouseEventAsync(m);
                }
                else if (type == "key")
                {
                    var k = ProtocolEncoder.Decode<KeyEventMessage>(json);
                    if (k != null) await _vm.SendKeyEventAsync(k);
                }
                else if (type == "draw")
                {
                    var d = ProtocolEncoder.Decode<DrawMessage>(json);
                    if (d != null) await _vm.SendDrawAsync(d);
                }
                else if (type == "spotlight")
                {
                    var s = ProtocolEncoder.Decode<SpotlightMessage>(json);
                    if (s != null) await _vm.SendSpotlightAsync(s);
                }
                else if (type == "draw_clear")
                {
                    // draw_clear carries no payload, so it is sent without decoding.
                    await _vm.SendDrawClearAsync();
                }
            });
        }
    }

    private void HandleVideoFrame(byte[] bgra, int width, int height)
    {
        RemoteDisplay.UpdateFrame(bgra, width, height);
    }

    private void HandleScreenInfo(int width, int height)
    {
        RemoteDisplay.SetHostScreenSize(width, height);
    }

    /// <summary>
    /// Set while the toggles are changed in code, so OnAnnotationToolChanged ignores the Checked
    /// and Unchecked events this raises.
    /// </summary>
    private bool _updatingTools;

    private void HandleConnected()
    {
        var window = Window.GetWindow(this);
        if (window != null)
        {
            // For example, a 1920x1040 work area gives a 1536x832 window at left 192 and top 104.
            var wa = SystemParameters.WorkArea;
            double width = wa.Width * 0.8;
            double height = wa.Height * 0.8;
            window.Width = width;
            window.Height = height;
            window.Left = (wa.Width - width) / 2;
            window.Top = (wa.Height - height) / 2;
            window.WindowStyle = WindowStyle.None;
            window.ResizeMode = ResizeMode.CanResize;
        }
    }

    private void OnAnnotationToolChanged(object sender, RoutedEventArgs e)
    {
        if (_updatingTools)
        {
            return;
        }

        // Checking one toggle unchecks the other two, so the toggles act as a radio group.
        // Unchecking the active toggle leaves all three off, and the tool becomes null.
        if (sender is System.Windows.Controls.Primitives.ToggleButton toggle)
        {
            _updatingTools = true;
            if (toggle.IsChecked == true)
            {
                if (toggle != LaserToggle) LaserToggle.IsChecked = false;
                if (toggle != PenToggle) PenToggle.IsChecked = false;
                if (toggle != SpotlightToggle) SpotlightToggle.IsChecked = false;
            }
            _updatingTools = false;
        }

        // The tool is taken from the final toggle states in a fixed order: laser, then pen, then
        // spotlight.
        RemoteDisplay.AnnotationTool = LaserToggle.IsChecked == true ? "laser"
            : PenToggle.IsChecked == true ? "pen"
            : SpotlightToggle.IsChecked == true ? "spotlight"
            : null;
    }

    private void OnClearAnnotations(object sender, RoutedEventArgs e)
    {
        RemoteDisplay.ClearAnnotations();
        // The clear control is a toggle that is unchecked at once, so it acts as a one-shot
        // button.
        ClearAnnotationsButton.IsChecked = false;
    }

    private void HandleDisconnected()
    {
        // The toggle handler is suppressed here; ResetAnnotations clears the tool instead.
        _updatingTools = true;
        LaserToggle.IsChecked = false;
        PenToggle.IsChecked = false;
        SpotlightToggle.IsChecked = false;
        _updatingTools = false;
        RemoteDisplay.ReleaseHeldModifiers();
        RemoteDisplay.ResetAnnotations();

        var window = Window.GetWindow(this);
        if (window != null)
        {
            window.Width = 700;
            window.Height = 550;
            window.WindowStyle = WindowStyle.None;
            window.ResizeMode = ResizeMode.CanResize;
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            var wa = SystemParameters.WorkArea;
            // For example, a 1920x1040 work area gives left 610 and top 245.
            window.Left = (wa.Width - 700) / 2;
            window.Top = (wa.Height - 550) / 2;
        }
    }

    private void QualityCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_vm == null)
        {
            return;
        }

        if (QualityCombo.SelectedItem is not ComboBoxItem item)
        {
            return;
        }

        // An item with no Tag falls back to "auto".
        string tag = item.Tag?.ToString() ?? "auto";
        _vm.ChangeQualityCommand.Execute(tag);
    }

    private void MonitorCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_vm == null)
        {
            return;
        }

        if (MonitorCombo.SelectedItem is not MonitorDto monitor)
        {
            return;
        }

        _vm.SelectMonitorCommand.Execute(monitor.Id);
    }

    private void RecentConnection_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (_vm == null)
        {
            return;
        }

        if (sender is FrameworkElement element)
        {
            // The clicked row's DataContext is expected to be a RecentConnection; any other value
            // is ignored.
            var conn = element.DataContext as ObviRo.Models.RecentConnection;
            if (conn != null)
            {
                _vm.ConnectToRecentCommand.Execute(conn);
            }
        }
    }
}
