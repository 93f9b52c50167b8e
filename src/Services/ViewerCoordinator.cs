using System.Collections.Generic;
using System;
using System.Threading;
using System.Threading.Tasks;
using ObviRo.Helpers;
using ObviRo.Networking;
using ObviRo.Playback;
using ObviRo.Protocol;

namespace ObviRo.Services;

/// <summary>
/// H.264 viewer service.
/// Receives video frames, monitor lists, and reports latency.
/// </summary>
public class ViewerCoordinator : IDisposable
{
    /// <summary>
    /// Every outgoing message and every incoming frame goes through this single socket; the router
    /// and the decoder both hang off it.
    /// </summary>
    private readonly WebSocketManager _webSocket;
    private MessageRouter _messageRouter = new();
    private H264Decoder? _decoder;
    private CancellationTokenSource? _sessionCts;
    private Task? _pingTask;
    /// <summary>
    /// Held only until the first challenge arrives, then cleared so a repeated challenge gets no
    /// second answer.
    /// </summary>
    private string? _pendingPassword;

    public bool IsConnected { get; private set; }

    /// <param name="relayUrl">The relay's address, AppSettings.RelayUrl.</param>
    public ViewerCoordinator(string relayUrl) { _webSocket = new(relayUrl); }

    // Events
    public event Action? OnConnected;
    public event Action<string>? OnDisconnected;
    public event Action<string>? OnError;
    public event Action<byte[], int, int>? OnVideoFrame; // bgra, width, height
    public event Action<ScreenInfoMessage>? OnScreenInfo;
    public event Action<List<MonitorDto>>? OnMonitorList;
    public event Action<SystemInfoMessage>? OnSystemInfo;
    public event Action<double>? OnLatencyUpdated; // ping roundtrip in ms
    public event Action<ChatMessageDto>? OnChatReceived;

    /// <summary>
    /// Connect to a remote host by ID
    /// </summary>
    public async Task ConnectAsync(string targetId, string password, string? licensee = null)
    {
        // A fresh token source per session; the ping loop started on connect reads this one, so it
        // must exist before any handler can fire.
        _sessionCts = new CancellationTokenSource();
        _pendingPassword = password;

        DebugLog.Log("Viewer", $"Connecting to {targetId}...");

        try
        {
            // Handlers are attached before the socket opens so a challenge arriving right after
            // the connect message is not missed.
            SetupMessageHandlers();
            await _webSocket.ConnectAsync(_sessionCts.Token);

            var connect = new ConnectMessage
            {
                TargetId = targetId.Replace("-", "").Replace(" ", ""),
                Licensee = !string.IsNullOrEmpty(licensee) ? licensee : null
            };
            await _webSocket.SendTextAsync(ProtocolEncoder.Encode(connect), _sessionCts.Token);

            // Initialize H264 decoder
            _decoder = new H264Decoder();
            // The decoder is created only after the connect message is sent, so binary frames that
            // arrive before this point have no decoder and are dropped by the null check in
            // HandleBinaryMessage.
            _decoder.OnDecodedFrame += (bgra, w, h) => OnVideoFrame?.Invoke(bgra, w, h);

            // Send binary messages (video frames) through to decoder
            _webSocket.OnBinaryMessage += HandleBinaryMessage;

            DebugLog.Log("Viewer", "Connect message sent, waiting for challenge...");
        }
        catch (Exception ex)
        {
            DebugLog.Error("Viewer", "Connection failed", ex);
            // Failures are reported through OnError rather than thrown, so callers awaiting this
            // task never see the exception.
            OnError?.Invoke($"Verbindingsfout: {ex.Message}");
        }
    }

    /// <summary>
    /// Disconnect from the remote host
    /// </summary>
    public async Task DisconnectAsync()
    {
        // Cancelling first stops the ping loop before the socket is torn down.
        _sessionCts?.Cancel();
        // Unhooked before the decoder is disposed so no frame reaches a disposed decoder through
        // this handler.
        _webSocket.OnBinaryMessage -= HandleBinaryMessage;

        if (_webSocket.IsConnected)
        {
            try
            {
                var msg = new DisconnectMessage();
                // Best effort only: a send failure here must not stop the rest of the teardown.
                await _webSocket.SendTextAsync(ProtocolEncoder.Encode(msg));
            }
            catch { }
        }

        _messageRouter.StopRouting();
        await _webSocket.DisconnectAsync();
        _decoder?.Dispose();
        _decoder = null;
        IsConnected = false;

        DebugLog.Log("Viewer", "Disconnected");
    }

    /// <summary>
    /// Send a chat message to the host
    /// </summary>
    public async Task SendChatAsync(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        var msg = new ChatMessageDto
        {
            Sender = "viewer",
            Text = text.Trim(),
            Timestamp = (ulong)DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };
        await _webSocket.SendTextAsync(ProtocolEncoder.Encode(msg));
    }

    /// <summary>
    /// Send quality setting to host
    /// </summary>
    public async Task SendQualitySettingAsync(string level)
    {
        var msg = new QualitySettingMessage { Level = level };
        // Type is set here rather than in the constructor, so this message only carries its type
        // when sent through this method.
        msg.Type = "quality_setting";
        await _webSocket.SendTextAsync(ProtocolEncoder.Encode(msg));
    }

    /// <summary>
    /// Request monitor switch
    /// </summary>
    public async Task SelectMonitorAsync(int monitorId)
    {
        var msg = new SelectMonitorMessage { MonitorId = monitorId };
        msg.Type = "select_monitor";
        await _webSocket.SendTextAsync(ProtocolEncoder.Encode(msg));
    }

    /// <summary>
    /// Request a keyframe from the host
    /// </summary>
    public async Task RequestKeyframeAsync()
    {
        var msg = new RequestKeyframeMessage();
        await _webSocket.SendTextAsync(ProtocolEncoder.Encode(msg));
    }

    /// <summary>
    /// Send a mouse event to the host
    /// </summary>
    public async Task SendMouseEventAsync(MouseEventMessage evt)
    {
        // The type is forced on the caller's object, so events built anywhere are tagged
        // correctly.
        evt.Type = "mouse";
        await _webSocket.SendTextAsync(ProtocolEncoder.Encode(evt));
    }

    /// <summary>
    /// Send a keyboard event to the host
    /// </summary>
    public async Task SendKeyEventAsync(KeyEventMessage evt)
    {
        evt.Type = "key";
        await _webSocket.SendTextAsync(ProtocolEncoder.Encode(evt));
    }

    public async Task SendDrawAsync(DrawMessage msg)
    {
        await _webSocket.SendTextAsync(ProtocolEncoder.Encode(msg));
    }

    public async Task SendDrawClearAsync()
    {
        await _webSocket.SendTextAsync(ProtocolEncoder.Encode(new DrawClearMessage()));
    }

    public async Task SendSpotlightAsync(SpotlightMessage msg)
    {
        await _webSocket.SendTextAsync(ProtocolEncoder.Encode(msg));
    }

    /// <summary>
    /// Frames that arrive while no decoder exists (before connect or after disconnect) are ignored.
    /// </summary>
    private void HandleBinaryMessage(byte[] data)
    {
        _decoder?.DecodeFrame(data);
    }

    private void SetupMessageHandlers()
    {
        // A fresh router per connection, so the handlers below are attached once per session.
        _messageRouter = new MessageRouter();
        _messageRouter.StartRouting(_webSocket);

        _messageRouter.OnChallenge += async nonce =>
        {
            if (_pendingPassword != null)
            {
                // The password itself never goes on the wire; only the value derived from it and
                // the host's nonce is sent.
                var response = CryptoHelper.ChallengeResponse(_pendingPassword, nonce);
                var msg = new ChallengeResponseMessage { Response = response };
                await _webSocket.SendTextAsync(ProtocolEncoder.Encode(msg));
                // Cleared only after a successful send; if the send throws, the password stays set
                // for a later challenge.
                _pendingPassword = null;
                DebugLog.Log("Viewer", "Challenge response sent");
            }
        };

        _messageRouter.OnConnected += hostLicensee =>
        {
            IsConnected = true;
            DebugLog.Log("Viewer", $"Connected to host! ({hostLicensee ?? "anonymous"})");
            OnConnected?.Invoke();
            // The ping loop starts only once the host accepts, since latency before then has no
            // meaning.
            _pingTask = Task.Run(() => PingLoopAsync(_sessionCts!.Token));
        };

        _messageRouter.OnHostDisconnected += () =>
        {
            IsConnected = false;
            OnDisconnected?.Invoke("De host heeft de verbinding verbroken.");
        };

        _messageRouter.OnScreenInfo += msg =>
        {
            DebugLog.Log("Viewer", $"Screen info: {msg.Width}x{msg.Height}");
            OnScreenInfo?.Invoke(msg);
        };

        _messageRouter.OnMonitorList += monitors =>
        {
            DebugLog.Log("Viewer", $"Monitor list: {monitors.Count} monitors");
            OnMonitorList?.Invoke(monitors);
        };

        _messageRouter.OnSystemInfo += info =>
        {
            DebugLog.Log("Viewer", $"System info: {info.DeviceName}, CPU {info.CpuUsagePercent:F0}%");
            OnSystemInfo?.Invoke(info);
        };

        _messageRouter.OnPong += pong =>
        {
            // The pong echoes the ping's send time, so this is a round trip on the local clock,
            // for example sent at 1000 and received at 1042 gives 42 ms.
            var latencyMs = (ulong)(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - (long)pong.Timestamp);
            OnLatencyUpdated?.Invoke(latencyMs);
        };

        _messageRouter.OnChatMessage += msg =>
        {
            OnChatReceived?.Invoke(msg);
        };

        _messageRouter.OnError += message =>
        {
            DebugLog.Error("Viewer", $"Error from server: {message}");
            OnError?.Invoke(message);
        };

        _messageRouter.OnDisconnect += () =>
        {
            // Guarded so a socket drop after the host already disconnected does not raise a second
            // disconnect event.
            if (IsConnected)
            {
                IsConnected = false;
                OnDisconnected?.Invoke("Verbinding verloren.");
            }
        };
    }

    private async Task PingLoopAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // The delay comes first, so the first ping goes out 5 seconds after connecting,
                // not at once.
                await Task.Delay(5000, ct);
                // Stops quietly when the socket is gone instead of waiting for a send to fail.
                if (!_webSocket.IsConnected) break;
                var ping = new PingMessage
                {
                    Type = "ping",
                    Timestamp = (ulong)DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                };
                await _webSocket.SendTextAsync(ProtocolEncoder.Encode(ping), ct);
            }
        }
        catch (OperationCanceledException) { }
    }

    public void Dispose()
    {
        _sessionCts?.Cancel();
        _decoder?.Dispose();
        _webSocket.Dispose();
    }
}
