namespace EZ_DicomWatch.Notifications;

public sealed class WebSocketNotificationService
{
    public int ConnectedClientCount => 0;

    public Task HandleWebSocketAsync(HttpContext context)
    {
        throw new NotImplementedException();
    }

    public Task BroadcastAsync<T>(T payload, CancellationToken cancellationToken = default)
    {
        throw new NotImplementedException();
    }
}
