/*
 * Turns each JSON text message from a WebSocketManager into one typed event. The "type" field is
 * decoded first, then the whole message is decoded into the matching protocol class, and either
 * that object or a few of its fields go to subscribers. StartRouting attaches to the manager's
 * text and disconnect events and StopRouting detaches, so events are raised only between those two
 * calls. Host-side, viewer-side and file-transfer messages all pass through one switch, so one
 * router serves either role. A type with no case is ignored and raises no event.
 */
using System.Collections.Generic;
using ObviRo.Helpers;
using ObviRo.Protocol;

namespace ObviRo.Networking;

/// <summary>
/// Routes incoming WebSocket messages to typed events.
/// </summary>
public class MessageRouter
{
    /// <summary>
    /// The manager attached by the latest StartRouting; StopRouting detaches only from this one and
    /// then clears it.
    /// </summary>
    private WebSocketManager? _ws;

    // -- events: server -> app --
    public event Action<string>? OnRegistered;        // device_id
    /// <summary>
    /// Raised with a null licensee when the message decodes to null, because this case, unlike
    /// most, does not drop an undecoded message.
    /// </summary>
    public event Action<string?>? OnViewerConnected;
    public event Action? OnViewerDisconnected;
    public event Action<MouseEventMessage>? OnMouseEvent;
    public event Action<KeyEventMessage>? OnKeyEvent;
    public event Action? OnRequestKeyframe;
    public event Action<string>? OnQualitySetting;
    public event Action<ChatMessageDto>? OnChatMessage;
    /// <summary>
    /// Arguments are the clipboard content followed by its clip id, in that order.
    /// </summary>
    public event Action<string, string>? OnClipboard;
    public event Action<int>? OnSelectMonitor;
    public event Action<DrawMessage>? OnDraw;
    public event Action? OnDrawClear;
    public event Action<SpotlightMessage>? OnSpotlight;
    public event Action<PingMessage>? OnPing;
    public event Action<string>? OnChallengeResponse; // response
    public event Action<string>? OnError;

    // -- file events --
    public event Action<FileOfferMessage>? OnFileOffer;
    public event Action<FileAcceptMessage>? OnFileAccept;
    public event Action<FileRejectMessage>? OnFileReject;
    public event Action<FileChunkMessage>? OnFileChunk;
    public event Action<FileAckMessage>? OnFileAck;
    public event Action<FileCompleteMessage>? OnFileComplete;
    public event Action<FileCancelMessage>? OnFileCancel;

    // client-side events (viewer)
    public event Action<string>? OnChallenge;         // nonce
    /// <summary>
    /// Like OnViewerConnected, this is raised even when decoding fails, and then carries null.
    /// </summary>
    public event Action<string?>? OnConnected;         // licensee
    public event Action? OnHostDisconnected;
    public event Action<ScreenInfoMessage>? OnScreenInfo;
    public event Action<List<MonitorDto>>? OnMonitorList;
    public event Action<SystemInfoMessage>? OnSystemInfo;
    public event Action<PongMessage>? OnPong;
    /// <summary>
    /// Raised with no arguments on every exit of the manager's receive loop, including a normal
    /// close or a requested cancel.
    /// </summary>
    public event Action? OnDisconnect;

    /// <summary>
    /// Handlers then run inside the manager's receive loop, which raises its events one message at
    /// a time, so a subscriber that blocks delays the next message.
    /// </summary>
    public void StartRouting(WebSocketManager ws)
    {
        _ws = ws;
        _ws.OnTextMessage += HandleTextMessage;
        _ws.OnDisconnected += HandleDisconnect;
    }

    /// <summary>
    /// After this, messages and disconnects from that manager raise nothing here, including the
    /// disconnect its DisconnectAsync causes if it is called afterwards.
    /// </summary>
    public void StopRouting()
    {
        if (_ws != null)
        {
            _ws.OnTextMessage -= HandleTextMessage;
            _ws.OnDisconnected -= HandleDisconnect;
        }
        _ws = null;
    }

    /// <summary>
    /// The exception, or null for a normal close, is dropped, so subscribers can't tell a failure
    /// from a requested disconnect.
    /// </summary>
    private void HandleDisconnect(Exception? ex)
    {
        OnDisconnect?.Invoke();
    }

    /// <summary>
    /// Each message is decoded twice: once for its type and once into the class that type selects.
    /// </summary>
    private void HandleTextMessage(string json)
    {
        try
        {
            // A message whose type can't be read returns here without any event.
            var type = ProtocolEncoder.DecodeType(json);
            if (type == null) return;

            // Type strings must match exactly, since a string switch compares them case by case
            // and character by character.
            switch (type)
            {
                case "registered":
                    // Most cases drop a message that decodes to null rather than raise an event
                    // with missing data.
                    var reg = ProtocolEncoder.Decode<RegisteredMessage>(json);
                    if (reg != null) OnRegistered?.Invoke(reg.Id);
                    break;
                case "viewer_connected":
                    var vc = ProtocolEncoder.Decode<ViewerConnectedMessage>(json);
                    OnViewerConnected?.Invoke(vc?.Licensee);
                    break;
                case "viewer_disconnected":
                    OnViewerDisconnected?.Invoke();
                    break;
                case "mouse":
                    var mouse = ProtocolEncoder.Decode<MouseEventMessage>(json);
                    if (mouse != null) OnMouseEvent?.Invoke(mouse);
                    break;
                case "key":
                    var key = ProtocolEncoder.Decode<KeyEventMessage>(json);
                    if (key != null) OnKeyEvent?.Invoke(key);
                    break;
                case "request_keyframe":
                    OnRequestKeyframe?.Invoke();
                    break;
                case "quality_setting":
                    var qs = ProtocolEncoder.Decode<QualitySettingMessage>(json);
                    // Only the level string is passed on, not the decoded message.
                    if (qs != null) OnQualitySetting?.Invoke(qs.Level);
                    break;
                case "chat":
                    var chat = ProtocolEncoder.Decode<ChatMessageDto>(json);
                    if (chat != null) OnChatMessage?.Invoke(chat);
                    break;
                case "clipboard":
                    var clip = ProtocolEncoder.Decode<ClipboardMessage>(json);
                    if (clip != null) OnClipboard?.Invoke(clip.Content, clip.ClipId);
                    break;
                case "select_monitor":
                    var sm = ProtocolEncoder.Decode<SelectMonitorMessage>(json);
                    if (sm != null) OnSelectMonitor?.Invoke(sm.MonitorId);
                    break;
                case "draw":
                    var draw = ProtocolEncoder.Decode<DrawMessage>(json);
                    if (draw != null) OnDraw?.Invoke(draw);
                    break;
                case "draw_clear":
                    OnDrawClear?.Invoke();
                    break;
                case "spotlight":
                    var spot = ProtocolEncoder.Decode<SpotlightMessage>(json);
                    if (spot != null) OnSpotlight?.Invoke(spot);
                    break;
                case "ping":
                    var ping = ProtocolEncoder.Decode<PingMessage>(json);
                    if (ping != null) OnPing?.Invoke(ping);
                    break;
                case "challenge_response":
                    var cr = ProtocolEncoder.Decode<ChallengeResponseMessage>(json);
                    // Only the response string is forwarded; no other field of the message reaches
                    // the handler.
                    if (cr != null) OnChallengeResponse?.Invoke(cr.Response);
                    break;
                case "pong":
                    var pong = ProtocolEncoder.Decode<PongMessage>(json);
                    if (pong != null) OnPong?.Invoke(pong);
                    break;

                // client-side
                case "challenge":
                    var ch = ProtocolEncoder.Decode<ChallengeMessage>(json);
                    // Only the nonce reaches the handler.
                    if (ch != null) OnChallenge?.Invoke(ch.Nonce);
                    break;
                case "connected":
                    var conn = ProtocolEncoder.Decode<ConnectedMessage>(json);
                    OnConnected?.Invoke(conn?.Licensee);
                    break;
                case "host_disconnected":
                    OnHostDisconnected?.Invoke();
                    break;
                case "screen_info":
                    var si = ProtocolEncoder.Decode<ScreenInfoMessage>(json);
                    if (si != null) OnScreenInfo?.Invoke(si);
                    break;
                case "monitor_list":
                    var ml = ProtocolEncoder.Decode<MonitorListMessage>(json);
                    // Subscribers receive the monitor list itself, not the message that wraps it.
                    if (ml != null) OnMonitorList?.Invoke(ml.Monitors);
                    break;
                case "system_info":
                    var sinfo = ProtocolEncoder.Decode<SystemInfoMessage>(json);
                    if (sinfo != null) OnSystemInfo?.Invoke(sinfo);
                    break;

                // file messages
                case "file_offer":
                    // File messages are passed on as whole decoded objects, unlike the cases above
                    // that forward single fields.
                    var fo = ProtocolEncoder.Decode<FileOfferMessage>(json);
                    if (fo != null) OnFileOffer?.Invoke(fo);
                    break;
                case "file_accept":
                    var fa = ProtocolEncoder.Decode<FileAcceptMessage>(json);
                    if (fa != null) OnFileAccept?.Invoke(fa);
                    break;
                case "file_reject":
                    var fr = ProtocolEncoder.Decode<FileRejectMessage>(json);
                    if (fr != null) OnFileReject?.Invoke(fr);
                    break;
                case "file_chunk":
                    var fc = ProtocolEncoder.Decode<FileChunkMessage>(json);
                    if (fc != null) OnFileChunk?.Invoke(fc);
                    break;
                case "file_ack":
                    var fack = ProtocolEncoder.Decode<FileAckMessage>(json);
                    if (fack != null) OnFileAck?.Invoke(fack);
                    break;
                case "file_complete":
                    var fcomp = ProtocolEncoder.Decode<FileCompleteMessage>(json);
                    if (fcomp != null) OnFileComplete?.Invoke(fcomp);
                    break;
                case "file_cancel":
                    var fcancel = ProtocolEncoder.Decode<FileCancelMessage>(json);
                    if (fcancel != null) OnFileCancel?.Invoke(fcancel);
                    break;

                case "error":
                    var err = ProtocolEncoder.Decode<ErrorMessage>(json);
                    // Only the error text is raised; it goes to OnError and is separate from the
                    // logging in the catch below.
                    if (err != null) OnError?.Invoke(err.Message);
                    break;
            }
        }
        catch (Exception ex)
        {
            // A message that can't be read, or a handler that fails, is logged and the next one is
            // routed.
            DebugLog.Error("Router", "Handling a message failed", ex);
        }
    }
}
