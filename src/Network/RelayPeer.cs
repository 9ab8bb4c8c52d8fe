using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace SyreVia.Desktop.Network;

/// <summary>
/// One WebSocket end as the relay and the host use it: whole-message reads, sends serialized by a
/// lock (a WebSocket takes one send at a time), and a pump that forwards frames to another peer.
/// </summary>
public sealed class RelayPeer
{
    private readonly SemaphoreSlim _sendLock = new(1, 1);

    // One receive runs at a time on a WebSocket, so a peer's reads share one buffer.
    private readonly byte[] _receiveBuffer = new byte[64 * 1024];

    public RelayPeer(WebSocket socket) => Socket = socket;

    public WebSocket Socket { get; }

    /// <summary>Set by whoever is done with a session connection that another handler keeps open.</summary>
    public TaskCompletionSource<bool> Finished { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>The next whole message, or null once the connection is closed or broken.</summary>
    public async Task<(WebSocketMessageType Type, byte[] Data)?> ReceiveMessageAsync(CancellationToken ct = default)
    {
        using var ms = new MemoryStream();
        try
        {
            WebSocketReceiveResult res;
            do
            {
                res = await Socket.ReceiveAsync(new ArraySegment<byte>(_receiveBuffer), ct);
                if (res.MessageType == WebSocketMessageType.Close)
                {
                    return null;
                }
                ms.Write(_receiveBuffer, 0, res.Count);
            }
            while (!res.EndOfMessage);
            return (res.MessageType, ms.ToArray());
        }
        catch (Exception ex) when (ex is WebSocketException or IOException or ObjectDisposedException or OperationCanceledException)
        {
            return null;
        }
    }

    public Task SendJsonAsync(object message) =>
        SendRawAsync(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(message)), WebSocketMessageType.Text, true);

    public async Task SendRawAsync(byte[] data, WebSocketMessageType type, bool endOfMessage, int count = -1)
    {
        await _sendLock.WaitAsync();
        try
        {
            await Socket.SendAsync(new ArraySegment<byte>(data, 0, count < 0 ? data.Length : count), type, endOfMessage, CancellationToken.None);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    /// <summary>Forwards every frame, text or binary, to the other peer until either side closes.</summary>
    public async Task PumpToAsync(RelayPeer other)
    {
        try
        {
            while (true)
            {
                var res = await Socket.ReceiveAsync(new ArraySegment<byte>(_receiveBuffer), CancellationToken.None);
                if (res.MessageType == WebSocketMessageType.Close)
                {
                    return;
                }
                await other.SendRawAsync(_receiveBuffer, res.MessageType, res.EndOfMessage, res.Count);
            }
        }
        catch (Exception ex) when (ex is WebSocketException or IOException or ObjectDisposedException)
        {
        }
    }
}
