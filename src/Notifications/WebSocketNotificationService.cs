/*
 * Keeps a registry of open WebSocket clients that only receive notifications, and broadcasts JSON
 * payloads to them. HandleWebSocketAsync owns each connection for its whole lifetime: it registers
 * the client, reads until a close, a cancellation or an error, and then removes the client.
 * BroadcastAsync serialises the payload once and sends it to every registered client in parallel,
 * dropping any client whose send fails. Sends and closes on one client are serialised by that
 * client's semaphore, because a WebSocket permits only one outstanding send.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text.Json;

namespace EZ_DicomWatch.Notifications;

public sealed class WebSocketNotificationService
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly ConcurrentDictionary<Guid, Client> _clients = new();
    private readonly IHostApplicationLifetime _lifetime;
    private readonly ILogger<WebSocketNotificationService> _logger;

    public WebSocketNotificationService(IHostApplicationLifetime lifetime, ILogger<WebSocketNotificationService> logger)
    {
        _lifetime = lifetime;
        _logger = logger;
    }

    public int ConnectedClientCount => _clients.Count;

    public async Task HandleWebSocketAsync(HttpContext context)
    {
        if (!context.WebSockets.IsWebSocketRequest)
        {
            context.Response.StatusCode = StatusCodes.Status400BadRequest;
            return;
        }

        using var socket = await context.WebSockets.AcceptWebSocketAsync().ConfigureAwait(false);
        var id = Guid.NewGuid();
        var client = new Client(socket);
        // The client is registered only after the handshake has completed, so broadcasts target
        // accepted sockets only.
        _clients[id] = client;
        _logger.LogInformation("通知客户端已连接: {Remote}，当前 {Count} 个", context.Connection.RemoteIpAddress, _clients.Count);

        try
        {
            // 客户端只接收通知；读取循环用于感知关闭，服务停止时结束连接
            using var stopping = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted, _lifetime.ApplicationStopping);
            var buffer = new byte[1024];
            while (socket.State == WebSocketState.Open)
            {
                var result = await socket.ReceiveAsync(buffer, stopping.Token).ConfigureAwait(false);
                // Data frames are discarded. A close frame is answered under the send lock, after
                // which the socket leaves Open and the loop ends.
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    await client.CloseAsync().ConfigureAwait(false);
                }
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException)
        {
        }
        finally
        {
            // Removal runs on every exit path, including shutdown cancellation and socket errors,
            // which keeps ConnectedClientCount in step with live connections.
            _clients.TryRemove(id, out _);
            _logger.LogInformation("通知客户端已断开，当前 {Count} 个", _clients.Count);
        }
    }

    public async Task BroadcastAsync<T>(T payload, CancellationToken cancellationToken = default)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(payload, JsonOptions);
        // Enumerating the concurrent dictionary while clients join or leave is permitted.
        // Per-client send errors of the caught kinds are absorbed, but a cancellation still
        // propagates through WhenAll.
        await Task.WhenAll(_clients.Select(pair => SendAsync(pair.Key, pair.Value, bytes, cancellationToken))).ConfigureAwait(false);
    }

    private async Task SendAsync(Guid id, Client client, byte[] bytes, CancellationToken cancellationToken)
    {
        try
        {
            await client.SendAsync(bytes, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException or InvalidOperationException)
        {
            _clients.TryRemove(id, out _);
            _logger.LogDebug(ex, "通知发送失败，已移除客户端");
        }
    }

    /// <summary>同一 WebSocket 不允许并发发送：通知与心跳经同一把锁。</summary>
    private sealed class Client
    {
        private readonly WebSocket _socket;
        private readonly SemaphoreSlim _sendLock = new(1, 1);

        public Client(WebSocket socket)
        {
            _socket = socket;
        }

        public async Task SendAsync(byte[] bytes, CancellationToken cancellationToken)
        {
            await _sendLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // A socket that has left Open since it was registered is skipped without an error.
                if (_socket.State == WebSocketState.Open)
                {
                    await _socket.SendAsync(bytes, WebSocketMessageType.Text, true, cancellationToken).ConfigureAwait(false);
                }
            }
            finally
            {
                _sendLock.Release();
            }
        }

        public async Task CloseAsync()
        {
            await _sendLock.WaitAsync().ConfigureAwait(false);
            try
            {
                // CloseOutputAsync sends this side's close frame without waiting for the peer's,
                // which fits answering a close that has already been received.
                await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None).ConfigureAwait(false);
            }
            finally
            {
                _sendLock.Release();
            }
        }
    }
}
