/*
 * Runs a real AppCoordinator host and ViewerCoordinator viewers through a RelayFixture on
 * loopback, covering ID assignment, the password check, chat and ping traffic, reconnecting
 * viewers and re-registration after the relay restarts. Each test starts its own relay, then calls
 * StartHostAsync, which begins hosting with one shared password and waits for the first ID. The
 * nested Host records every status change. It also completes one-shot tasks on the first ID and
 * the first Connected status, so tests await events within the shared timeout instead of polling.
 */
using System.Collections.Concurrent;
using ObviRo.Models;
using ObviRo.Protocol;
using ObviRo.Services;

namespace ObviRo.Tests;

/// <summary>
/// Host and viewer through the relay stand-in. Capture can't start here, so the host's session
/// ends at the capture error that follows its acceptance of the viewer.
/// </summary>
public class HostSessionTests
{
    private static readonly TimeSpan Wait = RelayFixture.Timeout;

    /// <summary>
    /// Handlers are attached in the constructor, before StartHostingAsync is ever called, so the
    /// first ID and status events cannot be missed; disposing a Host disposes its coordinator.
    /// </summary>
    private sealed class Host : IDisposable
    {
        public readonly AppCoordinator Coordinator = new();
        /// <summary>
        /// Keeps every status in arrival order; a concurrent queue because the coordinator may
        /// raise events on threads other than the test's.
        /// </summary>
        public readonly ConcurrentQueue<ConnectionStatus> Statuses = new();
        public readonly TaskCompletionSource<string> Id = new();
        public readonly TaskCompletionSource<bool> Connected = new();

        public Host()
        {
            // TrySetResult keeps only the first ID, so a later OnIdAssigned leaves this task
            // unchanged, which is why the re-registration test adds its own handler.
            Coordinator.OnIdAssigned += id => Id.TrySetResult(id);
            Coordinator.OnStatusChanged += (status, _) =>
            {
                Statuses.Enqueue(status);
                if (status == ConnectionStatus.Connected) Connected.TrySetResult(true);
            };
        }

        public void Dispose() => Coordinator.Dispose();
    }

    /// <summary>
    /// The settings only point the coordinator at this relay. With customId null, the first test
    /// shows that a nine-digit ID comes back.
    /// </summary>
    private static async Task<(Host host, string id)> StartHostAsync(RelayFixture relay, string? customId = null)
    {
        var host = new Host();
        await host.Coordinator.StartHostingAsync("geheim", customId, new AppSettings { RelayUrl = relay.Url });
        return (host, await host.Id.Task.WaitAsync(Wait));
    }

    [Fact]
    public async Task RightPasswordConnectsAndChatAndPingsFlowBothWays()
    {
        using var relay = new RelayFixture();
        var (host, id) = await StartHostAsync(relay);
        // Declared after the relay, so the host is disposed before the relay shuts down.
        using var _ = host;
        Assert.Matches("^[0-9]{9}$", id);

        using var viewer = new ViewerCoordinator(relay.Url);
        var viewerConnected = new TaskCompletionSource();
        var hostChat = new TaskCompletionSource<ChatMessageDto>();
        var viewerChat = new TaskCompletionSource<ChatMessageDto>();
        var hostLatency = new TaskCompletionSource<double>();
        var viewerLatency = new TaskCompletionSource<double>();
        viewer.OnConnected += () => viewerConnected.TrySetResult();
        viewer.OnChatReceived += msg => viewerChat.TrySetResult(msg);
        viewer.OnLatencyUpdated += ms => viewerLatency.TrySetResult(ms);
        host.Coordinator.OnChatReceived += msg => hostChat.TrySetResult(msg);
        host.Coordinator.OnLatencyUpdated += ms => hostLatency.TrySetResult(ms);

        // Both sides must report connected before chat is sent; otherwise the chat could go out
        // before the pairing is complete.
        await viewer.ConnectAsync(id, "geheim");
        await viewerConnected.Task.WaitAsync(Wait);
        await host.Connected.Task.WaitAsync(Wait);

        await viewer.SendChatAsync(" hallo ");
        // The viewer sent the text with spaces around it and the host's event carries it trimmed.
        Assert.Equal("hallo", (await hostChat.Task.WaitAsync(Wait)).Text);
        await host.Coordinator.SendChatAsync("terug");
        var reply = await viewerChat.Task.WaitAsync(Wait);
        // The viewer sees the host's reply with Sender set to "host".
        Assert.Equal(("host", "terug"), (reply.Sender, reply.Text));

        // The viewer's first ping goes out five seconds after the host accepted it.
        Assert.InRange(await hostLatency.Task.WaitAsync(Wait), 0, 5000);
        Assert.InRange(await viewerLatency.Task.WaitAsync(Wait), 0, 5000);
    }

    /// <summary>
    /// One ViewerCoordinator runs two connect, chat and disconnect rounds. Handlers that fired
    /// twice on the second connect would show up in the final counts.
    /// </summary>
    [Fact]
    public async Task AViewerThatConnectsAgainGetsEachEventOnce()
    {
        using var relay = new RelayFixture();
        var (host, id) = await StartHostAsync(relay);
        using var _ = host;

        using var viewer = new ViewerCoordinator(relay.Url);
        // Semaphores count events, because OnConnected fires once per round and a
        // TaskCompletionSource can complete only once.
        var connects = new SemaphoreSlim(0);
        var chatArrived = new SemaphoreSlim(0);
        var chats = new ConcurrentQueue<string>();
        viewer.OnConnected += () => connects.Release();
        viewer.OnChatReceived += msg => { chats.Enqueue(msg.Text); chatArrived.Release(); };

        foreach (var round in new[] { "ronde 1", "ronde 2" })
        {
            await viewer.ConnectAsync(id, "geheim");
            // WaitAsync returns false on timeout, so Assert.True fails the round when the event
            // never came.
            Assert.True(await connects.WaitAsync(Wait));
            await host.Coordinator.SendChatAsync(round);
            Assert.True(await chatArrived.WaitAsync(Wait));
            await viewer.DisconnectAsync();
            // Gives the relay time to unpair, so the next connect finds the host free.
            await Task.Delay(500);
        }

        // Each round consumed exactly one release, so any count left over means a duplicate
        // OnConnected.
        Assert.Equal(0, connects.CurrentCount);
        Assert.Equal(["ronde 1", "ronde 2"], chats);
    }

    /// <summary>
    /// After the refusal, the half-second pause gives any stray chat time to arrive before the
    /// flags are checked.
    /// </summary>
    [Fact]
    public async Task WrongPasswordIsRefusedAndTheHostIgnoresTheViewer()
    {
        using var relay = new RelayFixture();
        var (host, id) = await StartHostAsync(relay);
        using var _ = host;
        var hostChat = false;
        host.Coordinator.OnChatReceived += _ => hostChat = true;

        using var viewer = new ViewerCoordinator(relay.Url);
        var connected = false;
        var refused = new TaskCompletionSource<string>();
        viewer.OnConnected += () => connected = true;
        // Only the refusal is awaited; other errors pass through unrecorded.
        viewer.OnError += message => { if (message.Contains("wachtwoord")) refused.TrySetResult(message); };

        await viewer.ConnectAsync(id, "fout");
        await refused.Task.WaitAsync(Wait);
        // Both sends must complete without throwing, and the viewer's chat must not raise the
        // host's OnChatReceived.
        await viewer.SendChatAsync("mag niet");
        await host.Coordinator.SendChatAsync("geheim voor de kijker");
        await Task.Delay(500);

        Assert.False(connected);
        Assert.False(hostChat);
        // Statuses holds every status the host reported, so Connected must never have been among
        // them.
        Assert.DoesNotContain(ConnectionStatus.Connected, host.Statuses);
    }

    [Fact]
    public async Task RequestedIdIsKept()
    {
        using var relay = new RelayFixture();
        var (host, id) = await StartHostAsync(relay, "123456789");
        using var _ = host;
        Assert.Equal("123456789", id);
    }

    /// <summary>
    /// The relay is stopped and a new one is started on the same URL. The host has to reconnect by
    /// itself, pass through Connecting and register again under its old ID.
    /// </summary>
    [Fact]
    public async Task AHostThatLosesTheRelayRegistersAgainWithItsId()
    {
        // No using, because the test disposes it partway through; Url remains readable afterwards
        // for the restart.
        var relay = new RelayFixture();
        var (host, id) = await StartHostAsync(relay);
        using var _ = host;
        var again = new TaskCompletionSource<string>();
        // A fresh task, since Host.Id has already completed with the first ID.
        host.Coordinator.OnIdAssigned += newId => again.TrySetResult(newId);

        relay.Dispose();
        using var restarted = new RelayFixture(relay.Url);

        Assert.Equal(id, await again.Task.WaitAsync(Wait));
        Assert.Contains(ConnectionStatus.Connecting, host.Statuses);
    }
}
