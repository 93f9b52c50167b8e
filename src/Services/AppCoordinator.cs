using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using ObviRo.Capture;
using ObviRo.Helpers;
using ObviRo.Input;
using ObviRo.Models;
using ObviRo.Networking;
using ObviRo.Protocol;
using ObviRo.Views;

namespace ObviRo.Services;

/// <summary>
/// Host service: registers with the relay, lets one viewer in after the password challenge,
/// streams the screen, and acts on the viewer's input, annotations, chat and pings.
/// </summary>
public class AppCoordinator : IDisposable
{
    private readonly MessageRouter _router = new();
    private readonly ScreenCaptureManager _capture = new();
    private readonly AnnotationOverlayWindow _overlay = new();
    private readonly ReconnectionManager _reconnection = new();
    private WebSocketManager? _webSocket;
    private CancellationTokenSource? _hostingCts;
    private CancellationTokenSource? _sessionCts;
    private AppSettings _settings = new();
    private string _password = "";
    private string? _licensee;
    private string? _assignedId;
    private bool _hosting;

    /// <summary>The challenge sent to the current viewer; cleared once it is answered.</summary>
    private string? _nonce;
    /// <summary>Until this is set the host acts on nothing the viewer sends but its answer.</summary>
    private bool _viewerVerified;
    private string? _viewerLicensee;

    public event Action<ConnectionStatus, string>? OnStatusChanged;
    public event Action<string>? OnIdAssigned;
    public event Action<ChatMessageDto>? OnChatReceived;
    public event Action<double>? OnLatencyUpdated;

    public AppCoordinator()
    {
        _router.OnRegistered += id =>
        {
            _assignedId = id;
            _reconnection.Reset();
            DebugLog.Log("Host", $"Registered as {id}");
            OnIdAssigned?.Invoke(id);
            SetStatus(ConnectionStatus.WaitingForViewer, "Wachten op een kijker...");
        };
        _router.OnViewerConnected += licensee => Run(() => ChallengeViewerAsync(licensee));
        _router.OnChallengeResponse += response => Run(() => CheckResponseAsync(response));
        _router.OnViewerDisconnected += () =>
        {
            EndViewerSession();
            SetStatus(ConnectionStatus.WaitingForViewer, "De kijker heeft de verbinding verbroken. Wachten op een kijker...");
        };
        _router.OnDisconnect += () =>
        {
            if (!_hosting) return;
            DebugLog.Log("Host", "Relay connection lost");
            EndViewerSession();
            Run(ReconnectAsync);
        };

        _router.OnMouseEvent += msg =>
        {
            if (!_viewerVerified || _capture.CurrentScreenInfo is not { } screen) return;
            InputInjector.InjectMouse(msg, screen);
            if (msg.Action is "move" or "drag")
                _overlay.ShowCursor(msg.X, msg.Y, _viewerLicensee ?? "Kijker");
        };
        _router.OnKeyEvent += msg =>
        {
            if (_viewerVerified) InputInjector.InjectKey(msg);
        };
        _router.OnRequestKeyframe += () =>
        {
            if (_viewerVerified) _capture.ForceKeyframe();
        };
        _router.OnQualitySetting += level =>
        {
            if (_viewerVerified) ApplyQuality(level);
        };
        _router.OnSelectMonitor += monitorId =>
        {
            if (_viewerVerified) Run(() => SwitchMonitorAsync(monitorId));
        };
        _router.OnDraw += msg =>
        {
            if (_viewerVerified) _overlay.Apply(msg);
        };
        _router.OnDrawClear += () =>
        {
            if (_viewerVerified) _overlay.Clear();
        };
        _router.OnSpotlight += msg =>
        {
            if (_viewerVerified) _overlay.ApplySpotlight(msg);
        };
        _router.OnChatMessage += msg =>
        {
            if (_viewerVerified) OnChatReceived?.Invoke(msg);
        };
        _router.OnPing += ping =>
        {
            if (!_viewerVerified) return;
            Run(() => SendAsync(new PongMessage { Timestamp = ping.Timestamp }));
            OnLatencyUpdated?.Invoke(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - (long)ping.Timestamp);
        };
    }

    /// <summary>
    /// Connects to the relay and registers, asking for <paramref name="customId"/> when given.
    /// </summary>
    public async Task StartHostingAsync(string password, string? customId, AppSettings settings)
    {
        _settings = settings;
        _password = password;
        _licensee = settings.IsLicensed ? settings.Licensee : null;
        _assignedId = string.IsNullOrEmpty(customId) ? null : customId;
        _hosting = true;
        _hostingCts = new CancellationTokenSource();
        _reconnection.Reset();

        if (!await ConnectAndRegisterAsync())
            await ReconnectAsync();
    }

    public async Task StopHostingAsync()
    {
        _hosting = false;
        _hostingCts?.Cancel();
        EndViewerSession();
        _router.StopRouting();
        if (_webSocket != null) await _webSocket.DisconnectAsync();
        _webSocket = null;
        SetStatus(ConnectionStatus.Disconnected, "Niet verbonden");
    }

    /// <summary>
    /// Chat goes only to a viewer that has passed the challenge.
    /// </summary>
    public async Task SendChatAsync(string text)
    {
        if (!_viewerVerified || string.IsNullOrWhiteSpace(text)) return;
        await SendAsync(new ChatMessageDto
        {
            Sender = "host",
            Text = text.Trim(),
            Timestamp = (ulong)DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        });
    }

    private async Task<bool> ConnectAndRegisterAsync()
    {
        SetStatus(ConnectionStatus.Registering, "Registreren bij de server...");
        _router.StopRouting();
        _webSocket?.Dispose();
        _webSocket = new WebSocketManager(_settings.RelayUrl);
        _router.StartRouting(_webSocket);
        try
        {
            await _webSocket.ConnectAsync(_hostingCts!.Token);
        }
        catch (Exception ex)
        {
            DebugLog.Error("Host", "Connecting to the relay failed", ex);
            return false;
        }
        await SendAsync(new RegisterMessage { Id = _assignedId, Licensee = _licensee });
        return true;
    }

    /// <summary>
    /// Backs off between attempts and registers again with the assigned ID; a successful
    /// registration resets the backoff.
    /// </summary>
    private async Task ReconnectAsync()
    {
        while (_hosting)
        {
            SetStatus(ConnectionStatus.Connecting, $"Verbinding verloren, opnieuw verbinden (poging {_reconnection.CurrentAttempt + 1})...");
            try
            {
                if (!await _reconnection.WaitForNextAttemptAsync(_hostingCts!.Token))
                {
                    SetStatus(ConnectionStatus.Error, "Geen verbinding met de server.");
                    return;
                }
            }
            catch (OperationCanceledException) { return; }
            if (_hosting && await ConnectAndRegisterAsync()) return;
        }
    }

    private async Task ChallengeViewerAsync(string? licensee)
    {
        EndViewerSession();
        _viewerLicensee = licensee;
        _nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        SetStatus(ConnectionStatus.Connecting, "Een kijker maakt verbinding...");
        await SendAsync(new ChallengeMessage { Type = "challenge", Nonce = _nonce });
    }

    private async Task CheckResponseAsync(string response)
    {
        // One answer per challenge: a wrong one must wait for a new viewer_connected.
        var nonce = _nonce;
        _nonce = null;
        if (nonce == null || _viewerVerified) return;

        var expected = CryptoHelper.ChallengeResponse(_password, nonce);
        if (!CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(expected), Encoding.UTF8.GetBytes(response)))
        {
            DebugLog.Log("Host", "Viewer gave a wrong password");
            SetStatus(ConnectionStatus.WaitingForViewer, "Kijker geweigerd: onjuist wachtwoord.");
            await SendAsync(new ErrorMessage { Type = "error", Message = "Onjuist wachtwoord." });
            return;
        }

        _viewerVerified = true;
        await SendAsync(new ConnectedMessage { Licensee = _licensee });
        SetStatus(ConnectionStatus.Connected, $"Verbonden met {_viewerLicensee ?? "een kijker"}");
        await StartStreamingAsync();
    }

    /// <summary>
    /// Starts capture, then tells the viewer the screen, the monitors and this machine, and pumps
    /// the frames. When capture can't start the viewer stays, with the reason as an error.
    /// </summary>
    private async Task StartStreamingAsync()
    {
        _capture.Start();
        if (!await _capture.WaitForInitAsync())
        {
            var error = _capture.InitError ?? "Schermopname kon niet starten.";
            SetStatus(ConnectionStatus.Error, error);
            await SendAsync(new ErrorMessage { Type = "error", Message = error });
            return;
        }

        _overlay.Prepare();
        await SendScreenInfoAsync();
        await SendAsync(new MonitorListMessage { Monitors = DesktopDuplicator.GetMonitors() });
        await SendAsync(await ReadSystemInfoAsync());

        _sessionCts = new CancellationTokenSource();
        var token = _sessionCts.Token;
        _ = Task.Run(() => PumpFramesAsync(token));
    }

    private async Task PumpFramesAsync(CancellationToken ct)
    {
        try
        {
            await foreach (var frame in _capture.FrameChannel.Reader.ReadAllAsync(ct))
            {
                if (_webSocket is { } ws) await ws.SendBinaryAsync(frame, ct);
            }
        }
        catch (OperationCanceledException) { }
    }

    private async Task SendScreenInfoAsync()
    {
        if (_capture.CurrentScreenInfo is not { } screen) return;
        await SendAsync(new ScreenInfoMessage { Width = screen.Width, Height = screen.Height });
        _overlay.SetCaptureRegion(screen.OffsetX, screen.OffsetY, screen.Width, screen.Height);
    }

    /// <summary>
    /// The capture loop rebuilds its duplicator for the new monitor; the new screen info is sent
    /// once it has done so.
    /// </summary>
    private async Task SwitchMonitorAsync(int monitorId)
    {
        var before = _capture.CurrentScreenInfo;
        _capture.SwitchMonitor(monitorId);
        for (int i = 0; i < 40 && ReferenceEquals(_capture.CurrentScreenInfo, before); i++)
            await Task.Delay(50);
        await SendScreenInfoAsync();
    }

    /// <summary>
    /// Auto is the capture manager's defaults; high, medium and low raise or lower bitrate, frame
    /// rate and size.
    /// </summary>
    private void ApplyQuality(string level)
    {
        switch (level)
        {
            case "high": _capture.UpdateQuality(6_000_000, 60, 2560, 1440); break;
            case "medium": _capture.UpdateQuality(1_500_000, 24, 1600, 900); break;
            case "low": _capture.UpdateQuality(600_000, 15, 1280, 720); break;
            default: _capture.UpdateQuality(3_000_000, 30); break;
        }
        DebugLog.Log("Host", $"Quality set to {level}");
    }

    private void EndViewerSession()
    {
        bool wasStreaming = _viewerVerified;
        _viewerVerified = false;
        _nonce = null;
        _sessionCts?.Cancel();
        _sessionCts = null;
        if (!wasStreaming) return;
        _capture.Stop();
        _overlay.Hide();
    }

    private static async Task<SystemInfoMessage> ReadSystemInfoAsync()
    {
        var memory = GC.GetGCMemoryInfo();
        var disk = new DriveInfo(Path.GetPathRoot(Environment.SystemDirectory)!);
        return new SystemInfoMessage
        {
            DeviceName = Environment.MachineName,
            OperatingSystem = RuntimeInformation.OSDescription,
            OsVersion = Environment.OSVersion.VersionString,
            Architecture = RuntimeInformation.OSArchitecture.ToString(),
            ProcessorName = Microsoft.Win32.Registry.GetValue(
                @"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString", null) as string ?? "",
            LogicalProcessorCount = Environment.ProcessorCount,
            CpuUsagePercent = await MeasureCpuUsageAsync(),
            MemoryUsedBytes = memory.MemoryLoadBytes,
            MemoryTotalBytes = memory.TotalAvailableMemoryBytes,
            DiskUsedBytes = disk.TotalSize - disk.TotalFreeSpace,
            DiskTotalBytes = disk.TotalSize,
            UptimeSeconds = Environment.TickCount64 / 1000
        };
    }

    /// <summary>
    /// The share of time the processors were busy over a quarter of a second.
    /// </summary>
    private static async Task<double> MeasureCpuUsageAsync()
    {
        NativeMethods.GetSystemTimes(out long idle1, out long kernel1, out long user1);
        await Task.Delay(250);
        NativeMethods.GetSystemTimes(out long idle2, out long kernel2, out long user2);
        // Kernel time includes the idle time.
        long total = (kernel2 - kernel1) + (user2 - user1);
        return total > 0 ? 100.0 * (total - (idle2 - idle1)) / total : 0;
    }

    private Task SendAsync<T>(T message) where T : BaseMessage
        => _webSocket?.SendTextAsync(ProtocolEncoder.Encode(message)) ?? Task.CompletedTask;

    private void SetStatus(ConnectionStatus status, string text)
    {
        DebugLog.Log("Host", $"{status}: {text}");
        OnStatusChanged?.Invoke(status, text);
    }

    /// <summary>
    /// Runs a handler's async work off the receive loop; a failure is logged, never thrown into
    /// the socket thread.
    /// </summary>
    private static void Run(Func<Task> work)
    {
        _ = Task.Run(async () =>
        {
            try { await work(); }
            catch (Exception ex) { DebugLog.Error("Host", "Handling a message failed", ex); }
        });
    }

    public void Dispose()
    {
        _hosting = false;
        _hostingCts?.Cancel();
        _sessionCts?.Cancel();
        _router.StopRouting();
        _capture.Dispose();
        _webSocket?.Dispose();
    }
}
