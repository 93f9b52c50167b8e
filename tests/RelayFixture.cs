using System.Net;
using System.Net.Sockets;
using ObviRo.Networking;
using ObviRo.Protocol;
using ObviRo.Relay;

namespace ObviRo.Tests;

/// <summary>
/// The relay stand-in on a free loopback port, for one test: <c>using var relay = new RelayFixture();</c>.
/// </summary>
public sealed class RelayFixture : IDisposable
{
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);

    private readonly RelayServer _server;

    /// <summary>The relay's address, ws://127.0.0.1:PORT.</summary>
    public string Url { get; }

    /// <param name="url">The address to listen on; a free loopback port when none is given.</param>
    public RelayFixture(string? url = null)
    {
        Url = url ?? $"ws://127.0.0.1:{FreePort()}";
        _server = new RelayServer(Url);
        _server.Start();
    }

    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>
    /// Connects both sockets, registers the host and pairs the viewer with it; returns the host's ID.
    /// </summary>
    public static async Task<string> PairAsync(WebSocketManager host, WebSocketManager viewer)
    {
        var registered = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        var paired = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        void Watch(string json)
        {
            var type = ProtocolEncoder.DecodeType(json);
            if (type == "registered") registered.TrySetResult(ProtocolEncoder.Decode<RegisteredMessage>(json)!.Id);
            if (type == "viewer_connected") paired.TrySetResult();
        }
        host.OnTextMessage += Watch;
        await host.ConnectAsync();
        await host.SendTextAsync(ProtocolEncoder.Encode(new RegisterMessage()));
        var id = await registered.Task.WaitAsync(Timeout);
        await viewer.ConnectAsync();
        await viewer.SendTextAsync(ProtocolEncoder.Encode(new ConnectMessage { TargetId = id }));
        await paired.Task.WaitAsync(Timeout);
        host.OnTextMessage -= Watch;
        return id;
    }

    public void Dispose() => _server.Dispose();
}
