using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using SyreVia.Desktop.Network;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SyreVia.Tests;

/// <summary>
/// Each test gets its own settings folder, a user32 call log, and SYREVIA_RELAY_URL on
/// the embedded relay, so nothing leaves this machine.
/// </summary>
public abstract class TestBase : IDisposable
{
    protected readonly string Home = Path.Combine(Path.GetTempPath(), "syrevia-test-" + Guid.NewGuid().ToString("N"));

    protected TestBase()
    {
        Ui.EnsureStarted();
        Directory.CreateDirectory(Home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, ".config"));
        Environment.SetEnvironmentVariable("SYREVIA_RELAY_URL", EmbeddedLocalRelayServer.DefaultLocalUrl);
        Environment.SetEnvironmentVariable("SYREVIA_USER32_LOG", User32Log);
    }

    protected string User32Log => Path.Combine(Home, "user32.log");

    protected string[] User32Calls() => File.Exists(User32Log) ? File.ReadAllLines(User32Log) : new string[0];

    public virtual void Dispose()
    {
        try { Directory.Delete(Home, true); } catch (IOException) { }
    }

    public static bool WaitFor(Func<bool> condition, int timeoutMs = 15000)
    {
        var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (DateTime.UtcNow < until)
        {
            if (condition()) return true;
            Thread.Sleep(50);
        }
        return condition();
    }
}

/// <summary>
/// Runs every form on one STA thread with a message loop, as the program does; Mono's Windows Forms
/// keeps the async continuations of all forms on the first thread that created a control.
/// </summary>
public static class Ui
{
    private static readonly Lazy<Control> Loop = new(() =>
    {
        Control? anchor = null;
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            anchor = new Control();
            anchor.CreateControl();
            ready.Set();
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return anchor!;
    });

    public static void EnsureStarted() => _ = Loop.Value;

    public static T Start<T>(Func<T> create) where T : Form
    {
        using var shown = new ManualResetEventSlim();
        var form = Get(Loop.Value, () =>
        {
            var created = create();
            created.Shown += (_, _) => shown.Set();
            created.Show();
            return created;
        });
        Assert.True(shown.Wait(30000), "the form was not shown");
        return form;
    }

    // Calls go through the loop's own control: a form's handle is briefly gone while it is recreated.
    public static void Do(Control control, Action action) => Loop.Value.Invoke(action);

    public static TResult Get<TResult>(Control control, Func<TResult> read) => (TResult)Loop.Value.Invoke(read);

    /// <summary>Starts an action that may open a modal window, without waiting for it.</summary>
    public static void Post(Control control, Action action) => Loop.Value.BeginInvoke(action);

    public static void Close(Form form) => Do(form, () => { if (!form.IsDisposed) form.Close(); });

    public static T Field<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner)!;

    public static IEnumerable<Control> All(Control root) =>
        root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    public static TControl Find<TControl>(Control root, Func<TControl, bool> match) where TControl : Control =>
        Get(root, () => All(root).OfType<TControl>().First(match));

    /// <summary>Waits for an open window with the given title (a modal prompt or message box).</summary>
    public static Form WaitForWindow(string title)
    {
        Form? found = null;
        Assert.True(TestBase.WaitFor(() => (found = Application.OpenForms.Cast<Form>().ToArray().FirstOrDefault(f => f.Text == title && f.Visible)) != null), "no window titled " + title);
        return found!;
    }
}

/// <summary>A viewer that speaks the wire contract directly, for the host and relay tests.</summary>
public sealed class RawViewer : IDisposable
{
    private readonly ClientWebSocket _socket = new();
    public RelayPeer Peer { get; }

    private RawViewer() => Peer = new RelayPeer(_socket);

    public static async Task<RawViewer> ConnectAsync(string deskId, string password)
    {
        var viewer = new RawViewer();
        await viewer._socket.ConnectAsync(new Uri(EmbeddedLocalRelayServer.DefaultLocalUrl), CancellationToken.None);
        await viewer.Peer.SendJsonAsync(new { type = "connect_partner", targetId = deskId, password, machineName = "TESTPC (tester)" });
        return viewer;
    }

    /// <summary>The next text message of the given type, skipping frames and other messages.</summary>
    public async Task<JsonElement> NextTextAsync(string type, int timeoutMs = 15000)
    {
        using var cts = new CancellationTokenSource(timeoutMs);
        while (await Peer.ReceiveMessageAsync(cts.Token) is { } message)
        {
            if (message.Type != WebSocketMessageType.Text) continue;
            var root = JsonDocument.Parse(message.Data).RootElement;
            if (root.GetProperty("type").GetString() == type) return root;
        }
        throw new TimeoutException("no " + type + " message arrived");
    }

    /// <summary>The next binary message whose first byte is the given packet type.</summary>
    public async Task<byte[]> NextBinaryAsync(byte packetType, int timeoutMs = 15000)
    {
        using var cts = new CancellationTokenSource(timeoutMs);
        while (await Peer.ReceiveMessageAsync(cts.Token) is { } message)
        {
            if (message.Type == WebSocketMessageType.Binary && message.Data[0] == packetType) return message.Data;
        }
        throw new TimeoutException("no binary packet of type " + packetType + " arrived");
    }

    public Task SendAsync(object message) => Peer.SendJsonAsync(message);

    public void Dispose() => _socket.Dispose();
}
