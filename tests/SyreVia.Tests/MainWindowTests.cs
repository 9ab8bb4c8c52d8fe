using System.Collections.Concurrent;
using SyreVia.Desktop.Models;
using SyreVia.Desktop.Native;
using SyreVia.Desktop.Network;
using SyreVia.Desktop.UI;

namespace SyreVia.Tests;

/// <summary>Jobs 1, 3-6, 8 and 10-13 through the main window, as a user works it.</summary>
public sealed class MainWindowTests : TestBase
{
    private MainForm StartMainForm(Action<SyreViaConfig>? settings = null)
    {
        if (settings != null)
        {
            var config = SyreViaConfig.LoadOrCreate();
            settings(config);
            config.Save();
        }
        var form = Ui.Start(() => new MainForm());
        Assert.True(WaitFor(() => Status(form) == "Online"), Status(form) + " " + Ui.Get(form, () => Ui.Field<string>(form, "_activeRelayUrl")));
        return form;
    }

    private static string Status(MainForm form) => Ui.Get(form, () => Ui.Field<string>(form, "_relayStatusText"));
    private static string SessionInfo(MainForm form) => Ui.Get(form, () => Ui.Field<Label>(form, "_lblActiveSessionInfo").Text);
    private static string Shown(MainForm form, string field) => Ui.Get(form, () => Ui.Field<Label>(form, field).Text);
    private static void Click(Control control) => Ui.Do(control, () => ((Button)control).PerformClick());
    private static void ClickMenu(ContextMenuStrip menu, string text) =>
        Ui.Do(menu, () => menu.Items.Cast<ToolStripItem>().First(i => i.Text == text).PerformClick());

    /// <summary>Answers a modal text prompt opened by a click that is still running.</summary>
    private static void AnswerPrompt(string title, string text)
    {
        var prompt = Ui.WaitForWindow(title);
        Ui.Do(prompt, () =>
        {
            Ui.All(prompt).OfType<TextBox>().Single().Text = text;
            Ui.All(prompt).OfType<Button>().Single(b => b.Text == "Save").PerformClick();
        });
    }

    private static void DismissMessage(string title, string expectedText)
    {
        var box = Ui.WaitForWindow(title);
        // Mono's message box paints its text itself, so it is read from the box's fields.
        var texts = box.GetType().GetFields(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
            .Where(f => f.FieldType == typeof(string)).Select(f => f.GetValue(box) as string);
        Assert.Contains(texts, t => t != null && t.Contains(expectedText));
        Ui.Do(box, box.Close);
    }

    public override void Dispose()
    {
        // Every window a test opened is closed, a failed test's viewer and message boxes too.
        foreach (var form in Application.OpenForms.Cast<Form>().Reverse().ToArray()) Ui.Close(form);
        base.Dispose();
    }

    [Fact]
    public void Start_ShowsKeptDeskIdAndFreshPassword_AndGoesOnline()
    {
        var form = StartMainForm();
        var deskId = SyreViaConfig.LoadOrCreate().DeskId;
        Assert.Matches(@"^\d{9}$", deskId);
        Assert.Equal(SyreViaConfig.FormatDeskId(deskId), Shown(form, "_lblMyIdDisplay"));
        Assert.Matches(@"^\d{6}$", Shown(form, "_lblMyPassDisplay"));
        Assert.True(Ui.Get(form, () => Ui.Field<SyreViaHostClient>(form, "_hostClient").IsConnected));

        Ui.Close(form);
        Assert.Equal(SyreViaConfig.FormatDeskId(deskId), Shown(StartMainForm(), "_lblMyIdDisplay"));
    }

    [Fact]
    public void PreferredRelayUrl_IsTriedFirst()
    {
        var form = StartMainForm(c => c.PreferredRelayUrl = "ws://localhost:19850/ws/syrevia");
        Assert.Equal("ws://localhost:19850/ws/syrevia", Ui.Get(form, () => Ui.Field<string>(form, "_activeRelayUrl")));
    }

    [Fact]
    public void CopyButtonsAndTrayMenu_PutDeskIdAndPasswordOnClipboard()
    {
        var form = StartMainForm();
        var idLabel = Ui.Field<Label>(form, "_lblMyIdDisplay");
        var passLabel = Ui.Field<Label>(form, "_lblMyPassDisplay");

        Win32Engine.SetClipboardTextSafe("before");
        Click(Ui.Find<Button>(form, b => b.Parent == idLabel.Parent));
        Assert.Equal(Shown(form, "_lblMyIdDisplay"), Win32Engine.GetClipboardTextSafe());

        Click(Ui.Find<Button>(form, b => b.Location == new Point(294, 99)));
        Assert.Equal(Shown(form, "_lblMyPassDisplay"), Win32Engine.GetClipboardTextSafe());

        Win32Engine.SetClipboardTextSafe("before");
        ClickMenu(Ui.Field<NotifyIcon>(form, "_trayIcon").ContextMenuStrip, "Copy My Desk ID");
        Assert.Equal(Shown(form, "_lblMyIdDisplay"), Win32Engine.GetClipboardTextSafe());
        Assert.NotNull(passLabel);
    }

    [Fact]
    public async Task NewPassword_TurnsFixedOff_AndHostAcceptsOnlyTheNewOne()
    {
        var form = StartMainForm(c => { c.EnableUnattendedAccess = true; c.UnattendedPassword = "222222"; c.RequireManualConfirmation = false; });
        var oldPassword = Ui.Get(form, () => Ui.Field<string>(form, "_sessionPassword"));
        var passLabel = Ui.Field<Label>(form, "_lblMyPassDisplay");
        Assert.Equal("222222", Shown(form, "_lblMyPassDisplay"));

        Click(Ui.Find<Button>(form, b => b.Parent == passLabel.Parent));
        var newPassword = Shown(form, "_lblMyPassDisplay");
        Assert.Matches(@"^\d{6}$", newPassword);
        Assert.NotEqual(oldPassword, newPassword);
        Assert.False(Ui.Get(form, () => Ui.Field<CheckBox>(form, "_chkFixedPassword").Checked));
        Assert.False(SyreViaConfig.LoadOrCreate().EnableUnattendedAccess);

        var deskId = SyreViaConfig.LoadOrCreate().DeskId;
        foreach (var (password, expected) in new[] { (oldPassword, false), ("222222", false), (newPassword, true) })
        {
            using var viewer = await RawViewer.ConnectAsync(deskId, password);
            Assert.Equal(expected, (await viewer.NextTextAsync("connect_result")).GetProperty("success").GetBoolean());
        }
    }

    [Fact]
    public async Task FixedPassword_NeedsSixDigits_IsKept_AndConnectsWithoutTheDialog()
    {
        var form = StartMainForm();
        var setFixed = Ui.Find<Button>(form, b => b.Text == "Set Fixed");

        Ui.Post(form, ((Button)setFixed).PerformClick);
        AnswerPrompt("Set Fixed Password (Unattended Access)", "12345");
        DismissMessage("SyreVia", "must be a 6-digit number");
        Assert.False(Ui.Get(form, () => Ui.Field<CheckBox>(form, "_chkFixedPassword").Checked));

        Ui.Post(form, ((Button)setFixed).PerformClick);
        AnswerPrompt("Set Fixed Password (Unattended Access)", "654321");
        Assert.True(WaitFor(() => Shown(form, "_lblMyPassDisplay") == "654321"));
        var caption = Ui.Field<ErpTheme.DualWeightLabel>(form, "_lblMyPassCaption");
        Assert.Equal("(Fixed – No Approval)", Ui.Get(form, () => Ui.Field<string>(caption, "_regularText")));
        Assert.True(Ui.Get(form, () => Ui.Field<CheckBox>(form, "_chkFixedPassword").Checked));
        var kept = SyreViaConfig.LoadOrCreate();
        Assert.True(kept.EnableUnattendedAccess && kept.UnattendedPassword == "654321");

        // "Ask confirmation" is on, yet the fixed password lets the viewer straight in.
        using (var viewer = await RawViewer.ConnectAsync(kept.DeskId, "654321"))
        {
            Assert.True((await viewer.NextTextAsync("connect_result")).GetProperty("success").GetBoolean());
            Assert.True(WaitFor(() => SessionInfo(form) == "Connected: TESTPC (tester)"));
            await viewer.NextBinaryAsync(1);
        }

        // The session password stays valid in fixed mode, but it still asks first.
        using (var viewer = await RawViewer.ConnectAsync(kept.DeskId, Ui.Get(form, () => Ui.Field<string>(form, "_sessionPassword"))))
        {
            await viewer.NextTextAsync("connect_result");
            var dialog = Ui.WaitForWindow("Remote Support Request");
            Ui.Do(dialog, () => Ui.All(dialog).OfType<Button>().First(b => b.Text == "Reject").PerformClick());
            await viewer.NextTextAsync("session_ended");
        }

        Ui.Do(form, () => Ui.Field<CheckBox>(form, "_chkFixedPassword").Checked = false);
        Assert.Equal("(6-Digit Numeric)", Ui.Get(form, () => Ui.Field<string>(caption, "_regularText")));
        Assert.False(SyreViaConfig.LoadOrCreate().EnableUnattendedAccess);
    }

    [Fact]
    public void AskConfirmation_IsKept_AndPreviewShowsTheDialog()
    {
        var form = StartMainForm();
        Ui.Do(form, () => Ui.Field<CheckBox>(form, "_chkAskConfirmation").Checked = false);
        Assert.False(SyreViaConfig.LoadOrCreate().RequireManualConfirmation);

        Ui.Post(form, form.PreviewIncomingConfirmationDialog);
        var dialog = Ui.WaitForWindow("Remote Support Request");
        Ui.Do(dialog, () => Ui.All(dialog).OfType<Button>().First(b => b.Text.StartsWith("Accept")).PerformClick());
        Assert.True(WaitFor(() => SessionInfo(form) == "Session Confirmed"));
    }

    [Fact]
    public async Task IncomingSession_AsksFirst_HonoursPermissions_AndDisconnectEndsIt()
    {
        var form = StartMainForm();
        var deskId = SyreViaConfig.LoadOrCreate().DeskId;
        var password = Shown(form, "_lblMyPassDisplay");

        using (var rejected = await RawViewer.ConnectAsync(deskId, password))
        {
            await rejected.NextTextAsync("connect_result");
            var dialog = Ui.WaitForWindow("Remote Support Request");
            Ui.Do(dialog, () => Ui.All(dialog).OfType<Button>().First(b => b.Text == "Reject").PerformClick());
            await rejected.NextTextAsync("session_ended");
        }
        Assert.True(WaitFor(() => SessionInfo(form) == "Ready for connection"));

        using var viewer = await RawViewer.ConnectAsync(deskId, password);
        Assert.Equal(Environment.MachineName, (await viewer.NextTextAsync("connect_result")).GetProperty("machineName").GetString());
        var confirm = Ui.WaitForWindow("Remote Support Request");
        Ui.Do(confirm, () =>
        {
            Ui.All(confirm).OfType<CheckBox>().First(c => c.Text.StartsWith("Allow Mouse")).Checked = false;
            Ui.All(confirm).OfType<Button>().First(b => b.Text.StartsWith("Accept")).PerformClick();
        });
        Assert.True(WaitFor(() => SessionInfo(form) == "Connected: TESTPC (tester)"));
        Assert.False(Ui.Get(form, () => form.Visible));
        await viewer.NextBinaryAsync(1);

        await viewer.SendAsync(new { type = "key", keyCode = 65, isDown = true });
        await viewer.SendAsync(new { type = "clipboard_text", text = "allowed paste", autoPaste = true });
        Assert.True(WaitFor(() => Win32Engine.GetClipboardTextSafe() == "allowed paste"));
        Assert.Empty(User32Calls());

        ClickMenu(Ui.Field<NotifyIcon>(form, "_trayIcon").ContextMenuStrip, "Open SyreVia");
        Click(Ui.Field<Button>(form, "_btnDisconnectSession"));
        await viewer.NextTextAsync("session_ended");
        Assert.True(WaitFor(() => SessionInfo(form) == "Ready for connection"));
    }

    [Fact]
    public void SavedComputers_ChecksTheId_ListsInSentenceCase_AndAreKept()
    {
        var form = StartMainForm();
        var partnerId = Ui.Field<TextBox>(form, "_txtPartnerId");
        var save = Ui.Find<Button>(form, b => b.Text == "Save");

        Ui.Do(form, () => partnerId.Text = "12345");
        Ui.Post(form, ((Button)save).PerformClick);
        DismissMessage("SyreVia", "9-digit Partner Desk ID");

        Ui.Do(form, () => { partnerId.Text = "987654321"; Ui.Field<TextBox>(form, "_txtPartnerPass").Text = "123456"; });
        Ui.Post(form, ((Button)save).PerformClick);
        AnswerPrompt("Save Computer", "my OFFICE pc");
        var grid = Ui.Field<DataGridView>(form, "_gridAddressBook");
        Assert.True(WaitFor(() => Ui.Get(form, () => grid.Rows.Count) == 1));
        Assert.Equal(new object[] { "My office pc", "987 654 321" }, Ui.Get(form, () => new[] { grid.Rows[0].Cells[0].Value, grid.Rows[0].Cells[1].Value }));

        Ui.Close(form);
        form = StartMainForm();
        grid = Ui.Field<DataGridView>(form, "_gridAddressBook");
        Assert.Equal(1, Ui.Get(form, () => grid.Rows.Count));
        Ui.Do(form, () => grid.Rows[0].Selected = true);
        ClickMenu(grid.ContextMenuStrip, "Delete Saved Computer");
        Assert.Equal(0, Ui.Get(form, () => grid.Rows.Count));
        Assert.Empty(SyreViaConfig.LoadOrCreate().AddressBook);
    }

    [Fact]
    public void Tray_MinimizeHides_AndOpenRestores()
    {
        var form = StartMainForm();
        Click(Ui.Find<Button>(form, b => b.Text == "─"));
        Assert.False(Ui.Get(form, () => form.Visible));
        ClickMenu(Ui.Field<NotifyIcon>(form, "_trayIcon").ContextMenuStrip, "Open SyreVia");
        Assert.True(Ui.Get(form, () => form.Visible));
        ClickMenu(Ui.Field<NotifyIcon>(form, "_trayIcon").ContextMenuStrip, "Exit SyreVia");
        Assert.True(form.IsDisposed);
    }

    [Fact]
    public void ReceivedFiles_OpensTheFolderInTheFileManager()
    {
        var bin = Path.Combine(Home, "bin");
        var opened = Path.Combine(Home, "opened.txt");
        Directory.CreateDirectory(bin);
        File.WriteAllText(Path.Combine(bin, "explorer.exe"), $"#!/bin/sh\necho \"$@\" > '{opened}.part' && mv '{opened}.part' '{opened}'\n");
        System.Diagnostics.Process.Start("chmod", $"+x {bin}/explorer.exe").WaitForExit();
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try
        {
            var form = StartMainForm();
            Click(Ui.Find<Button>(form, b => b.Text == "Received Files"));
            Assert.True(WaitFor(() => File.Exists(opened)));
            Assert.Equal(Win32Engine.GetReceivedFilesDirectory(), File.ReadAllText(opened).Trim());
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }

    [Fact]
    public void RelayDrop_WatchdogRegistersAgain_AndASecondRelayOnThePortIsNoError()
    {
        var form = StartMainForm();
        using (new EmbeddedLocalRelayServer()) { }

        Ui.Field<EmbeddedLocalRelayServer>(form, "_embeddedRelay").Dispose();
        using var replacement = new EmbeddedLocalRelayServer();
        Assert.True(WaitFor(() => Status(form) == "Offline", 5000));
        Assert.True(WaitFor(() => Status(form) == "Online", 10000));
        Assert.True(Ui.Get(form, () => Ui.Field<SyreViaHostClient>(form, "_hostClient").IsConnected));
    }
    [Fact]
    public async Task Viewer_ShowsThePartner_SendsInputAndFiles_AndReportsRefusalsAndTheEnd()
    {
        var form = StartMainForm();
        using var host = new SyreViaHostClient("123456789", "111111", string.Empty);
        var files = new ConcurrentQueue<string>();
        host.OnIncomingSessionStarted += (_, _) => host.ApplySessionPermissions(true, true);
        host.OnFileReceivedNotification += files.Enqueue;
        Assert.True(await host.ConnectAndRegisterAsync(EmbeddedLocalRelayServer.DefaultLocalUrl, false));

        void Connect(string id, string password) => Ui.Do(form, () =>
        {
            Ui.Field<TextBox>(form, "_txtPartnerId").Text = id;
            Ui.Field<TextBox>(form, "_txtPartnerPass").Text = password;
            Ui.Find<Button>(form, b => b.Text == "Connect").PerformClick();
        });
        Connect("123 456 789", "999999");
        DismissMessage("SyreVia Authentication", "Wrong password");
        Connect("111 222 333", "111111");
        DismissMessage("SyreVia Authentication", "not online");

        Connect("123 456 789", "111111");
        var viewer = (RemoteViewerForm)Ui.WaitForWindow($"SyreVia – {Environment.MachineName} (123 456 789)");
        var screen = Ui.Field<PictureBox>(viewer, "_screenBox");
        Assert.True(WaitFor(() => Ui.Get(viewer, () => screen.Image != null)));
        Assert.False(Ui.Get(form, () => form.Visible));

        void Raise(Control target, string method, EventArgs args) => Ui.Do(viewer, () =>
            typeof(Control).GetMethod(method, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.Invoke(target, new object[] { args }));
        var center = Ui.Get(viewer, () => new Point(screen.Width / 2, screen.Height / 2));
        Raise(screen, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, center.X, center.Y, 0));
        Raise(viewer, "OnKeyDown", new KeyEventArgs(Keys.A));
        Assert.True(WaitFor(() => User32Calls().Contains("keybd_event 65 0 0x0 0")));
        Assert.Contains("mouse_event 0x0002 0 0 0 0", User32Calls());

        // Ctrl+C: the host copies, and its copied file comes over into the received folder.
        var hostFile = Path.Combine(Home, "host-copied.txt");
        File.Delete(Path.Combine(Win32Engine.GetReceivedFilesDirectory(), "host-copied.txt"));
        File.WriteAllText(hostFile, "from the host");
        Ui.Do(viewer, () => Clipboard.SetFileDropList(new System.Collections.Specialized.StringCollection { hostFile }));
        Raise(viewer, "OnKeyDown", new KeyEventArgs(Keys.Control | Keys.C));
        Assert.True(WaitFor(() => File.Exists(Path.Combine(Win32Engine.GetReceivedFilesDirectory(), "host-copied.txt"))));
        Assert.Contains("keybd_event 67 0 0x0 0", User32Calls());

        // As a user does: bring the auto-hidden toolbar down, then click View Only.
        Ui.Do(viewer, () =>
        {
            typeof(RemoteViewerForm).GetMethod("ShowRdpToolbar", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.Invoke(viewer, null);
            Ui.Field<Panel>(viewer, "_topToolbar").Controls.OfType<Button>().First(b => b.Text == "View Only").PerformClick();
        });
        Raise(viewer, "OnKeyDown", new KeyEventArgs(Keys.B));

        var dropped = Path.Combine(Home, "dropped.txt");
        File.WriteAllText(dropped, "from the viewer");
        Raise(viewer, "OnDragDrop", new DragEventArgs(new DataObject(DataFormats.FileDrop, new[] { dropped }), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy));
        var received = Path.Combine(Win32Engine.GetReceivedFilesDirectory(), "dropped.txt");
        Assert.True(WaitFor(() => files.Contains(received)));
        Assert.DoesNotContain("keybd_event 66 0 0x0 0", User32Calls());

        // A corrupt frame and a malformed message are skipped: the viewer still hears the end.
        var session = Ui.Field<System.Collections.IDictionary>(host, "_sessions").Keys.Cast<object>().Single();
        var peer = (RelayPeer)session.GetType().GetProperty("Peer")!.GetValue(session)!;
        await peer.SendRawAsync(new byte[] { 1, 0, 0 }, System.Net.WebSockets.WebSocketMessageType.Binary, true);
        await peer.SendJsonAsync(new { type = "clipboard_text" });
        await host.DisconnectAllViewersAsync();
        DismissMessage("SyreVia Session Ended", "host ended");
        Assert.True(WaitFor(() => viewer.IsDisposed && Ui.Get(form, () => form.Visible)));
    }
}
