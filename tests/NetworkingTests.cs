using ObviRo.Networking;
using ObviRo.Protocol;
using ObviRo.Services;

namespace ObviRo.Tests;

public class NetworkingTests
{
    private static readonly TimeSpan Timeout = RelayFixture.Timeout;

    [Fact]
    public async Task LargeMessagesCrossTheRelayWholeAndOnce()
    {
        using var relay = new RelayFixture();
        using var host = new WebSocketManager(relay.Url);
        using var viewer = new WebSocketManager(relay.Url);
        var hostRouter = new MessageRouter();
        hostRouter.StartRouting(host);
        await RelayFixture.PairAsync(host, viewer);

        var chatsDone = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var framesDone = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var chats = new List<string>();
        var frames = new List<byte[]>();
        hostRouter.OnChatMessage += chat => { chats.Add(chat.Text); if (chat.Text == "einde") chatsDone.TrySetResult(); };
        viewer.OnBinaryMessage += data => { frames.Add(data); if (data.Length == 1) framesDone.TrySetResult(); };

        // Both are far larger than one relay frame, so each reaches its receiver in several pieces;
        // a small message after each marks the end, so pieces or repeats would show in the lists.
        var text = string.Concat(Enumerable.Range(0, 20_000).Select(i => $"regel{i:D5}"));
        var frame = Enumerable.Range(0, 600_000).Select(i => (byte)(i * 7 + i / 251)).ToArray();
        await viewer.SendTextAsync(ProtocolEncoder.Encode(new ChatMessageDto { Sender = "viewer", Text = text }));
        await viewer.SendTextAsync(ProtocolEncoder.Encode(new ChatMessageDto { Sender = "viewer", Text = "einde" }));
        await host.SendBinaryAsync(frame);
        await host.SendBinaryAsync([1]);
        await Task.WhenAll(chatsDone.Task, framesDone.Task).WaitAsync(Timeout);

        Assert.Equal([text, "einde"], chats);
        Assert.Equal([frame, [1]], frames);
    }

    [Fact]
    public async Task ConnectingToAnIdNoHostHoldsRaisesOnErrorAndNeverOnConnected()
    {
        using var relay = new RelayFixture();
        using var coordinator = new ViewerCoordinator(relay.Url);
        var connected = false;
        var refused = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        coordinator.OnConnected += () => connected = true;
        // This machine has no FFmpeg, so the decoder made after the connect message fails with a
        // local "Verbindingsfout"; the error awaited here is the relay's refusal.
        coordinator.OnError += message =>
        {
            if (!message.StartsWith("Verbindingsfout")) refused.TrySetResult(message);
        };

        await coordinator.ConnectAsync("123 456 789", "wachtwoord");

        Assert.False(string.IsNullOrEmpty(await refused.Task.WaitAsync(Timeout)));
        Assert.False(connected);
    }
}
