// Stand-in for ObviRo's relay server and licence server. It pairs a host and a viewer by the host's
// ID, forwards their messages, and refuses every licence key (it never makes or accepts one).
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace ObviRo.Relay;

/// <summary>
/// Relay on HttpListener WebSockets: JSON text messages with a "type" field, binary messages
/// forwarded as they are.
/// </summary>
public sealed class RelayServer : IDisposable
{
    /// <summary>One socket; HostId is set once it registered, Partner while it is paired.</summary>
    private sealed class Peer(WebSocket socket)
    {
        public WebSocket Socket { get; } = socket;
        public SemaphoreSlim SendLock { get; } = new(1, 1);
        public string? HostId;
        public Peer? Partner;
    }

    private const int FrameSize = 64 * 1024;

    private readonly HttpListener _listener = new();
    private readonly CancellationTokenSource _cts = new();
    private readonly object _gate = new();
    private readonly Dictionary<string, Peer> _hosts = new();
    private readonly HashSet<Peer> _peers = new();

    /// <param name="url">A ws:// address such as ws://127.0.0.1:8766.</param>
    public RelayServer(string url)
    {
        var uri = new Uri(url);
        _listener.Prefixes.Add($"http://{uri.Host}:{uri.Port}/");
    }

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(AcceptLoopAsync);
    }

    private async Task AcceptLoopAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; } // the listener was closed
            _ = Task.Run(() => ServeAsync(context));
        }
    }

    private async Task ServeAsync(HttpListenerContext context)
    {
        if (!context.Request.IsWebSocketRequest)
        {
            context.Response.StatusCode = 400;
            context.Response.Close();
            return;
        }
        var peer = new Peer((await context.AcceptWebSocketAsync(null)).WebSocket);
        lock (_gate) _peers.Add(peer);
        try
        {
            var buffer = new byte[FrameSize];
            using var message = new MemoryStream();
            while (peer.Socket.State == WebSocketState.Open)
            {
                // A message may come in several pieces; it is collected whole before it is handled.
                message.SetLength(0);
                ValueWebSocketReceiveResult result;
                do
                {
                    result = await peer.Socket.ReceiveAsync(buffer.AsMemory(), _cts.Token);
                    message.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage && result.MessageType != WebSocketMessageType.Close);

                if (result.MessageType == WebSocketMessageType.Close) break;
                if (result.MessageType == WebSocketMessageType.Text) await HandleTextAsync(peer, message.ToArray());
                else await SendAsync(PartnerOf(peer), message.ToArray(), WebSocketMessageType.Binary);
            }
        }
        catch (Exception) { } // a failed or aborted socket ends this connection like a close
        finally
        {
            await DropAsync(peer);
        }
    }

    private async Task HandleTextAsync(Peer peer, byte[] data)
    {
        JsonObject? json = null;
        try { json = JsonNode.Parse(data) as JsonObject; } catch (Exception) { }
        switch (json == null ? null : Text(json, "type"))
        {
            case "register":
                await SendJsonAsync(peer, new JsonObject { ["type"] = "registered", ["id"] = Register(peer, Text(json!, "id")) });
                break;
            case "connect":
                var error = Pair(peer, Text(json!, "targetId") ?? "");
                if (error != null)
                {
                    await SendJsonAsync(peer, new JsonObject { ["type"] = "error", ["message"] = error });
                    break;
                }
                var connected = new JsonObject { ["type"] = "viewer_connected" };
                if (Text(json!, "licensee") is { } licensee) connected["licensee"] = licensee;
                await SendJsonAsync(PartnerOf(peer), connected);
                break;
            case "disconnect" when peer.HostId == null && PartnerOf(peer) != null:
                await SendJsonAsync(Unpair(peer), new JsonObject { ["type"] = "viewer_disconnected" });
                break;
            case "validate_license":
                await SendJsonAsync(peer, new JsonObject
                    { ["type"] = "license_result", ["valid"] = false, ["message"] = "Licentiesleutel ongeldig" });
                break;
            default:
                await SendAsync(PartnerOf(peer), data, WebSocketMessageType.Text);
                break;
        }
    }

    private static string? Text(JsonObject json, string key)
        => json[key] is JsonValue v && v.TryGetValue(out string? s) ? s : null;

    /// <summary>Keeps a requested ID when it is 9 digits and free, else draws a free random one.</summary>
    private string Register(Peer peer, string? requested)
    {
        lock (_gate)
        {
            if (peer.HostId != null) _hosts.Remove(peer.HostId);
            var id = requested;
            while (id is not { Length: 9 } || !id.All(char.IsAsciiDigit) || _hosts.ContainsKey(id))
                id = RandomNumberGenerator.GetInt32(100_000_000, 1_000_000_000).ToString();
            _hosts[id] = peer;
            peer.HostId = id;
            return id;
        }
    }

    /// <summary>Pairs the viewer with the host holding targetId; returns the refusal, or null.</summary>
    private string? Pair(Peer viewer, string targetId)
    {
        lock (_gate)
        {
            if (!_hosts.TryGetValue(targetId, out var host) || host == viewer)
                return "Host niet gevonden of niet online.";
            if (host.Partner != null || viewer.Partner != null)
                return "Deze host heeft al een verbinding.";
            host.Partner = viewer;
            viewer.Partner = host;
            return null;
        }
    }

    private Peer? PartnerOf(Peer peer)
    {
        lock (_gate) return peer.Partner;
    }

    /// <summary>Ends the peer's pair and returns the former partner.</summary>
    private Peer? Unpair(Peer peer)
    {
        lock (_gate)
        {
            var partner = peer.Partner;
            if (partner != null) partner.Partner = null;
            peer.Partner = null;
            return partner;
        }
    }

    /// <summary>A closed host releases its ID and its viewer hears host_disconnected; a closed
    /// viewer's host hears viewer_disconnected and stays registered.</summary>
    private async Task DropAsync(Peer peer)
    {
        bool wasHost;
        lock (_gate)
        {
            _peers.Remove(peer);
            wasHost = peer.HostId != null && _hosts.Remove(peer.HostId);
        }
        var partner = Unpair(peer);
        await SendJsonAsync(partner, new JsonObject { ["type"] = wasHost ? "host_disconnected" : "viewer_disconnected" });
        peer.Socket.Dispose();
    }

    private Task SendJsonAsync(Peer? to, JsonObject json)
        => SendAsync(to, Encoding.UTF8.GetBytes(json.ToJsonString()), WebSocketMessageType.Text);

    /// <summary>
    /// Sends one message in frames of at most FrameSize bytes, as a relay that streams through a
    /// fixed buffer does, so a receiver gets a large message in several pieces. Sends to one socket
    /// never overlap. A dead socket drops the message.
    /// </summary>
    private async Task SendAsync(Peer? to, byte[] data, WebSocketMessageType type)
    {
        if (to == null) return;
        await to.SendLock.WaitAsync();
        try
        {
            for (var offset = 0; ; offset += FrameSize)
            {
                var last = data.Length - offset <= FrameSize;
                await to.Socket.SendAsync(data.AsMemory(offset, last ? data.Length - offset : FrameSize), type, last, _cts.Token);
                if (last) break;
            }
        }
        catch (Exception) { }
        finally { to.SendLock.Release(); }
    }

    public void Dispose()
    {
        _cts.Cancel();
        _listener.Close();
        lock (_gate)
        {
            foreach (var peer in _peers) peer.Socket.Abort();
        }
    }
}
