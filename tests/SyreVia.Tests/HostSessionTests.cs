using System.Collections.Concurrent;
using System.Text;
using SyreVia.Desktop.Native;
using SyreVia.Desktop.Network;

namespace SyreVia.Tests;

/// <summary>Jobs 8 and 13: the host behind the embedded relay, driven by a viewer on the wire contract.</summary>
public sealed class HostSessionTests : TestBase
{
    private const string DeskId = "123456789";
    private readonly EmbeddedLocalRelayServer _relay = new();
    private readonly SyreViaHostClient _host = new(DeskId, "111111", "222222");
    private readonly ConcurrentQueue<string> _events = new();

    public HostSessionTests()
    {
        _host.OnIncomingSessionStarted += (name, unattended) => _events.Enqueue($"started {name} {unattended}");
        _host.OnIncomingSessionStopped += () => _events.Enqueue("stopped");
        _host.OnFileReceivedNotification += path => _events.Enqueue("file " + path);
        Assert.True(_host.ConnectAndRegisterAsync(_relay.LocalUrl, false).Result);
    }

    public override void Dispose()
    {
        _host.Dispose();
        _relay.Dispose();
        base.Dispose();
    }

    private async Task<RawViewer> ConnectApprovedAsync(bool allowInput = true, bool allowClipboard = true)
    {
        int started = _events.Count(e => e.StartsWith("started"));
        var viewer = await RawViewer.ConnectAsync("123 456 789", "111111");
        Assert.True((await viewer.NextTextAsync("connect_result")).GetProperty("success").GetBoolean());
        Assert.True(WaitFor(() => _events.Count(e => e == "started TESTPC (tester) False") > started));
        _host.ApplySessionPermissions(allowInput, allowClipboard);
        return viewer;
    }

    [Fact]
    public async Task RightPassword_StreamsScreenUntilHostDisconnects()
    {
        using var viewer = await ConnectApprovedAsync();
        var frame = await viewer.NextBinaryAsync(1);
        using (var image = new Bitmap(new MemoryStream(frame, 1, frame.Length - 1)))
        {
            Assert.Equal(Screen.PrimaryScreen.Bounds.Size, image.Size);
        }

        await viewer.SendAsync(new { type = "set_quality", jpegQuality = 50L, scale = 0.5 });
        Assert.True(WaitFor(() =>
        {
            var next = viewer.NextBinaryAsync(1).Result;
            using var image = new Bitmap(new MemoryStream(next, 1, next.Length - 1));
            return image.Width == Screen.PrimaryScreen.Bounds.Width / 2;
        }));

        await _host.DisconnectAllViewersAsync();
        Assert.Contains("host", (await viewer.NextTextAsync("session_ended")).GetProperty("reason").GetString());
        Assert.True(WaitFor(() => _events.Contains("stopped")));
    }

    [Fact]
    public async Task Session_SendsNoFrameBeforeApproval_AndStopsWhenViewerLeaves()
    {
        var viewer = await RawViewer.ConnectAsync(DeskId, "111111");
        await viewer.NextTextAsync("connect_result");
        await Assert.ThrowsAsync<TimeoutException>(() => viewer.NextBinaryAsync(1, 1500));
        viewer.Dispose();
        Assert.True(WaitFor(() => _events.Contains("stopped")));
    }

    [Fact]
    public async Task Passwords_WrongRefusedFixedIsUnattendedAndUpdatesHoldForNextConnect()
    {
        using (var wrong = await RawViewer.ConnectAsync(DeskId, "999999"))
        {
            var result = await wrong.NextTextAsync("connect_result");
            Assert.False(result.GetProperty("success").GetBoolean());
            Assert.Contains("password", result.GetProperty("message").GetString(), StringComparison.OrdinalIgnoreCase);
        }
        using (var fixedPassword = await RawViewer.ConnectAsync(DeskId, "222222"))
        {
            Assert.True((await fixedPassword.NextTextAsync("connect_result")).GetProperty("success").GetBoolean());
            Assert.True(WaitFor(() => _events.Contains("started TESTPC (tester) True")));
        }

        await _host.UpdatePasswordsAsync("333333", string.Empty);
        foreach (var (password, expected) in new[] { ("111111", false), ("222222", false), ("333333", true) })
        {
            using var viewer = await RawViewer.ConnectAsync(DeskId, password);
            Assert.Equal(expected, (await viewer.NextTextAsync("connect_result")).GetProperty("success").GetBoolean());
        }
    }

    [Fact]
    public async Task UnknownDeskId_IsNotOnline()
    {
        using var viewer = await RawViewer.ConnectAsync("987 654 321", "111111");
        var result = await viewer.NextTextAsync("connect_result");
        Assert.False(result.GetProperty("success").GetBoolean());
        Assert.Contains("not online", result.GetProperty("message").GetString());
    }

    [Fact]
    public async Task Input_IsReplayedThroughUser32_OnlyWhenAllowed()
    {
        Win32Engine.SetClipboardTextSafe("host text");
        using (var blocked = await ConnectApprovedAsync(allowInput: false))
        {
            await blocked.SendAsync(new { type = "key", keyCode = 65, isDown = true });
            await blocked.SendAsync(new { type = "shortcut", action = "RunDialog" });
            await blocked.SendAsync(new { type = "request_host_clipboard" });
            // The answer to this request shows that the messages before it were handled.
            Assert.Equal("host text", (await blocked.NextTextAsync("clipboard_text")).GetProperty("text").GetString());
            Assert.Empty(User32Calls());
        }

        using var viewer = await ConnectApprovedAsync();
        var screen = Screen.PrimaryScreen.Bounds;
        await viewer.SendAsync(new { type = "mouse", action = "down", nx = 1.0, ny = 0.5, button = "right" });
        await viewer.SendAsync(new { type = "mouse", action = "wheel", nx = 0.0, ny = 0.0, delta = -120 });
        await viewer.SendAsync(new { type = "key", keyCode = 65, isDown = false });
        await viewer.SendAsync(new { type = "shortcut", action = "TaskManager" });
        Assert.True(WaitFor(() => User32Calls().Length == 11));
        Assert.Equal(new[]
        {
            $"SetCursorPos {screen.Width - 1} {(int)Math.Round(0.5 * (screen.Height - 1))}", "mouse_event 0x0008 0 0 0 0",
            "SetCursorPos 0 0", "mouse_event 0x0800 0 0 -120 0",
            "keybd_event 65 0 0x2 0",
            "keybd_event 17 0 0x0 0", "keybd_event 16 0 0x0 0", "keybd_event 27 0 0x0 0",
            "keybd_event 27 0 0x2 0", "keybd_event 16 0 0x2 0", "keybd_event 17 0 0x2 0",
        }, User32Calls());
    }

    [Fact]
    public async Task ClipboardAndFiles_ReachHostOnlyWhenAllowed()
    {
        using (var blocked = await ConnectApprovedAsync(allowClipboard: false))
        {
            await blocked.Peer.SendRawAsync(Win32Engine.EncodeFilePacket("blocked.txt", new byte[] { 1 }), System.Net.WebSockets.WebSocketMessageType.Binary, true);
            await blocked.SendAsync(new { type = "request_host_clipboard" });
            await Assert.ThrowsAsync<TimeoutException>(() => blocked.NextTextAsync("clipboard_text", 1500));
            Assert.False(File.Exists(Path.Combine(Win32Engine.GetReceivedFilesDirectory(), "blocked.txt")));
        }

        using var viewer = await ConnectApprovedAsync();
        await viewer.SendAsync(new { type = "clipboard_text", text = "pasted from viewer", autoPaste = true });
        Assert.True(WaitFor(() => Win32Engine.GetClipboardTextSafe() == "pasted from viewer"));
        Assert.Contains("keybd_event 86 0 0x0 0", User32Calls());

        await viewer.SendAsync(new { type = "request_host_clipboard" });
        Assert.Equal("pasted from viewer", (await viewer.NextTextAsync("clipboard_text")).GetProperty("text").GetString());

        await viewer.Peer.SendRawAsync(Win32Engine.EncodeFilePacket("../report.txt", Encoding.UTF8.GetBytes("hello")), System.Net.WebSockets.WebSocketMessageType.Binary, true);
        var saved = Path.Combine(Win32Engine.GetReceivedFilesDirectory(), "report.txt");
        Assert.True(WaitFor(() => _events.Contains("file " + saved)));
        Assert.Equal("hello", File.ReadAllText(saved));

        // The received file is now the host's copied file, so the viewer's Ctrl+C brings it back.
        await viewer.SendAsync(new { type = "request_host_clipboard" });
        var (name, data) = Win32Engine.DecodeFilePacket(await viewer.NextBinaryAsync(2));
        Assert.Equal(("report.txt", "hello"), (name, Encoding.UTF8.GetString(data)));
    }

    [Fact]
    public async Task RelayDrop_ReportsOffline_AndRegisteringAgainServesViewers()
    {
        var statuses = new ConcurrentQueue<string>();
        _host.OnRelayStatusChanged += (text, online) => statuses.Enqueue(text + " " + online);
        _relay.Dispose();
        Assert.True(WaitFor(() => statuses.Contains("Offline False") && !_host.IsConnected));
        Assert.False(await _host.ConnectAndRegisterAsync("ws://127.0.0.1:19851/ws/syrevia", true));
        Assert.DoesNotContain("Offline False", statuses.Skip(1));

        using var relay = new EmbeddedLocalRelayServer();
        Assert.True(await _host.ConnectAndRegisterAsync(relay.LocalUrl, true));
        using var viewer = await RawViewer.ConnectAsync(DeskId, "111111");
        Assert.True((await viewer.NextTextAsync("connect_result")).GetProperty("success").GetBoolean());
    }
}
