/*
 * Shows a live remote screen in a window and turns local mouse, keyboard, clipboard, chat and file
 * actions into messages for a partner reached through a WebSocket relay. When the form is first
 * shown, it connects, sends the target id and password, and starts a background receive loop. That
 * loop decodes binary screen frames, file packets and JSON text messages, and hands screen, chat
 * and dialog updates back to the UI thread with BeginInvoke. All outgoing traffic goes through
 * SendJsonAsync or SendBinaryAsync into SendRawAsync, where one semaphore lets only one send run
 * at a time. A floating toolbar at the top edge hides itself on a timer, and its menus and toggles
 * share the _isMenuOpen, _isToolbarPinned and _isViewOnly flags with the input handlers. Closing
 * the form stops the timer and cancels and disposes the socket, which ends the receive loop.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Net.Security;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using SyreVia.Desktop.Native;

namespace SyreVia.Desktop.UI;

public sealed class RemoteViewerForm : Form
{
    /// <summary>
    /// _relayUrl and _password are used only when the session starts, while _targetId is also shown
    /// in the title and status text.
    /// </summary>
    private readonly string _relayUrl;
    private readonly string _targetId;
    private readonly string _password;

    /// <summary>
    /// Both are created in StartViewerSessionAsync when the form is shown and torn down in
    /// CleanupConnection. _ws is null before connecting and after closing, and SendRawAsync and the
    /// receive loop both check for that.
    /// </summary>
    private ClientWebSocket? _ws;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Serializes sends, since ClientWebSocket allows only one send at a time while input handlers,
    /// menus, chat and the receive loop may all send at once.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);

    /// <summary>
    /// Largest file accepted for sending: 45 × 1024 × 1024 = 47,185,920 bytes. The incoming limit
    /// adds 1 MiB on top, giving 48,234,496 bytes, so a received message can hold a full-size file
    /// plus 1 MiB more.
    /// </summary>
    private const long MaxFilePacketBytes = 45L * 1024L * 1024L;
    private const long MaxIncomingMessageBytes = MaxFilePacketBytes + 1024L * 1024L;

    private readonly Panel _topToolbar;
    private readonly Panel _topHoverTab;
    private readonly Label _lblStatus;
    private readonly System.Windows.Forms.Timer _autoHideTimer;
    /// <summary>
    /// _isToolbarPinned and _isMenuOpen both stop the auto-hide timer from hiding the toolbar.
    /// _isViewOnly stops the mouse and key handlers from sending input.
    /// </summary>
    private bool _isToolbarPinned;
    private bool _isMenuOpen;
    private bool _isViewOnly;

    /// <summary>
    /// Toolbar and button palette. RdpBarBg is also the colour each button clears to before
    /// painting its rounded shape, so the corners outside the shape match the bar.
    /// </summary>
    private static readonly Color RdpBarBg = Color.FromArgb(14, 14, 16);
    private static readonly Color RdpBarBorder = Color.FromArgb(58, 58, 66);
    private static readonly Color RdpBtnIdle = Color.FromArgb(28, 28, 32);
    private static readonly Color RdpBtnHover = Color.FromArgb(48, 48, 56);
    private static readonly Color RdpBtnActive = Color.FromArgb(22, 101, 52);
    private static readonly Color RdpBtnBorder = Color.FromArgb(68, 68, 78);

    private readonly DoubleBufferedPictureBox _screenBox;
    private readonly Panel _chatDrawer;
    private readonly RichTextBox _txtChatHistory;
    private readonly TextBox _txtChatInput;
    /// <summary>
    /// Time of the last mouse move sent, used to throttle moves; MinValue lets the first move go
    /// out at once.
    /// </summary>
    private DateTime _lastMouseMoveSent = DateTime.MinValue;
    /// <summary>
    /// Frame and byte counters for the current window of one second or more, read and reset only by
    /// the receive loop.
    /// </summary>
    private int _frameCount = 0;
    private long _bytesReceivedWindow = 0;
    private DateTime _lastFpsCalc = DateTime.UtcNow;
    private bool _isFullScreen = false;
    /// <summary>
    /// Partner machine name reported in connect_result; until then the default appears in status
    /// text.
    /// </summary>
    private string _remoteMachineName = "Remote PC";

    /// <summary>
    /// Raised on the UI thread once the relay reports a successful connect_result.
    /// </summary>
    public event Action? OnConnectionSucceeded;

    /// <summary>
    /// Builds every control and wires every handler but opens no connection; the socket is created
    /// only when the Shown event fires.
    /// </summary>
    public RemoteViewerForm(string relayUrl, string targetId, string password)
    {
        _relayUrl = relayUrl;
        _targetId = targetId;
        _password = password;

        Text = $"SyreVia – Connecting to {targetId}...";
        Size = new Size(1280, 780);
        MinimumSize = new Size(820, 540);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(8, 8, 10);
        // KeyPreview lets the form's KeyDown and KeyUp see keys before the focused child control,
        // which is how keystrokes reach the partner; AllowDrop enables the file drop handlers.
        KeyPreview = true;
        AllowDrop = true;
        TrySetWindowIcon();

        // Zoom keeps the aspect ratio and letterboxes the frame; TryMapPictureBoxPointToNormalized
        // repeats that layout to map pointer positions back onto the remote image.
        _screenBox = new DoubleBufferedPictureBox
        {
            Dock = DockStyle.Fill,
            BackColor = Color.FromArgb(8, 8, 10),
            SizeMode = PictureBoxSizeMode.Zoom,
            TabStop = true
        };

        // ========================================================================
        // 1. PULL-DOWN TAB
        // ========================================================================
        _topHoverTab = new Panel
        {
            Size = new Size(180, 6),
            BackColor = Color.FromArgb(24, 24, 28),
            Cursor = Cursors.Hand,
            Visible = false
        };
        // Draws a red accent line inset 50 px from each side, so on the 180 px tab it runs from x
        // = 50 to x = 130.
        _topHoverTab.Paint += (_, e) =>
        {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using var accentPen = new Pen(Color.FromArgb(220, 38, 38), 2f);
            e.Graphics.DrawLine(accentPen, 50, 2, _topHoverTab.Width - 50, 2);
        };
        _topHoverTab.MouseEnter += (_, _) => ShowRdpToolbar();
        _topHoverTab.Click += (_, _) => ShowRdpToolbar();

        // ========================================================================
        // 2. TOP TOOLBAR
        // ========================================================================
        _topToolbar = new Panel
        {
            Size = new Size(650, 36),
            BackColor = RdpBarBg
        };
        // Draws only the left, right and bottom edges; the top edge sits against the top of the
        // window.
        _topToolbar.Paint += (_, e) =>
        {
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using var borderPen = new Pen(RdpBarBorder, 1.2f);
            g.DrawLine(borderPen, 0, 0, 0, _topToolbar.Height - 1);
            g.DrawLine(borderPen, _topToolbar.Width - 1, 0, _topToolbar.Width - 1, _topToolbar.Height - 1);
            g.DrawLine(borderPen, 0, _topToolbar.Height - 1, _topToolbar.Width - 1, _topToolbar.Height - 1);
        };

        // The pinned state is stored in Tag as "active", which the button's painter reads to draw
        // the green toggled look.
        var btnPin = CreateStylishRdpButton("📌", new Point(8, 5), new Size(30, 26), RdpBtnIdle);
        var toolTip = new ToolTip(); toolTip.SetToolTip(btnPin, "Pin / Auto-Hide Toolbar");
        btnPin.Click += (_, _) =>
        {
            _isToolbarPinned = !_isToolbarPinned;
            btnPin.Tag = _isToolbarPinned ? "active" : null;
            btnPin.Invalidate();
        };

        _lblStatus = new Label
        {
            Text = $"● {targetId}",
            ForeColor = Color.FromArgb(74, 222, 128),
            BackColor = Color.Transparent,
            Font = ErpTheme.CreateFont(8.5f, FontStyle.Bold),
            AutoSize = false,
            Size = new Size(192, 24),
            TextAlign = ContentAlignment.MiddleLeft,
            Location = new Point(44, 6)
        };
        ErpTheme.EnableDragMove(_lblStatus, this);
        ErpTheme.EnableDragMove(_topToolbar, this);

        var btnQuality = CreateStylishRdpButton("Ultra HD ▾", new Point(240, 5), new Size(88, 26), RdpBtnIdle);
        var qualityMenu = CreateDarkContextMenu();
        // Each quality entry relabels the button and sends set_quality with a JPEG quality and a
        // scale; Balanced, for example, asks for quality 72 at 90% size. Focus then returns to the
        // screen so keys keep reaching the partner.
        qualityMenu.Items.Add("Ultra HD (Native 100% • Max Clarity)", null, async (_, _) => { btnQuality.Text = "Ultra HD ▾"; await SendJsonAsync(new { type = "set_quality", jpegQuality = 95L, scale = 1.0 }); _screenBox.Focus(); });
        qualityMenu.Items.Add("High Quality (HD 100%)", null, async (_, _) => { btnQuality.Text = "HD Quality ▾"; await SendJsonAsync(new { type = "set_quality", jpegQuality = 88L, scale = 1.0 }); _screenBox.Focus(); });
        qualityMenu.Items.Add("Balanced (Fast)", null, async (_, _) => { btnQuality.Text = "Balanced ▾"; await SendJsonAsync(new { type = "set_quality", jpegQuality = 72L, scale = 0.90 }); _screenBox.Focus(); });
        qualityMenu.Items.Add("Low Bandwidth", null, async (_, _) => { btnQuality.Text = "Low BW ▾"; await SendJsonAsync(new { type = "set_quality", jpegQuality = 50L, scale = 0.75 }); _screenBox.Focus(); });
        // _isMenuOpen is set before showing and cleared on Closed, so the auto-hide timer cannot
        // hide the toolbar while one of its menus is dropped down.
        btnQuality.Click += (_, _) => { _isMenuOpen = true; qualityMenu.Show(btnQuality, new Point(0, btnQuality.Height)); };
        qualityMenu.Closed += (_, _) => _isMenuOpen = false;

        var btnFiles = CreateStylishRdpButton("📁 Files", new Point(332, 5), new Size(64, 26), RdpBtnIdle);
        btnFiles.Click += async (_, _) => await PromptAndSendFilesAsync();

        var btnActions = CreateStylishRdpButton("⚡ Actions ▾", new Point(400, 5), new Size(80, 26), RdpBtnIdle);
        var actionsMenu = CreateDarkContextMenu();
        // Each entry sends a named shortcut action; the key combination in the label is not
        // pressed locally.
        actionsMenu.Items.Add("Open Remote Task Manager (Ctrl+Shift+Esc)", null, async (_, _) => await SendShortcutAsync("TaskManager"));
        actionsMenu.Items.Add("Show Remote Desktop (Win+D)", null, async (_, _) => await SendShortcutAsync("ShowDesktop"));
        actionsMenu.Items.Add("Open Remote Run Dialog (Win+R)", null, async (_, _) => await SendShortcutAsync("RunDialog"));
        actionsMenu.Items.Add("Close Remote Active Window (Alt+F4)", null, async (_, _) => await SendShortcutAsync("AltF4"));
        actionsMenu.Items.Add(new ToolStripSeparator());
        // Opens the folder returned by Win32Engine.GetReceivedFilesDirectory in Explorer.
        actionsMenu.Items.Add("Open Local Received Files Folder", null, (_, _) => Process.Start("explorer.exe", Win32Engine.GetReceivedFilesDirectory()));
        btnActions.Click += (_, _) => { _isMenuOpen = true; actionsMenu.Show(btnActions, new Point(0, btnActions.Height)); };
        actionsMenu.Closed += (_, _) => _isMenuOpen = false;

        var btnViewOnly = CreateStylishRdpButton("View Only", new Point(484, 5), new Size(68, 26), RdpBtnIdle);
        // View Only blocks mouse and key input only; the Files button, file drops, chat and both
        // menus still send.
        btnViewOnly.Click += (_, _) => { _isViewOnly = !_isViewOnly; btnViewOnly.Tag = _isViewOnly ? "active" : null; btnViewOnly.Invalidate(); _screenBox.Focus(); };

        var btnChat = CreateStylishRdpButton("💬", new Point(556, 5), new Size(28, 26), RdpBtnIdle);
        toolTip.SetToolTip(btnChat, "Live Session Chat");
        // Toggles the chat drawer and moves focus to its input or back to the screen; the receive
        // loop also opens the drawer when a chat message arrives.
        btnChat.Click += (_, _) => { _chatDrawer.Visible = !_chatDrawer.Visible; btnChat.Tag = _chatDrawer.Visible ? "active" : null; btnChat.Invalidate(); if(_chatDrawer.Visible) _txtChatInput.Focus(); else _screenBox.Focus(); };

        var btnFull = CreateStylishRdpButton("⛶", new Point(588, 5), new Size(26, 26), RdpBtnIdle);
        toolTip.SetToolTip(btnFull, "Toggle Fullscreen");
        btnFull.Click += (_, _) => ToggleFullScreen();

        // The danger style paints the red base colour, with brighter hover and darker pressed
        // shades, in place of the toggle colours.
        var btnClose = CreateStylishRdpButton("✕", new Point(618, 5), new Size(26, 26), Color.FromArgb(220, 38, 38), isDanger: true);
        toolTip.SetToolTip(btnClose, "Disconnect Session");
        btnClose.Click += (_, _) => Close();

        _topToolbar.Controls.AddRange(new Control[] { btnPin, _lblStatus, btnQuality, btnFiles, btnActions, btnViewOnly, btnChat, btnFull, btnClose });

        // ========================================================================
        // 3. CHAT DRAWER (RIGHT PANEL)
        // ========================================================================
        _chatDrawer = new Panel { Dock = DockStyle.Right, Width = 270, BackColor = RdpBarBg, Visible = false, Padding = new Padding(8) };
        var lblChat = new Label { Text = "Live Session Chat", Dock = DockStyle.Top, Height = 26, ForeColor = Color.White, Font = ErpTheme.CreateFont(9f, FontStyle.Bold) };
        
        var chatInputPanel = new Panel { Dock = DockStyle.Bottom, Height = 32 };
        _txtChatInput = new TextBox { Dock = DockStyle.Fill, BackColor = Color.FromArgb(28, 28, 32), ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle, Font = ErpTheme.CreateFont(9f, FontStyle.Regular) };
        // Enter with non-blank text sends the trimmed message, and SuppressKeyPress keeps the
        // TextBox from handling the Enter itself. The message is echoed locally as "You", while
        // the partner receives this machine's name as sender.
        _txtChatInput.KeyDown += async (_, e) =>
        {
            if (e.KeyCode == Keys.Enter && !string.IsNullOrWhiteSpace(_txtChatInput.Text))
            {
                e.SuppressKeyPress = true;
                var msg = _txtChatInput.Text.Trim();
                _txtChatInput.Clear();
                AppendChat("You", msg);
                await SendJsonAsync(new { type = "chat_msg", sender = Environment.MachineName, text = msg });
            }
        };
        chatInputPanel.Controls.Add(_txtChatInput);

        _txtChatHistory = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true, BackColor = Color.FromArgb(22, 22, 26), ForeColor = Color.White, BorderStyle = BorderStyle.None, Font = ErpTheme.CreateFont(9f, FontStyle.Regular) };
        _chatDrawer.Controls.Add(_txtChatHistory);
        _chatDrawer.Controls.Add(chatInputPanel);
        _chatDrawer.Controls.Add(lblChat);

        // Every 450 ms the toolbar is hidden once the cursor is more than 18 px below it; with the
        // 36 px bar that is any client Y above 54. Pinning, an open menu or an already hidden
        // toolbar skips the check.
        _autoHideTimer = new System.Windows.Forms.Timer { Interval = 450 };
        _autoHideTimer.Tick += (_, _) =>
        {
            if (IsDisposed || _isToolbarPinned || _isMenuOpen || !_topToolbar.Visible) return;
            if (PointToClient(Cursor.Position).Y > _topToolbar.Height + 18) HideRdpToolbar();
        };

        BindScreenMouseAndKeyboardEvents();

        Controls.Add(_topToolbar);
        Controls.Add(_topHoverTab);
        Controls.Add(_chatDrawer);
        Controls.Add(_screenBox);

        // Raised above the docked screen and chat panels so the toolbar and tab float over the
        // image.
        _topToolbar.BringToFront();
        _topHoverTab.BringToFront();

        Resize += (_, _) => PositionCenteredRdpToolbar();
        // Runs when the window first appears, in this order: centre the toolbar, start auto-hide,
        // then connect.
        Shown += async (_, _) =>
        {
            PositionCenteredRdpToolbar();
            _autoHideTimer.Start();
            await StartViewerSessionAsync();
        };
        // Cancelling and disposing the socket ends the pending ReceiveAsync, so the receive loop
        // exits with the form.
        FormClosing += (_, _) => { _autoHideTimer.Stop(); CleanupConnection(); };
    }

    /// <summary>
    /// Centres the toolbar and hover tab along the top edge. With a 1264 px client the toolbar goes
    /// to x = (1264 − 650) / 2 = 307 and the tab to (1264 − 180) / 2 = 542; Math.Max pins either to
    /// 0 when the client is narrower.
    /// </summary>
    private void PositionCenteredRdpToolbar()
    {
        int tx = Math.Max(0, (ClientSize.Width - _topToolbar.Width) / 2);
        _topToolbar.Location = new Point(tx, 0);

        int hx = Math.Max(0, (ClientSize.Width - _topHoverTab.Width) / 2);
        _topHoverTab.Location = new Point(hx, 0);
    }

    /// <summary>
    /// The toolbar and tab are never visible together: showing one hides the other, and this method
    /// and HideRdpToolbar are the only places that switch them.
    /// </summary>
    private void ShowRdpToolbar()
    {
        _topHoverTab.Visible = false;
        _topToolbar.Visible = true;
        _topToolbar.BringToFront();
    }

    private void HideRdpToolbar()
    {
        _topToolbar.Visible = false;
        _topHoverTab.Visible = true;
        _topHoverTab.BringToFront();
    }

    /// <summary>
    /// Shared style for the quality and action drop-downs; no item carries an image, so the image
    /// margin is turned off.
    /// </summary>
    private static ContextMenuStrip CreateDarkContextMenu()
    {
        return new ContextMenuStrip
        {
            BackColor = Color.FromArgb(24, 24, 28),
            ForeColor = Color.White,
            Font = ErpTheme.CreateFont(8.75f, FontStyle.Regular),
            ShowImageMargin = false
        };
    }

    /// <summary>
    /// Builds a flat button that paints itself entirely. The built-in hover and press colours are
    /// made transparent, and hover and pressed state live in two locals captured by the handlers,
    /// one pair per button.
    /// </summary>
    private static Button CreateStylishRdpButton(string text, Point location, Size size, Color baseColor, bool isDanger = false)
    {
        var btn = new Button
        {
            Text = text,
            Location = location,
            Size = size,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.Transparent,
            ForeColor = Color.White,
            Font = ErpTheme.CreateFont(8.25f, FontStyle.Bold),
            Cursor = Cursors.Hand,
            UseMnemonic = false
        };

        btn.FlatAppearance.BorderSize = 0;
        btn.FlatAppearance.MouseOverBackColor = Color.Transparent;
        btn.FlatAppearance.MouseDownBackColor = Color.Transparent;

        bool isHovered = false;
        bool isPressed = false;

        btn.MouseEnter += (_, _) => { isHovered = true; btn.Invalidate(); };
        btn.MouseLeave += (_, _) => { isHovered = false; isPressed = false; btn.Invalidate(); };
        btn.MouseDown += (_, _) => { isPressed = true; btn.Invalidate(); };
        btn.MouseUp += (_, _) => { isPressed = false; btn.Invalidate(); };
        btn.TextChanged += (_, _) => btn.Invalidate();

        btn.Paint += (_, e) =>
        {
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(RdpBarBg);

            // The arcs use an 8 × 8 box, so each corner is a quarter circle of radius 4 px, traced
            // clockwise from the top-left.
            var rect = new Rectangle(0, 0, btn.Width - 1, btn.Height - 1);
            int radius = 8;
            using var path = new GraphicsPath();
            path.AddArc(rect.X, rect.Y, radius, radius, 180, 90);
            path.AddArc(rect.Right - radius, rect.Y, radius, radius, 270, 90);
            path.AddArc(rect.Right - radius, rect.Bottom - radius, radius, radius, 0, 90);
            path.AddArc(rect.X, rect.Bottom - radius, radius, radius, 90, 90);
            path.CloseFigure();

            // Colour choice runs in the order danger, toggled, plain: a danger button ignores Tag,
            // and a toggled button ignores the pressed state.
            bool toggled = object.Equals(btn.Tag, "active");
            Color bg, border;
            if (isDanger)
            {
                bg = isPressed ? Color.FromArgb(153, 27, 27) : isHovered ? Color.FromArgb(239, 68, 68) : baseColor;
                border = Color.FromArgb(248, 113, 113);
            }
            else if (toggled)
            {
                bg = isHovered ? Color.FromArgb(21, 128, 61) : RdpBtnActive;
                border = Color.FromArgb(74, 222, 128);
            }
            else
            {
                bg = isPressed ? Color.FromArgb(63, 63, 70) : isHovered ? RdpBtnHover : baseColor;
                border = isHovered ? Color.FromArgb(113, 113, 122) : RdpBtnBorder;
            }

            using (var brush = new SolidBrush(bg)) g.FillPath(brush, path);
            using (var pen = new Pen(border, 1f)) g.DrawPath(pen, path);

            TextRenderer.DrawText(g, btn.Text, btn.Font, new Rectangle(0, 0, btn.Width, btn.Height), Color.White,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
        };

        return btn;
    }

    private void BindScreenMouseAndKeyboardEvents()
    {
        // A move within 8 px of the top reveals a hidden toolbar, even in view-only mode. After
        // that, moves are sent at most once per 28 ms (about 35 per second), and only over the
        // image area.
        _screenBox.MouseMove += async (_, e) =>
        {
            if (e.Y <= 8 && !_topToolbar.Visible) ShowRdpToolbar();

            if (_isViewOnly) return;
            if ((DateTime.UtcNow - _lastMouseMoveSent).TotalMilliseconds < 28) return;
            if (TryMapPictureBoxPointToNormalized(e.Location, out var nx, out var ny))
            {
                // The timestamp is taken only when a move is actually sent, so moves over
                // letterbox bars do not start the throttle window.
                _lastMouseMoveSent = DateTime.UtcNow;
                await SendJsonAsync(new { type = "mouse", action = "move", nx, ny });
            }
        };

        _screenBox.MouseDown += async (_, e) =>
        {
            // Focus is taken first so that later key presses reach the form's handlers, which
            // ignore keys while the chat box has focus.
            _screenBox.Focus();
            if (_isViewOnly) return;
            if (TryMapPictureBoxPointToNormalized(e.Location, out var nx, out var ny))
            {
                // Any button other than Right or Middle, including the extra side buttons, is
                // reported as left.
                string btn = e.Button == MouseButtons.Right ? "right" : e.Button == MouseButtons.Middle ? "middle" : "left";
                await SendJsonAsync(new { type = "mouse", action = "down", nx, ny, button = btn });
            }
        };

        _screenBox.MouseUp += async (_, e) =>
        {
            if (_isViewOnly) return;
            if (TryMapPictureBoxPointToNormalized(e.Location, out var nx, out var ny))
            {
                string btn = e.Button == MouseButtons.Right ? "right" : e.Button == MouseButtons.Middle ? "middle" : "left";
                await SendJsonAsync(new { type = "mouse", action = "up", nx, ny, button = btn });
            }
        };

        // Delta is passed through as given, so one notch on a common wheel arrives as ±120.
        _screenBox.MouseWheel += async (_, e) =>
        {
            if (_isViewOnly) return;
            if (TryMapPictureBoxPointToNormalized(e.Location, out var nx, out var ny))
                await SendJsonAsync(new { type = "mouse", action = "wheel", nx, ny, delta = e.Delta });
        };

        // Keys go out as raw key codes with separate down and up events, so modifiers such as Ctrl
        // travel as their own key events. Typing in the chat box and view-only mode forward
        // nothing.
        KeyDown += async (_, e) =>
        {
            if (_txtChatInput.Focused || _isViewOnly) return;

            // Ctrl+V is handled locally: files or text on the local clipboard are pushed to the
            // partner, and the V key itself is not sent.
            if (e.Control && e.KeyCode == Keys.V)
            {
                e.Handled = true; e.SuppressKeyPress = true;
                await PerformAnyDeskPasteToRemoteAsync();
                return;
            }
            // Ctrl+C asks the partner to copy, waits 140 ms, then requests the partner's
            // clipboard; the reply comes back as clipboard_text and the receive loop hands it to
            // Win32Engine.SetClipboardTextSafe.
            if (e.Control && e.KeyCode == Keys.C)
            {
                e.Handled = true; e.SuppressKeyPress = true;
                await SendShortcutAsync("CtrlC");
                await Task.Delay(140);
                await SendJsonAsync(new { type = "request_host_clipboard" });
                return;
            }
            // Handled and SuppressKeyPress keep the key from also acting on local controls.
            e.Handled = true;
            e.SuppressKeyPress = true;
            await SendJsonAsync(new { type = "key", keyCode = (int)e.KeyCode, isDown = true });
        };

        KeyUp += async (_, e) =>
        {
            if (_txtChatInput.Focused || _isViewOnly) return;
            // The up events for Ctrl+V and Ctrl+C are dropped because their down events were never
            // sent, which keeps down and up pairs matched on the partner.
            if (e.Control && (e.KeyCode == Keys.V || e.KeyCode == Keys.C)) return;
            e.Handled = true;
            await SendJsonAsync(new { type = "key", keyCode = (int)e.KeyCode, isDown = false });
        };

        DragEnter += (_, e) =>
        {
            // Only file drops are accepted, and only as copies.
            if ((e.Data?.GetDataPresent(DataFormats.FileDrop) ?? false)) e.Effect = DragDropEffects.Copy;
        };

        DragDrop += async (_, e) =>
        {
            // Drops use the same transfer as the Files button and are not blocked by view-only
            // mode.
            if (e.Data?.GetData(DataFormats.FileDrop) is not string[] droppedFiles || droppedFiles.Length == 0) return;
            await TransferFilesToRemoteClipboardAsync(droppedFiles);
        };
    }

    /// <summary>
    /// Files on the local clipboard take priority over text, and nothing is sent when there are
    /// neither. Text is sent as a clipboard_text message with autoPaste = true, not as key presses.
    /// </summary>
    private async Task PerformAnyDeskPasteToRemoteAsync()
    {
        var localFiles = Win32Engine.GetClipboardCopiedFilesSafe();
        if (localFiles.Count > 0)
        {
            await TransferFilesToRemoteClipboardAsync(localFiles);
            return;
        }
        var localText = Win32Engine.GetClipboardTextSafe();
        if (!string.IsNullOrEmpty(localText)) await SendJsonAsync(new { type = "clipboard_text", text = localText, autoPaste = true });
    }

    private async Task PromptAndSendFilesAsync()
    {
        // Cancelling the dialog or choosing nothing returns without sending.
        using var ofd = new OpenFileDialog { Title = "Select File(s) to Copy-Paste to Remote Computer", Multiselect = true };
        if (ofd.ShowDialog(this) != DialogResult.OK || ofd.FileNames.Length == 0) return;
        await TransferFilesToRemoteClipboardAsync(ofd.FileNames);
    }

    /// <summary>
    /// Sends each file as its own binary message, one after another, reading each whole file into
    /// memory first. A missing file is skipped silently, a file over 45 MiB gets a warning and is
    /// skipped, and any other failure is reported for that file while the rest still go.
    /// </summary>
    private async Task TransferFilesToRemoteClipboardAsync(IEnumerable<string> filePaths)
    {
        foreach (var srcPath in filePaths)
        {
            try
            {
                var fi = new FileInfo(srcPath);
                if (!fi.Exists) continue;
                if (fi.Length > MaxFilePacketBytes)
                {
                    MessageBox.Show(this, $"File '{fi.Name}' exceeds 45 MB single-packet limit.", "SyreVia File Transfer", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    continue;
                }
                // The label shows the file name during the send and returns to the machine name
                // and id afterwards, on failure as well.
                UpdateStatusText($"● Sending {fi.Name}...");
                byte[] fileData = await File.ReadAllBytesAsync(srcPath);
                byte[] packet = Win32Engine.EncodeFilePacket(fi.Name, fileData);
                await SendBinaryAsync(packet);
                UpdateStatusText($"● {_remoteMachineName} ({_targetId})");
            }
            catch (Exception ex)
            {
                UpdateStatusText($"● {_remoteMachineName} ({_targetId})");
                MessageBox.Show(this, $"File '{Path.GetFileName(srcPath)}' was not sent:\n{ex.Message}", "SyreVia File Transfer", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        _screenBox.Focus();
    }

    private async Task StartViewerSessionAsync()
    {
        // The certificate callback accepts the relay's TLS certificate only when no policy errors
        // are reported.
        _cts = new CancellationTokenSource();
        _ws = new ClientWebSocket();
        _ws.Options.RemoteCertificateValidationCallback = (_, _, _, errors) => errors == SslPolicyErrors.None;

        try
        {
            await _ws.ConnectAsync(new Uri(_relayUrl), _cts.Token);
            // The first message names the target and carries the password; the receive loop waits
            // for connect_result to learn whether it was accepted. The machine name is sent as
            // "HOST (user)".
            await SendJsonAsync(new { type = "connect_partner", targetId = _targetId, password = _password, machineName = $"{Environment.MachineName} ({Environment.UserName})" });
            // The receive loop runs on the thread pool and is not awaited, so this method returns
            // once the login message is sent.
            _ = Task.Run(() => ReceiveLoopAsync(_cts.Token));
        }
        catch (Exception ex)
        {
            // A bad URL or failed connect shows the error and closes the viewer; send errors are
            // swallowed inside SendRawAsync and do not reach here.
            MessageBox.Show(this, $"Could not connect to Relay Server:\n{ex.Message}", "SyreVia Connection Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            Close();
        }
    }

    /// <summary>
    /// Reads one whole WebSocket message at a time, then dispatches on its kind: binary messages
    /// start with a type byte, text messages are JSON with a "type" field. The loop ends on a Close
    /// message, a rejected login, session_ended, cancellation or a socket error, which the outer
    /// catch swallows.
    /// </summary>
    private async Task ReceiveLoopAsync(CancellationToken ct)
    {
        // 512 KiB receive chunk; a larger message arrives over several ReceiveAsync calls and is
        // appended until EndOfMessage.
        var buffer = new byte[512 * 1024];
        try
        {
            while (_ws != null && _ws.State == WebSocketState.Open && !ct.IsCancellationRequested)
            {
                using var ms = new MemoryStream();
                WebSocketReceiveResult res;
                bool oversized = false;
                do
                {
                    res = await _ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
                    if (res.MessageType == WebSocketMessageType.Close) return;
                    if (oversized) continue;
                    // Once a message would pass 48,234,496 bytes, what was gathered is dropped.
                    // The remaining fragments are still read but discarded up to EndOfMessage, so
                    // the next pass starts on a message boundary.
                    if (ms.Length + res.Count > MaxIncomingMessageBytes)
                    {
                        oversized = true;
                        ms.SetLength(0);
                        continue;
                    }
                    ms.Write(buffer, 0, res.Count);
                }
                while (!res.EndOfMessage);

                // An oversized message is skipped entirely.
                if (oversized) continue;

                // A frame or message that cannot be read is skipped, and the session goes on
                // with the next one.
                try
                {
                    byte[] payload = ms.ToArray();
                    // A binary message needs a type byte plus at least one data byte; byte 0 picks
                    // the kind, and 1 means a screen frame.
                    if (res.MessageType == WebSocketMessageType.Binary && payload.Length > 1)
                    {
                        byte type = payload[0];
                        if (type == 1)
                        {
                            // The image is decoded from the bytes after the type byte, then copied
                            // into a new Bitmap, because a GDI+ Bitmap built from a stream stays
                            // tied to that stream and both are disposed here.
                            using var stream = new MemoryStream(payload, 1, payload.Length - 1);
                            using var tempImg = new Bitmap(stream);
                            Bitmap bmpClone = new Bitmap(tempImg);
                            _frameCount++;
                            _bytesReceivedWindow += payload.Length;

                            // Once a second or more has passed, the counters restart and the
                            // status label is rewritten to the machine name and id.
                            double dt = (DateTime.UtcNow - _lastFpsCalc).TotalSeconds;
                            string? fpsText = null;
                            if (dt >= 1.0)
                            {
                                fpsText = $"● {_remoteMachineName} ({_targetId})";
                                _frameCount = 0; _bytesReceivedWindow = 0; _lastFpsCalc = DateTime.UtcNow;
                            }

                            // The swap runs on the UI thread, and the old frame is disposed only
                            // after the PictureBox holds the new one, so the control is not left
                            // pointing at a disposed image.
                            BeginInvoke(new Action(() =>
                            {
                                var oldImg = _screenBox.Image;
                                _screenBox.Image = bmpClone;
                                oldImg?.Dispose();
                                if (fpsText != null) _lblStatus.Text = fpsText;
                            }));
                        }
                        else if (type == Win32Engine.FilePacketType)
                        {
                            // File packets are decoded and passed to
                            // Win32Engine.SaveFileAndSetToWindowsClipboard on this background
                            // thread.
                            var (fn, fd) = Win32Engine.DecodeFilePacket(payload);
                            Win32Engine.SaveFileAndSetToWindowsClipboard(fn, fd);
                        }
                        // Binary messages with any other type byte are ignored.
                        continue;
                    }

                    if (res.MessageType == WebSocketMessageType.Text)
                    {
                        using var doc = JsonDocument.Parse(Encoding.UTF8.GetString(payload));
                        var root = doc.RootElement;
                        // A missing or null "type" becomes an empty string, which matches no
                        // branch, so the message is ignored.
                        string msgType = root.TryGetProperty("type", out var tEl) ? tEl.GetString() ?? "" : "";

                        if (msgType == "connect_result")
                        {
                            // "success" and "message" are read with GetProperty, so a connect_result
                            // without them throws and is skipped like any message that cannot be read.
                            bool ok = root.GetProperty("success").GetBoolean();
                            string msg = root.GetProperty("message").GetString() ?? "";
                            // A rejected login shows the relay's message and closes the window;
                            // returning ends the loop.
                            if (!ok)
                            {
                                BeginInvoke(new Action(() => { MessageBox.Show(this, msg, "SyreVia Authentication", MessageBoxButtons.OK, MessageBoxIcon.Warning); Close(); }));
                                return;
                            }
                            // Falls back to "Remote PC" when machineName is missing or null.
                            _remoteMachineName = root.TryGetProperty("machineName", out var mEl) ? mEl.GetString() ?? "Remote PC" : "Remote PC";
                            // After authentication the "Ultra HD" values that the toolbar label starts
                            // with are requested: quality 95 at full scale.
                            await SendJsonAsync(new { type = "set_quality", jpegQuality = 95L, scale = 1.0 });
                        
                            // Title, status label, success event and focus are all updated
                            // together on the UI thread.
                            BeginInvoke(new Action(() =>
                            {
                                Text = $"SyreVia – {_remoteMachineName} ({_targetId})";
                                _lblStatus.Text = $"● {_remoteMachineName} ({_targetId})";
                                _lblStatus.ForeColor = Color.FromArgb(74, 222, 128);
                                OnConnectionSucceeded?.Invoke();
                                _screenBox.Focus();
                            }));
                        }
                        else if (msgType == "clipboard_text")
                        {
                            // The partner's text is passed to Win32Engine.SetClipboardTextSafe,
                            // with null turned into an empty string.
                            Win32Engine.SetClipboardTextSafe(root.GetProperty("text").GetString() ?? "");
                        }
                        else if (msgType == "chat_msg")
                        {
                            string sender = root.TryGetProperty("sender", out var sEl) ? sEl.GetString() ?? "Partner" : "Partner";
                            string text = root.GetProperty("text").GetString() ?? "";
                            // An incoming message opens the drawer if it is closed, then appends
                            // the line.
                            BeginInvoke(new Action(() => { if (!_chatDrawer.Visible) _chatDrawer.Visible = true; AppendChat(sender, text); }));
                        }
                        else if (msgType == "session_ended")
                        {
                            // Shows the given reason, or "Session ended." when none is given, then
                            // closes the window; returning stops the loop.
                            string reason = root.TryGetProperty("reason", out var rEl) ? rEl.GetString() ?? "Session ended." : "Session ended.";
                            BeginInvoke(new Action(() => { MessageBox.Show(this, reason, "SyreVia Session Ended", MessageBoxButtons.OK, MessageBoxIcon.Information); Close(); }));
                            return;
                        }
                    }
                }
                catch { }
            }
        }
        catch { } 
    }

    /// <summary>
    /// Repeats the Zoom layout to turn a point on the control into 0–1 coordinates on the remote
    /// image. A 1200 × 700 box is relatively narrower than a 1920 × 1080 frame (1.714 &lt; 1.778),
    /// so the image fills the width at 1200 × 675, leaving 12.5 px bars above and below. The point
    /// (600, 350) maps to (0.5, 0.5), while y = 5 lies in a bar and returns false.
    /// </summary>
    private bool TryMapPictureBoxPointToNormalized(Point pt, out double normX, out double normY)
    {
        normX = 0; normY = 0;
        var img = _screenBox.Image;
        // With no frame yet or a zero-sized control there is nothing to map to, so the caller
        // sends no input.
        if (img == null || _screenBox.Width <= 0 || _screenBox.Height <= 0) return false;

        double imageAspect = (double)img.Width / img.Height;
        double destW, destH, offX, offY;

        // A box wider in proportion than the image gets bars on the sides; otherwise the bars go
        // above and below.
        if ((double)_screenBox.Width / _screenBox.Height > imageAspect)
        {
            destH = _screenBox.Height;
            destW = destH * imageAspect;
            offX = (_screenBox.Width - destW) / 2.0;
            offY = 0.0;
        }
        else
        {
            destW = _screenBox.Width;
            destH = destW / imageAspect;
            offX = 0.0;
            offY = (_screenBox.Height - destH) / 2.0;
        }

        if (pt.X < offX || pt.X > offX + destW || pt.Y < offY || pt.Y > offY + destH) return false;

        normX = Math.Clamp((pt.X - offX) / destW, 0.0, 1.0);
        normY = Math.Clamp((pt.Y - offY) / destH, 0.0, 1.0);
        return true;
    }

    /// <summary>
    /// Sends a named shortcut, then returns focus to the screen so the following keys are
    /// forwarded.
    /// </summary>
    private async Task SendShortcutAsync(string name)
    {
        await SendJsonAsync(new { type = "shortcut", action = name });
        _screenBox.Focus();
    }

    /// <summary>
    /// Switches between a borderless maximized window and a normal sizable one, then re-centres the
    /// toolbar for the new width.
    /// </summary>
    private void ToggleFullScreen()
    {
        if (!_isFullScreen)
        {
            FormBorderStyle = FormBorderStyle.None;
            WindowState = FormWindowState.Maximized;
            _isFullScreen = true;
        }
        else
        {
            FormBorderStyle = FormBorderStyle.Sizable;
            WindowState = FormWindowState.Normal;
            _isFullScreen = false;
        }
        PositionCenteredRdpToolbar();
        _screenBox.Focus();
    }

    /// <summary>
    /// Adds a line stamped with local time as HH:mm and scrolls to it; the chat box calls it on the
    /// UI thread and the receive loop reaches it through BeginInvoke.
    /// </summary>
    private void AppendChat(string sender, string text)
    {
        _txtChatHistory.AppendText($"[{DateTime.Now:HH:mm}] {sender}: {text}\r\n");
        _txtChatHistory.ScrollToCaret();
    }

    /// <summary>
    /// Marshals the label change onto the UI thread when called from another thread; otherwise it
    /// sets the label directly.
    /// </summary>
    private void UpdateStatusText(string msg)
    {
        if (InvokeRequired) BeginInvoke(new Action(() => _lblStatus.Text = msg));
        else _lblStatus.Text = msg;
    }

    /// <summary>
    /// Besides the icon, sets the form's base font; the icon stays as it is when
    /// ErpTheme.LoadAppIcon returns null.
    /// </summary>
    private void TrySetWindowIcon()
    {
        Font = ErpTheme.CreateFont(9f, FontStyle.Regular);
        var applicationIcon = ErpTheme.LoadAppIcon();
        if (applicationIcon != null) Icon = applicationIcon;
    }

    /// <summary>
    /// Serializes the anonymous object with System.Text.Json, so property names go out exactly as
    /// written, such as type, nx and ny, and sends it as one UTF-8 text message.
    /// </summary>
    private async Task SendJsonAsync(object obj)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(obj));
        await SendRawAsync(bytes, WebSocketMessageType.Text);
    }

    private async Task SendBinaryAsync(byte[] data) => await SendRawAsync(data, WebSocketMessageType.Binary);

    /// <summary>
    /// Drops the message silently when there is no open socket, and checks the state again inside
    /// the lock because the socket may close while waiting. Each message is sent as one complete
    /// frame with no cancellation, and send errors are swallowed.
    /// </summary>
    private async Task SendRawAsync(byte[] data, WebSocketMessageType type)
    {
        if (_ws == null || _ws.State != WebSocketState.Open) return;
        await _sendLock.WaitAsync();
        try { if (_ws.State == WebSocketState.Open) await _ws.SendAsync(new ArraySegment<byte>(data), type, true, CancellationToken.None); }
        catch { }
        finally { _sendLock.Release(); }
    }

    /// <summary>
    /// Cancelling first ends the receive loop's pending read; setting _ws to null makes later sends
    /// return at once.
    /// </summary>
    private void CleanupConnection()
    {
        try { _cts?.Cancel(); } catch { }
        try { _ws?.Dispose(); } catch { }
        _ws = null;
    }

    /// <summary>
    /// PictureBox with double buffering and high-quality bicubic scaling, so the zoomed frame is
    /// drawn smoothly and without flicker.
    /// </summary>
    private sealed class DoubleBufferedPictureBox : PictureBox
    {
        public DoubleBufferedPictureBox() { DoubleBuffered = true; SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); }
        protected override void OnPaint(PaintEventArgs pe) { pe.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic; pe.Graphics.PixelOffsetMode = PixelOffsetMode.HighQuality; pe.Graphics.CompositingQuality = CompositingQuality.HighQuality; base.OnPaint(pe); }
    }
}
