using System.Collections.Concurrent;
using System.Drawing.Imaging;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using SyreVia.Desktop.Native;

namespace SyreVia.Desktop.Network;

/// <summary>
/// The host side: registers this computer's Desk ID with a relay, checks each viewer's password,
/// streams the screen to it and applies what the viewer sends, within the session's permissions.
/// Each viewer gets its own session connection to the relay.
/// </summary>
public sealed class SyreViaHostClient : IDisposable
{
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(5);
    private const int FrameIntervalMs = 100;
    private static readonly ImageCodecInfo JpegEncoder = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);

    private readonly string _deskId;
    private readonly ConcurrentDictionary<HostSession, bool> _sessions = new();
    private string _sessionPassword;
    private string _unattendedPassword;
    private RelayPeer? _control;
    private string _relayUrl = string.Empty;
    private bool _disposed;

    public event Action<string, bool>? OnRelayStatusChanged;
    public event Action<string, bool>? OnIncomingSessionStarted;
    public event Action? OnIncomingSessionStopped;
    public event Action<string>? OnFileReceivedNotification;

    public SyreViaHostClient(string deskId, string sessionPassword, string unattendedPassword)
    {
        _deskId = deskId;
        _sessionPassword = sessionPassword;
        _unattendedPassword = unattendedPassword;
    }

    public bool IsConnected => _control?.Socket.State == WebSocketState.Open;

    /// <summary>
    /// Connects to the relay and registers this Desk ID; false when that fails, never an exception.
    /// A failed try reports no status when <paramref name="quietOnFailure"/> is set, since the caller
    /// then shows the outcome of all its tries itself.
    /// </summary>
    public async Task<bool> ConnectAndRegisterAsync(string relayUrl, bool quietOnFailure)
    {
        if (_disposed)
        {
            return false;
        }
        var ws = new ClientWebSocket();
        try
        {
            using var timeout = new CancellationTokenSource(ConnectTimeout);
            await ws.ConnectAsync(new Uri(relayUrl), timeout.Token);
            var peer = new RelayPeer(ws);
            await peer.SendJsonAsync(new { type = "register_host", deskId = _deskId });
            var reply = await peer.ReceiveMessageAsync(timeout.Token);
            using var doc = JsonDocument.Parse(reply?.Data ?? Encoding.UTF8.GetBytes("{}"));
            if (!doc.RootElement.TryGetProperty("success", out var ok) || !ok.GetBoolean())
            {
                throw new WebSocketException("The relay did not register this Desk ID.");
            }
            _control?.Socket.Dispose();
            _control = peer;
            _relayUrl = relayUrl;
            OnRelayStatusChanged?.Invoke("Online", true);
            _ = ControlLoopAsync(peer);
            return true;
        }
        catch (Exception)
        {
            ws.Dispose();
            if (!quietOnFailure)
            {
                OnRelayStatusChanged?.Invoke("Offline", false);
            }
            return false;
        }
    }

    /// <summary>The passwords the next viewer is checked against; an empty fixed password is off.</summary>
    public Task UpdatePasswordsAsync(string sessionPassword, string unattendedPassword)
    {
        _sessionPassword = sessionPassword;
        _unattendedPassword = unattendedPassword;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Lets the sessions that are waiting for approval start, with what the confirmation dialog
    /// allowed. Until then a session gets no frames and none of its input is applied.
    /// </summary>
    public void ApplySessionPermissions(bool allowMouseAndKeyboard, bool allowClipboardAndFiles)
    {
        foreach (var session in _sessions.Keys.Where(s => !s.Approved))
        {
            session.AllowInput = allowMouseAndKeyboard;
            session.AllowClipboard = allowClipboardAndFiles;
            session.Approved = true;
        }
    }

    public async Task DisconnectAllViewersAsync()
    {
        foreach (var session in _sessions.Keys)
        {
            try
            {
                await session.Peer.SendJsonAsync(new { type = "session_ended", reason = "The host ended the remote session." });
                await session.Peer.Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "ended", CancellationToken.None);
            }
            catch (Exception) { }
            session.Peer.Socket.Abort();
        }
    }

    private async Task ControlLoopAsync(RelayPeer control)
    {
        while (await control.ReceiveMessageAsync() is { } message)
        {
            using var doc = JsonDocument.Parse(message.Data);
            if (doc.RootElement.TryGetProperty("type", out var t) && t.GetString() == "incoming_session")
            {
                _ = RunSessionAsync(doc.RootElement.GetProperty("sessionId").GetString() ?? string.Empty);
            }
        }
        if (_control == control && !_disposed)
        {
            OnRelayStatusChanged?.Invoke("Offline", false);
        }
    }

    private async Task RunSessionAsync(string sessionId)
    {
        using var ws = new ClientWebSocket();
        var peer = new RelayPeer(ws);
        try
        {
            using (var timeout = new CancellationTokenSource(ConnectTimeout))
            {
                await ws.ConnectAsync(new Uri(_relayUrl), timeout.Token);
            }
            await peer.SendJsonAsync(new { type = "attach_session", sessionId });
            if (await peer.ReceiveMessageAsync() is not { } first)
            {
                return;
            }
            using var doc = JsonDocument.Parse(first.Data);
            var password = doc.RootElement.TryGetProperty("password", out var p) ? p.GetString() ?? "" : "";
            var viewerName = doc.RootElement.TryGetProperty("machineName", out var m) ? m.GetString() ?? "Viewer" : "Viewer";
            bool isUnattendedAuth = _unattendedPassword.Length > 0 && password == _unattendedPassword;
            if (!isUnattendedAuth && password != _sessionPassword)
            {
                await peer.SendJsonAsync(new { type = "connect_result", success = false, message = "Wrong password. Check the partner's password and try again.", machineName = Environment.MachineName });
                return;
            }

            var session = new HostSession(peer);
            _sessions[session] = true;
            try
            {
                await peer.SendJsonAsync(new { type = "connect_result", success = true, message = "Connected.", machineName = Environment.MachineName });
                OnIncomingSessionStarted?.Invoke(viewerName, isUnattendedAuth);
                var frames = StreamScreenAsync(session);
                while (await peer.ReceiveMessageAsync() is { } message)
                {
                    await HandleViewerMessageAsync(session, message.Type, message.Data);
                }
                session.Ended = true;
                await frames;
            }
            finally
            {
                session.Ended = true;
                _sessions.TryRemove(session, out _);
                if (_sessions.IsEmpty)
                {
                    OnIncomingSessionStopped?.Invoke();
                }
            }
        }
        catch (Exception) { }
    }

    private async Task HandleViewerMessageAsync(HostSession session, WebSocketMessageType type, byte[] data)
    {
        if (type == WebSocketMessageType.Binary)
        {
            if (session.AllowClipboard && data.Length > 1 && data[0] == Win32Engine.FilePacketType)
            {
                var (name, content) = Win32Engine.DecodeFilePacket(data);
                OnFileReceivedNotification?.Invoke(Win32Engine.SaveFileAndSetToWindowsClipboard(name, content));
            }
            return;
        }

        using var doc = JsonDocument.Parse(data);
        var root = doc.RootElement;
        switch (root.TryGetProperty("type", out var t) ? t.GetString() : null)
        {
            case "set_quality":
                session.JpegQuality = Math.Clamp(root.GetProperty("jpegQuality").GetInt64(), 1L, 100L);
                session.Scale = Math.Clamp(root.GetProperty("scale").GetDouble(), 0.1, 1.0);
                break;
            case "mouse" when session.AllowInput:
                Win32Engine.ApplyMouse(root.GetProperty("action").GetString() ?? "",
                    root.GetProperty("nx").GetDouble(), root.GetProperty("ny").GetDouble(),
                    root.TryGetProperty("button", out var b) ? b.GetString() ?? "left" : "left",
                    root.TryGetProperty("delta", out var d) ? d.GetInt32() : 0);
                break;
            case "key" when session.AllowInput:
                Win32Engine.ApplyKey(root.GetProperty("keyCode").GetInt32(), root.GetProperty("isDown").GetBoolean());
                break;
            case "shortcut" when session.AllowInput:
                Win32Engine.PlayShortcut(root.GetProperty("action").GetString() ?? "");
                break;
            case "clipboard_text" when session.AllowClipboard:
                Win32Engine.SetClipboardTextSafe(root.GetProperty("text").GetString() ?? "",
                    root.TryGetProperty("autoPaste", out var paste) && paste.GetBoolean() && session.AllowInput);
                break;
            case "request_host_clipboard" when session.AllowClipboard:
                var files = Win32Engine.GetClipboardCopiedFilesSafe().Where(File.Exists).ToList();
                if (files.Count > 0)
                {
                    foreach (var file in files)
                    {
                        await session.Peer.SendRawAsync(Win32Engine.EncodeFilePacket(Path.GetFileName(file), File.ReadAllBytes(file)), WebSocketMessageType.Binary, true);
                    }
                }
                else
                {
                    await session.Peer.SendJsonAsync(new { type = "clipboard_text", text = Win32Engine.GetClipboardTextSafe() });
                }
                break;
        }
    }

    /// <summary>Sends [1]+JPEG frames of the primary screen while the session lasts, once it is approved.</summary>
    private static async Task StreamScreenAsync(HostSession session)
    {
        while (!session.Ended)
        {
            if (session.Approved)
            {
                await session.Peer.SendRawAsync(CaptureScreenFrame(session.JpegQuality, session.Scale), WebSocketMessageType.Binary, true);
            }
            await Task.Delay(FrameIntervalMs);
        }
    }

    private static byte[] CaptureScreenFrame(long jpegQuality, double scale)
    {
        var bounds = Screen.PrimaryScreen.Bounds;
        using var screen = new Bitmap(bounds.Width, bounds.Height);
        using (var g = Graphics.FromImage(screen))
        {
            g.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
        }
        var size = new Size(Math.Max(1, (int)(bounds.Width * scale)), Math.Max(1, (int)(bounds.Height * scale)));
        using var scaled = size == bounds.Size ? null : new Bitmap(screen, size);
        using var parameters = new EncoderParameters(1);
        parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, jpegQuality);
        using var ms = new MemoryStream();
        ms.WriteByte(1);
        (scaled ?? screen).Save(ms, JpegEncoder, parameters);
        return ms.ToArray();
    }

    public void Dispose()
    {
        _disposed = true;
        _control?.Socket.Dispose();
        foreach (var session in _sessions.Keys)
        {
            session.Peer.Socket.Abort();
        }
    }

    /// <summary>One viewer's session as the host sees it.</summary>
    private sealed class HostSession
    {
        public HostSession(RelayPeer peer) => Peer = peer;

        public RelayPeer Peer { get; }
        public volatile bool Approved;
        public volatile bool Ended;
        public bool AllowInput;
        public bool AllowClipboard;
        public long JpegQuality = 95;
        public double Scale = 1.0;
    }
}
