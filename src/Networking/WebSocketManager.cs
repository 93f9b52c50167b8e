using System.Net.WebSockets;
using System.Text;

namespace ObviRo.Networking;

/// <summary>
/// Manages a single WebSocket connection with send/receive loops.
/// Supports both text (JSON) and binary messages.
/// </summary>
public class WebSocketManager : IDisposable
{
    private ClientWebSocket? _ws;
    private CancellationTokenSource? _receiveCts;
    private readonly Uri _serverUri;
    private const int MaxMessageSize = 5 * 1024 * 1024; // 5MB
    // A ClientWebSocket takes one send at a time; the frame pump, chat and pings share this one.
    private readonly SemaphoreSlim _sendLock = new(1, 1);

    public event Action<string>? OnTextMessage;
    public event Action<byte[]>? OnBinaryMessage;
    public event Action<Exception?>? OnDisconnected;

    public bool IsConnected => _ws?.State == WebSocketState.Open;

    public WebSocketManager(string url = "wss://relay.example:8766")
    {
        _serverUri = new Uri(url);
    }

    public async Task ConnectAsync(CancellationToken ct = default)
    {
        // Each connect makes a fresh socket, since a ClientWebSocket cannot be reused once closed
        // or failed.
        _ws?.Dispose();
        _ws = new ClientWebSocket();

        // Enable keep-alive ping every 20 seconds to prevent idle disconnection through proxies
        _ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);

        await _ws.ConnectAsync(_serverUri, ct);
        _receiveCts?.Dispose();
        _receiveCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The receive loop runs in the background; its errors surface only through OnDisconnected.
        _ = Task.Run(() => ReceiveLoopAsync(_receiveCts.Token));
    }

    public async Task SendTextAsync(string text, CancellationToken ct = default)
    {
        // Sends on a socket that is not open are dropped without any error to the caller.
        if (_ws?.State != WebSocketState.Open) return;
        var bytes = Encoding.UTF8.GetBytes(text);
        try
        {
            await _sendLock.WaitAsync(ct);
            try { await _ws.SendAsync(bytes.AsMemory(), WebSocketMessageType.Text, true, ct); }
            finally { _sendLock.Release(); }
        }
        catch (Exception)
        {
            // Suppress: connection likely dead, DisconnectAsync will handle cleanup
        }
    }

    public async Task SendBinaryAsync(byte[] data, CancellationToken ct = default)
    {
        if (_ws?.State != WebSocketState.Open) return;
        try
        {
            await _sendLock.WaitAsync(ct);
            try { await _ws.SendAsync(data.AsMemory(), WebSocketMessageType.Binary, true, ct); }
            finally { _sendLock.Release(); }
        }
        catch (Exception)
        {
            // Suppress: connection likely dead, DisconnectAsync will handle cleanup
        }
    }

    public async Task DisconnectAsync()
    {
        // Cancelling first stops the receive loop, which then raises OnDisconnected from its
        // finally block.
        _receiveCts?.Cancel();
        if (_ws?.State == WebSocketState.Open)
        {
            try { await _ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "Closing", CancellationToken.None); }
            catch { }
        }
        _ws?.Dispose();
        _ws = null;
    }

    private async Task ReceiveLoopAsync(CancellationToken ct)
    {
        // Receives are read until EndOfMessage, so a message that arrives in several pieces is
        // handed on whole; a message must fit in the buffer.
        var buffer = new byte[MaxMessageSize];
        Exception? error = null;
        try
        {
            while (!ct.IsCancellationRequested && _ws?.State == WebSocketState.Open)
            {
                var result = await _ws.ReceiveAsync(buffer.AsMemory(), ct);
                int count = result.Count;
                while (!result.EndOfMessage && count < buffer.Length && result.MessageType != WebSocketMessageType.Close)
                {
                    result = await _ws.ReceiveAsync(buffer.AsMemory(count), ct);
                    count += result.Count;
                }
                if (result.MessageType == WebSocketMessageType.Close)
                    break;

                if (result.MessageType == WebSocketMessageType.Text)
                {
                    var text = Encoding.UTF8.GetString(buffer, 0, count);
                    OnTextMessage?.Invoke(text);
                }
                else if (result.MessageType == WebSocketMessageType.Binary)
                {
                    var data = new byte[count];
                    Buffer.BlockCopy(buffer, 0, data, 0, count);
                    OnBinaryMessage?.Invoke(data);
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (WebSocketException ex) { error = ex; }
        catch (Exception ex) { error = ex; }
        finally
        {
            // Raised on every exit; a normal close or a requested cancel passes null, a failure
            // passes its exception.
            OnDisconnected?.Invoke(error);
        }
    }

    public void Dispose()
    {
        _receiveCts?.Cancel();
        _receiveCts?.Dispose();
        _ws?.Dispose();
    }
}
