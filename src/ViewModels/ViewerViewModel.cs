using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ObviRo.Models;
using ObviRo.Protocol;
using ObviRo.Services;

namespace ObviRo.ViewModels;

/// <summary>
/// The viewer mode: connects to a host by ID and password and passes the session's frames, input,
/// annotations and chat between the view and a ViewerCoordinator.
/// </summary>
public partial class ViewerViewModel : ObservableObject
{
    private const int MaxRecentConnections = 5;

    private readonly AppSettings _settings;
    /// <summary>
    /// A new coordinator for every attempt, since a coordinator adds its handlers again on each
    /// ConnectAsync.
    /// </summary>
    private ViewerCoordinator? _coordinator;
    private bool _hostAccepted;

    [ObservableProperty] private string _remoteId = "";
    [ObservableProperty] private string _password = "";
    [ObservableProperty] private string _statusText = "Niet verbonden";
    [ObservableProperty] private bool _isConnected;
    [ObservableProperty] private bool _showSystemInfo;
    [ObservableProperty] private bool _showChat;
    [ObservableProperty] private string _systemInfoText = "";
    [ObservableProperty] private string _latencyText = "";

    public ObservableCollection<RecentConnection> RecentConnections { get; }
    public ObservableCollection<MonitorDto> Monitors { get; } = new();
    public ChatViewModel ChatVM { get; } = new();

    // Raised on the UI thread.
    public event Action<byte[], int, int>? OnVideoFrame;
    public event Action<int, int>? OnScreenInfoReceived;
    public event Action? OnConnectedToHost;
    public event Action? OnDisconnectedFromHost;

    public ViewerViewModel(AppSettings settings)
    {
        _settings = settings;
        RecentConnections = new(settings.RecentConnections);
        ChatVM.OnCloseRequested = () => ShowChat = false;
    }

    [RelayCommand]
    private async Task Connect()
    {
        if (string.IsNullOrWhiteSpace(RemoteId) || string.IsNullOrWhiteSpace(Password))
        {
            StatusText = "Vul een ID en een wachtwoord in.";
            return;
        }

        await EndSessionAsync("Verbinden...");
        var coordinator = new ViewerCoordinator(_settings.RelayUrl);
        _coordinator = coordinator;
        _hostAccepted = false;

        coordinator.OnConnected += () => OnUI(() =>
        {
            _hostAccepted = true;
            IsConnected = true;
            StatusText = "Verbonden";
            AddRecentConnection(RemoteId.Replace(" ", "").Replace("-", ""));
            OnConnectedToHost?.Invoke();
            _ = coordinator.RequestKeyframeAsync();
        });
        coordinator.OnDisconnected += reason => OnUI(() => _ = EndSessionAsync(reason));
        coordinator.OnError += message => OnUI(() =>
        {
            // Before the host accepted, an error (wrong password, unknown ID) ends the attempt.
            if (_hostAccepted) StatusText = message;
            else _ = EndSessionAsync(message);
        });
        coordinator.OnVideoFrame += (bgra, width, height) => OnUI(() => OnVideoFrame?.Invoke(bgra, width, height));
        coordinator.OnScreenInfo += info => OnUI(() => OnScreenInfoReceived?.Invoke(info.Width, info.Height));
        coordinator.OnMonitorList += monitors => OnUI(() =>
        {
            Monitors.Clear();
            foreach (var monitor in monitors) Monitors.Add(monitor);
        });
        coordinator.OnSystemInfo += info => OnUI(() => SystemInfoText = FormatSystemInfo(info));
        coordinator.OnLatencyUpdated += ms => OnUI(() => LatencyText = $"{ms:F0} ms");
        coordinator.OnChatReceived += msg => ChatVM.AddReceivedMessage(msg.Sender, msg.Text, msg.Timestamp);
        ChatVM.SetSendAction(coordinator.SendChatAsync);

        await coordinator.ConnectAsync(RemoteId, Password, _settings.IsLicensed ? _settings.Licensee : null);
    }

    [RelayCommand]
    private Task Disconnect() => EndSessionAsync("Verbinding verbroken.");

    [RelayCommand]
    private Task ConnectToRecent(RecentConnection connection)
    {
        RemoteId = connection.RemoteId;
        return Connect();
    }

    [RelayCommand]
    private Task ChangeQuality(string level) => _coordinator?.SendQualitySettingAsync(level) ?? Task.CompletedTask;

    [RelayCommand]
    private Task SelectMonitor(int monitorId) => _coordinator?.SelectMonitorAsync(monitorId) ?? Task.CompletedTask;

    public Task SendMouseEventAsync(MouseEventMessage evt) => _coordinator?.SendMouseEventAsync(evt) ?? Task.CompletedTask;

    public Task SendKeyEventAsync(KeyEventMessage evt) => _coordinator?.SendKeyEventAsync(evt) ?? Task.CompletedTask;

    public Task SendDrawAsync(DrawMessage msg) => _coordinator?.SendDrawAsync(msg) ?? Task.CompletedTask;

    public Task SendDrawClearAsync() => _coordinator?.SendDrawClearAsync() ?? Task.CompletedTask;

    public Task SendSpotlightAsync(SpotlightMessage msg) => _coordinator?.SendSpotlightAsync(msg) ?? Task.CompletedTask;

    /// <summary>
    /// Ends the session when the app closes; the disconnect goes out without waiting.
    /// </summary>
    public void Cleanup()
    {
        var coordinator = _coordinator;
        _coordinator = null;
        if (coordinator != null) _ = coordinator.DisconnectAsync();
    }

    private async Task EndSessionAsync(string statusText)
    {
        var coordinator = _coordinator;
        _coordinator = null;
        StatusText = statusText;
        if (coordinator == null) return;

        await coordinator.DisconnectAsync();
        coordinator.Dispose();
        Monitors.Clear();
        SystemInfoText = "";
        LatencyText = "";
        if (IsConnected)
        {
            IsConnected = false;
            OnDisconnectedFromHost?.Invoke();
        }
    }

    /// <summary>
    /// Newest first, each ID once, a few at most; kept in the settings.
    /// </summary>
    private void AddRecentConnection(string remoteId)
    {
        var existing = RecentConnections.FirstOrDefault(c => c.RemoteId == remoteId);
        if (existing != null) RecentConnections.Remove(existing);
        RecentConnections.Insert(0, new RecentConnection { RemoteId = remoteId });
        while (RecentConnections.Count > MaxRecentConnections)
            RecentConnections.RemoveAt(RecentConnections.Count - 1);
        _settings.RecentConnections = RecentConnections.ToList();
        _settings.Save();
    }

    private static string FormatSystemInfo(SystemInfoMessage info)
    {
        static string Gb(long bytes) => $"{bytes / 1_073_741_824.0:F1} GB";
        return $"Apparaat: {info.DeviceName}\n" +
               $"Besturingssysteem: {info.OperatingSystem} {info.OsVersion} ({info.Architecture})\n" +
               $"Processor: {info.ProcessorName}, {info.LogicalProcessorCount} threads, {info.CpuUsagePercent:F0}% belast\n" +
               $"Geheugen: {Gb(info.MemoryUsedBytes)} van {Gb(info.MemoryTotalBytes)} in gebruik\n" +
               $"Schijf: {Gb(info.DiskUsedBytes)} van {Gb(info.DiskTotalBytes)} in gebruik\n" +
               $"Actief sinds: {TimeSpan.FromSeconds(info.UptimeSeconds):d' dagen 'hh':'mm}";
    }

    private static void OnUI(Action action) => Application.Current?.Dispatcher.Invoke(action);
}
