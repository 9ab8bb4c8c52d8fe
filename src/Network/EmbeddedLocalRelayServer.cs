using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SyreVia.Desktop.Network;

/// <summary>
/// The relay each copy of the program runs on this machine. A host keeps a control connection
/// registered under its Desk ID; for each viewer's <c>connect_partner</c> the relay asks that host
/// for a session connection and then passes every frame between the viewer and it unchanged.
/// </summary>
public sealed class EmbeddedLocalRelayServer : IDisposable
{
    private const int Port = 19850;
    public const string DefaultLocalUrl = "ws://127.0.0.1:19850/ws/syrevia";
    private const string WebSocketPath = "/ws/syrevia";
    private static readonly TimeSpan HostAnswerTimeout = TimeSpan.FromSeconds(15);

    private readonly TcpListener? _listener;
    private readonly ConcurrentDictionary<TcpClient, bool> _clients = new();
    private readonly ConcurrentDictionary<string, RelayPeer> _hosts = new();
    private readonly ConcurrentDictionary<string, TaskCompletionSource<RelayPeer>> _pendingSessions = new();

    public string LocalUrl => DefaultLocalUrl;

    public EmbeddedLocalRelayServer()
    {
        try
        {
            var listener = new TcpListener(IPAddress.Loopback, Port);
            listener.Start();
            _listener = listener;
            _ = AcceptLoopAsync(listener);
        }
        catch (SocketException)
        {
            // Another copy already relays on this port; this copy's host and viewers use that relay.
        }
    }

    private async Task AcceptLoopAsync(TcpListener listener)
    {
        while (true)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(); }
            catch { return; }
            _clients[client] = true;
            _ = Task.Run(async () =>
            {
                try { await HandleClientAsync(client); }
                catch { }
                finally
                {
                    _clients.TryRemove(client, out _);
                    client.Dispose();
                }
            });
        }
    }

    private async Task HandleClientAsync(TcpClient client)
    {
        var stream = client.GetStream();
        var ws = await AcceptWebSocketAsync(stream);
        if (ws == null)
        {
            return;
        }
        var peer = new RelayPeer(ws);
        var first = await peer.ReceiveMessageAsync();
        if (first == null || first.Value.Type != WebSocketMessageType.Text)
        {
            return;
        }
        using var doc = JsonDocument.Parse(first.Value.Data);
        var root = doc.RootElement;
        switch (root.TryGetProperty("type", out var t) ? t.GetString() : null)
        {
            case "register_host":
                await ServeHostAsync(peer, Digits(root, "deskId"));
                break;
            case "attach_session":
                // The session connection belongs to the viewer's handler from now on; this one keeps
                // it open until that handler is done with it.
                if (_pendingSessions.TryRemove(root.GetProperty("sessionId").GetString() ?? "", out var pending) && pending.TrySetResult(peer))
                {
                    await peer.Finished.Task;
                }
                break;
            case "connect_partner":
                await ServeViewerAsync(peer, Digits(root, "targetId"), first.Value.Data);
                break;
        }
    }

    private async Task ServeHostAsync(RelayPeer host, string deskId)
    {
        _hosts[deskId] = host;
        await host.SendJsonAsync(new { type = "register_result", success = true, deskId });
        try
        {
            // The control connection carries nothing more from the host; it is read until it closes.
            while (await host.ReceiveMessageAsync() != null) { }
        }
        finally
        {
            // Only this registration is removed; a newer one under the same Desk ID stays.
            ((ICollection<KeyValuePair<string, RelayPeer>>)_hosts).Remove(new KeyValuePair<string, RelayPeer>(deskId, host));
        }
    }

    private async Task ServeViewerAsync(RelayPeer viewer, string targetId, byte[] connectMessage)
    {
        RelayPeer? hostSession = null;
        if (_hosts.TryGetValue(targetId, out var host))
        {
            var sessionId = Guid.NewGuid().ToString("N");
            var pending = new TaskCompletionSource<RelayPeer>(TaskCreationOptions.RunContinuationsAsynchronously);
            _pendingSessions[sessionId] = pending;
            try
            {
                await host.SendJsonAsync(new { type = "incoming_session", sessionId });
                if (await Task.WhenAny(pending.Task, Task.Delay(HostAnswerTimeout)) == pending.Task)
                {
                    hostSession = pending.Task.Result;
                }
            }
            catch { }
            finally
            {
                _pendingSessions.TryRemove(sessionId, out _);
            }
        }

        if (hostSession == null)
        {
            await viewer.SendJsonAsync(new { type = "connect_result", success = false, message = "The partner is not online. Check the Desk ID and try again.", machineName = "" });
            return;
        }

        try
        {
            await hostSession.SendRawAsync(connectMessage, WebSocketMessageType.Text, true);
            var toHost = viewer.PumpToAsync(hostSession);
            var toViewer = hostSession.PumpToAsync(viewer);
            if (await Task.WhenAny(toHost, toViewer) == toViewer)
            {
                await viewer.SendJsonAsync(new { type = "session_ended", reason = "The remote session has ended." });
            }
        }
        finally
        {
            // Closing the host's session connection is how the host learns that this viewer left.
            hostSession.Finished.TrySetResult(true);
        }
    }

    private static string Digits(JsonElement root, string name) =>
        new string((root.TryGetProperty(name, out var v) ? v.GetString() ?? "" : "").Where(char.IsDigit).ToArray());

    /// <summary>Reads the HTTP upgrade request and answers it; anything else gets a 404.</summary>
    private static async Task<WebSocket?> AcceptWebSocketAsync(NetworkStream stream)
    {
        var headers = new StringBuilder();
        var one = new byte[1];
        while (!headers.ToString().EndsWith("\r\n\r\n"))
        {
            if (headers.Length > 16384 || await stream.ReadAsync(one, 0, 1) == 0)
            {
                return null;
            }
            headers.Append((char)one[0]);
        }
        var lines = headers.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
        var key = lines.Skip(1).Select(l => l.Split(new[] { ':' }, 2)).Where(p => p.Length == 2 && p[0].Trim().Equals("Sec-WebSocket-Key", StringComparison.OrdinalIgnoreCase)).Select(p => p[1].Trim()).FirstOrDefault();
        var requestPath = lines.Length > 0 ? lines[0].Split(' ').ElementAtOrDefault(1) : null;
        if (key == null || requestPath != WebSocketPath)
        {
            var notFound = Encoding.ASCII.GetBytes("HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
            await stream.WriteAsync(notFound, 0, notFound.Length);
            return null;
        }
        using var sha1 = SHA1.Create();
        var accept = Convert.ToBase64String(sha1.ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
        var response = Encoding.ASCII.GetBytes($"HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: {accept}\r\n\r\n");
        await stream.WriteAsync(response, 0, response.Length);
        return WebSocket.CreateFromStream(stream, true, null, TimeSpan.FromSeconds(30));
    }

    public void Dispose()
    {
        _listener?.Stop();
        foreach (var client in _clients.Keys)
        {
            client.Dispose();
        }
    }
}
