/*
 * Checks the JSON protocol in two parts: ProtocolEncoder's type field and null handling, then
 * every message kind sent through a RelayFixture between two WebSocketManagers, each read by its
 * own MessageRouter. Every handler appends one line to a shared queue. A final sentinel message on
 * each side completes a task instead of being logged, so the assertion compares the complete
 * ordered event log. All host-bound messages are handled before any viewer-bound one is sent,
 * which fixes the order of the two halves.
 */
using System.Collections.Concurrent;
using ObviRo.Networking;
using ObviRo.Protocol;

namespace ObviRo.Tests;

public class ProtocolTests
{
    [Fact]
    public void MessagesCarryTheirTypeAndLeaveNullsOut()
    {
        var connect = ProtocolEncoder.Encode(new ConnectMessage { TargetId = "123456789" });
        Assert.Equal("connect", ProtocolEncoder.DecodeType(connect));
        // Null properties are omitted from the JSON, so an unset licensee leaves no key at all.
        Assert.DoesNotContain("licensee", connect);

        // A message whose constructor leaves Type unset encodes without a type key.
        Assert.Equal("{\"level\":\"high\"}", ProtocolEncoder.Encode(new QualitySettingMessage { Level = "high" }));

        // Default instances of these types already carry their type name.
        Assert.Equal("disconnect", ProtocolEncoder.DecodeType(ProtocolEncoder.Encode(new DisconnectMessage())));
        Assert.Equal("chat", ProtocolEncoder.DecodeType(ProtocolEncoder.Encode(new ChatMessageDto())));
        Assert.Equal("spotlight", ProtocolEncoder.DecodeType(ProtocolEncoder.Encode(new SpotlightMessage())));
        Assert.Equal("mouse", ProtocolEncoder.DecodeType(ProtocolEncoder.Encode(new MouseEventMessage())));
        Assert.Equal("key", ProtocolEncoder.DecodeType(ProtocolEncoder.Encode(new KeyEventMessage())));
    }

    /// <summary>
    /// Each kind of message the host and the viewer read, sent through the relay, raises its own
    /// event with its fields; bad JSON and unknown types raise nothing.
    /// </summary>
    [Fact]
    public async Task RoutersRaiseTheEventOfEachKind()
    {
        using var relay = new RelayFixture();
        using var host = new WebSocketManager(relay.Url);
        using var viewer = new WebSocketManager(relay.Url);
        var hostRouter = new MessageRouter();
        var viewerRouter = new MessageRouter();
        // A concurrent queue because router events may be raised on the receive threads.
        var seen = new ConcurrentQueue<string>();
        var hostDone = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var viewerDone = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        // Handlers are attached before routing starts, so registered and viewer_connected, which
        // arrive during PairAsync, are caught.
        hostRouter.OnRegistered += id => seen.Enqueue("registered");
        // An absent licensee interpolates as an empty string, hence the trailing space in the
        // expected line.
        hostRouter.OnViewerConnected += licensee => seen.Enqueue($"viewer_connected {licensee}");
        hostRouter.OnMouseEvent += m => seen.Enqueue($"mouse {m.X} {m.Y} {m.Action} {m.Button}");
        hostRouter.OnKeyEvent += k => seen.Enqueue($"key {k.KeyCode} {k.Action}");
        hostRouter.OnRequestKeyframe += () => seen.Enqueue("request_keyframe");
        hostRouter.OnQualitySetting += level => seen.Enqueue($"quality {level}");
        hostRouter.OnClipboard += (content, clipId) => seen.Enqueue($"clipboard {content} {clipId}");
        hostRouter.OnSelectMonitor += monitor => seen.Enqueue($"select_monitor {monitor}");
        hostRouter.OnDraw += d => seen.Enqueue($"draw {d.StrokeId} {d.Points[0].X} {d.Ended}");
        hostRouter.OnDrawClear += () => seen.Enqueue("draw_clear");
        hostRouter.OnSpotlight += s => seen.Enqueue($"spotlight {s.X} {s.Active}");
        hostRouter.OnPing += p => seen.Enqueue($"ping {p.Timestamp}");
        hostRouter.OnChallengeResponse += response => seen.Enqueue($"challenge_response {response}");
        hostRouter.OnFileOffer += f => seen.Enqueue($"file_offer {f.TransferId}");
        hostRouter.OnFileCancel += f => seen.Enqueue($"file_cancel {f.TransferId}");
        // The chat sentinel completes hostDone instead of being logged, marking the end of the
        // host-bound run.
        hostRouter.OnChatMessage += c => { if (c.Text == "einde") hostDone.TrySetResult(); else seen.Enqueue($"chat {c.Text}"); };
        viewerRouter.OnChallenge += nonce => seen.Enqueue($"challenge {nonce}");
        viewerRouter.OnConnected += licensee => seen.Enqueue($"connected {licensee}");
        viewerRouter.OnScreenInfo += s => seen.Enqueue($"screen_info {s.Width}x{s.Height}");
        viewerRouter.OnMonitorList += list => seen.Enqueue($"monitor_list {list[0].Id} {list[0].Name}");
        viewerRouter.OnSystemInfo += s => seen.Enqueue($"system_info {s.DeviceName}");
        viewerRouter.OnPong += p => seen.Enqueue($"pong {p.Timestamp}");
        // The error sentinel ends the viewer-bound run in the same way.
        viewerRouter.OnError += e => { if (e == "einde") viewerDone.TrySetResult(); else seen.Enqueue($"error {e}"); };
        hostRouter.StartRouting(host);
        viewerRouter.StartRouting(viewer);
        // The routers were started on managers that were not yet connected; PairAsync connects
        // them, and the first log lines prove the routers saw that traffic.
        await RelayFixture.PairAsync(host, viewer);

        // Classes that leave Type unset get it here by hand, as with quality_setting and ping. The
        // first three entries are not JSON, an unknown type and a mouse message with a non-numeric
        // x; each must raise nothing and must not stop the router, since later events are still
        // expected.
        string[] toHost =
        {
            "geen json", "{\"type\":\"onbekend\"}", "{\"type\":\"mouse\",\"x\":\"geen getal\"}",
            ProtocolEncoder.Encode(new MouseEventMessage { X = 0.5, Y = 0.25, Action = "down", Button = 1 }),
            ProtocolEncoder.Encode(new KeyEventMessage { KeyCode = 65, Action = "up" }),
            ProtocolEncoder.Encode(new RequestKeyframeMessage()),
            ProtocolEncoder.Encode(new QualitySettingMessage { Type = "quality_setting", Level = "low" }),
            ProtocolEncoder.Encode(new ClipboardMessage { Content = "tekst", ClipId = "c1" }),
            ProtocolEncoder.Encode(new SelectMonitorMessage { Type = "select_monitor", MonitorId = 1 }),
            ProtocolEncoder.Encode(new DrawMessage { StrokeId = "s1", Points = { new DrawPoint { X = 0.1, Y = 0.2 } } }),
            ProtocolEncoder.Encode(new DrawClearMessage()),
            ProtocolEncoder.Encode(new SpotlightMessage { X = 0.3, Active = true }),
            ProtocolEncoder.Encode(new PingMessage { Type = "ping", Timestamp = 42 }),
            ProtocolEncoder.Encode(new ChallengeResponseMessage { Response = "abc" }),
            ProtocolEncoder.Encode(new FileOfferMessage { TransferId = "t1" }),
            ProtocolEncoder.Encode(new FileCancelMessage { TransferId = "t1" }),
            ProtocolEncoder.Encode(new ChatMessageDto { Text = "hoi" }),
            ProtocolEncoder.Encode(new ChatMessageDto { Text = "einde" })
        };
        // Sent one by one in order; the ordered assertion depends on the relay and the router
        // keeping that order.
        foreach (var json in toHost) await viewer.SendTextAsync(json);
        // hostDone completes on the last chat, so every earlier host-bound message has been
        // handled by then.
        await hostDone.Task.WaitAsync(RelayFixture.Timeout);

        string[] toViewer =
        {
            ProtocolEncoder.Encode(new ChallengeMessage { Type = "challenge", Nonce = "n1" }),
            ProtocolEncoder.Encode(new ConnectedMessage { Licensee = "Jansen BV" }),
            ProtocolEncoder.Encode(new ScreenInfoMessage { Width = 1920, Height = 1080 }),
            ProtocolEncoder.Encode(new MonitorListMessage { Monitors = { new MonitorDto { Id = 1, Name = "Scherm 2" } } }),
            ProtocolEncoder.Encode(new SystemInfoMessage { DeviceName = "pc" }),
            ProtocolEncoder.Encode(new PongMessage { Timestamp = 42 }),
            ProtocolEncoder.Encode(new ErrorMessage { Type = "error", Message = "fout" }),
            ProtocolEncoder.Encode(new ErrorMessage { Type = "error", Message = "einde" })
        };
        // Starts only after the host half has finished, so the viewer's lines follow the host's in
        // the log.
        foreach (var json in toViewer) await host.SendTextAsync(json);
        await viewerDone.Task.WaitAsync(RelayFixture.Timeout);

        // Twenty-three lines: the three bad messages and both sentinels add nothing.
        Assert.Equal(new[]
        {
            "registered", "viewer_connected ",
            "mouse 0.5 0.25 down 1", "key 65 up", "request_keyframe", "quality low", "clipboard tekst c1",
            "select_monitor 1", "draw s1 0.1 False", "draw_clear", "spotlight 0.3 True", "ping 42",
            "challenge_response abc", "file_offer t1", "file_cancel t1", "chat hoi",
            "challenge n1", "connected Jansen BV", "screen_info 1920x1080", "monitor_list 1 Scherm 2",
            "system_info pc", "pong 42", "error fout"
        }, seen);
    }
}
