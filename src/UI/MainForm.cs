/*
 * Runs the main borderless window of a remote support tool, which both lets this machine be
 * controlled and opens sessions to other machines. The constructor loads the theme and config,
 * creates a fresh session password, and starts an embedded local relay and a host client that is
 * given the desk ID and both passwords. The left card shows this machine's ID and password and
 * holds the fixed-password and approval settings. The right cards hold the partner connect inputs
 * and a saved-computers grid. The config object is shared state: handlers change it, save it, and
 * push passwords to the host client through SyncHostPasswordsAsync. On Shown the form connects to
 * a relay through a fallback list and starts a 3-second reconnect watchdog. Host client events are
 * marshalled to the UI thread with BeginInvoke, and closing the form disposes the tray icon, the
 * client and the relay.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using SyreVia.Desktop.Models;
using SyreVia.Desktop.Native;
using SyreVia.Desktop.Network;

namespace SyreVia.Desktop.UI
{
    /// <summary>
    /// One window that serves this machine to incoming viewers through _hostClient and also opens
    /// RemoteViewerForm windows for outgoing sessions. Host events reach its fields only after they
    /// are marshalled to the UI thread.
    /// </summary>
    public sealed class MainForm : Form
    {
        /// <summary>
        /// Shared by the desk ID label, the password label and the preview link, so the ID and
        /// password pills always use the same text colour.
        /// </summary>
        private static readonly Color IdPasswordGreen = ColorTranslator.FromHtml("#1D6B22");
        private readonly SyreViaConfig _config;
        private readonly EmbeddedLocalRelayServer _embeddedRelay;
        private readonly SyreViaHostClient _hostClient;
        /// <summary>
        /// One-time password from GenerateRandomPassword(6). It is created again on every launch
        /// and is never saved to config. It is shown whenever fixed mode is off, and it is always
        /// passed to the host client as the session password.
        /// </summary>
        private string _sessionPassword;
        /// <summary>
        /// Makes sure the tray balloon appears only on the first minimize-to-tray of each run.
        /// </summary>
        private bool _shownTrayHint;
        /// <summary>
        /// Set around code that changes _chkFixedPassword.Checked itself. While it is set, the
        /// CheckedChanged handler returns at once instead of prompting or saving a second time.
        /// </summary>
        private bool _suppressFixedCheckboxEvent;

        private readonly NotifyIcon _trayIcon;
        private readonly Label _lblRelayStatus;

        private readonly Label _lblMyIdDisplay;
        private readonly ErpTheme.DualWeightLabel _lblMyPassCaption;
        private readonly Label _lblMyPassDisplay;
        private readonly ErpTheme.StyledGreenCheckBox _chkAskConfirmation;
        private readonly ErpTheme.StyledGreenCheckBox _chkFixedPassword;
        private readonly Label _lblActiveSessionInfo;
        private readonly Button _btnDisconnectSession;

        private readonly TextBox _txtPartnerId;
        private readonly TextBox _txtPartnerPass;

        private readonly DataGridView _gridAddressBook;
        /// <summary>
        /// Re-entrancy guard for ConnectToRelayWithFallbackAsync. It stops the startup connect and
        /// the watchdog from walking the relay list at the same time, and it is cleared in that
        /// method's finally block.
        /// </summary>
        private bool _isConnectingRelay;
        /// <summary>
        /// URL the host client last registered on. New viewer sessions reuse it, and an empty value
        /// makes LaunchViewerSession use the embedded relay's local URL instead.
        /// </summary>
        private string _activeRelayUrl = string.Empty;
        /// <summary>
        /// The next two fields drive the custom paint of _lblRelayStatus. Mode 1 draws a green dot,
        /// 2 amber, and any other value red. The start value of 2 matches the "Connecting..." text.
        /// </summary>
        private string _relayStatusText = "Connecting...";
        private int _relayStatusMode = 2;

        public MainForm()
        {
            // Called before any other ErpTheme member is used in this constructor.
            ErpTheme.LoadFromErpRegistry();

            _config = SyreViaConfig.LoadOrCreate();
            // The session password is not loaded from config, so every start of the app has a new
            // one.
            _sessionPassword = SyreViaConfig.GenerateRandomPassword(6);
            _embeddedRelay = new EmbeddedLocalRelayServer();
            // The unattended password goes to the host only when it is enabled and not blank;
            // otherwise an empty string is sent. The same rule is repeated in
            // UpdateDisplayedLeftPassword, SyncHostPasswordsAsync and the incoming-session
            // handler, and all four must stay in step.
            var activeUnattendedPassword = _config.EnableUnattendedAccess && !string.IsNullOrWhiteSpace(_config.UnattendedPassword)
                ? _config.UnattendedPassword
                : string.Empty;
            _hostClient = new SyreViaHostClient(_config.DeskId, _sessionPassword, activeUnattendedPassword);

            Text = "SyreVia – Remote Support";
            Size = new Size(736, 456);
            // With no system frame, the custom title bar below supplies dragging, minimize and
            // close, and the border is drawn by hand.
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = ErpTheme.SurfaceColor;
            Font = ErpTheme.CreateFont(9f, FontStyle.Regular);
            DoubleBuffered = true;

            // base.OnPaint raises this event first, and the OnPaint override then draws a wider
            // line over the same rectangle.
            Paint += (_, e) =>
            {
                using var borderPen = new Pen(ColorTranslator.FromHtml("#C4D4C0"), 1f);
                e.Graphics.DrawRectangle(borderPen, 0, 0, Width - 1, Height - 1);
            };

            var formIcon = ErpTheme.LoadAppIcon();
            if (formIcon != null)
            {
                Icon = formIcon;
            }

            var trayMenu = new ContextMenuStrip { Font = ErpTheme.CreateFont(9f, FontStyle.Regular) };
            trayMenu.Items.Add("Open SyreVia", null, (_, _) => RestoreFromSystemTray());
            trayMenu.Items.Add("Copy My Desk ID", null, (_, _) => Win32Engine.SetClipboardTextSafe(SyreViaConfig.FormatDeskId(_config.DeskId), false));
            trayMenu.Items.Add(new ToolStripSeparator());
            // Close raises FormClosing, which runs the tray, client and relay cleanup at the end
            // of the constructor.
            trayMenu.Items.Add("Exit SyreVia", null, (_, _) => Close());

            // The tray icon is visible from startup, not only while the window is minimized to the
            // tray.
            _trayIcon = new NotifyIcon
            {
                Text = "SyreVia – " + SyreViaConfig.FormatDeskId(_config.DeskId),
                Icon = formIcon ?? SystemIcons.Application,
                ContextMenuStrip = trayMenu,
                Visible = true
            };
            _trayIcon.DoubleClick += (_, _) => RestoreFromSystemTray();
            // A single left click also restores the window. A right click is left alone so the
            // context menu can open.
            _trayIcon.MouseClick += (_, e) =>
            {
                if (e.Button == MouseButtons.Left)
                {
                    RestoreFromSystemTray();
                }
            };

            // AccentColor is only the base colour; the Paint handler covers the whole bar with a
            // vertical gradient and a bottom border line.
            var pnlTitleBar = new Panel { Dock = DockStyle.Top, Height = 34, BackColor = ErpTheme.AccentColor };
            pnlTitleBar.Paint += (_, e) =>
            {
                using var grad = new LinearGradientBrush(
                    new Rectangle(0, 0, pnlTitleBar.Width, pnlTitleBar.Height),
                    ColorTranslator.FromHtml("#DFECDC"),
                    ColorTranslator.FromHtml("#D1E2CC"),
                    LinearGradientMode.Vertical);
                e.Graphics.FillRectangle(grad, 0, 0, pnlTitleBar.Width, pnlTitleBar.Height);
                using var bottomBorder = new Pen(ColorTranslator.FromHtml("#C0D4BA"), 1f);
                e.Graphics.DrawLine(bottomBorder, 0, pnlTitleBar.Height - 1, pnlTitleBar.Width, pnlTitleBar.Height - 1);
            };
            // Drag-move is wired to the bar, its icon box and its caption, so pressing on any of
            // them moves the borderless form.
            ErpTheme.EnableDragMove(pnlTitleBar, this);

            var pnlTitleIconBox = ErpTheme.CreateTitleBarIconBox(new Point(12, 5));
            ErpTheme.EnableDragMove(pnlTitleIconBox, this);

            var lblTitleCaption = new Label
            {
                Text = "SyreVia  –  Remote Support",
                Font = ErpTheme.CreateFont(9.25f, FontStyle.Bold),
                ForeColor = ErpTheme.TextPrimary,
                BackColor = Color.Transparent,
                AutoSize = true,
                Location = new Point(40, 8),
                UseMnemonic = false
            };
            ErpTheme.EnableDragMove(lblTitleCaption, this);

            var btnMinimize = new Button
            {
                Text = "─",
                Size = new Size(34, 30),
                Location = new Point(Width - 70, 2),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.Transparent,
                ForeColor = ErpTheme.TextPrimary,
                Font = ErpTheme.CreateFont(9f, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            btnMinimize.FlatAppearance.BorderSize = 0;
            btnMinimize.FlatAppearance.MouseOverBackColor = ColorTranslator.FromHtml("#C4D9BE");
            // Minimize hides the window to the tray instead of to the taskbar.
            btnMinimize.Click += (_, _) => MinimizeToSystemTray();

            var btnCloseTitle = new Button
            {
                Text = "✕",
                Size = new Size(34, 30),
                Location = new Point(Width - 36, 2),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.Transparent,
                ForeColor = ErpTheme.TextPrimary,
                Font = ErpTheme.CreateFont(9.25f, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            btnCloseTitle.FlatAppearance.BorderSize = 0;
            btnCloseTitle.FlatAppearance.MouseOverBackColor = ColorTranslator.FromHtml("#F87171");
            btnCloseTitle.Click += (_, _) => Close();

            pnlTitleBar.Controls.AddRange(new Control[] { pnlTitleIconBox, lblTitleCaption, btnMinimize, btnCloseTitle });

            var pnlStatusBar = new Panel
            {
                Location = new Point(18, 39),
                Size = new Size(700, 48),
                BackColor = ErpTheme.SurfaceColor
            };
            pnlStatusBar.Paint += (_, e) =>
            {
                using var divPen = new Pen(ColorTranslator.FromHtml("#CBD5E1"), 1.2f);
                // The divider at x = 142 sits between the logo (0–134) and the relay status label,
                // which starts at x = 153.
                e.Graphics.DrawLine(divPen, 142, 6, 142, 26);
            };

            var picHeaderLogo = new PictureBox
            {
                Location = new Point(0, 1),
                Size = new Size(134, 30),
                BackColor = ErpTheme.SurfaceColor,
                SizeMode = PictureBoxSizeMode.Zoom
            };
            TryLoadEmbeddedLogo(picHeaderLogo, "SyreVia.Logo.png");

            _lblRelayStatus = new Label
            {
                Text = "",
                Font = ErpTheme.CreateFont(8.5f, FontStyle.Bold),
                ForeColor = ErpTheme.TextPrimary,
                BackColor = ErpTheme.SurfaceColor,
                AutoSize = false,
                Size = new Size(170, 22),
                Location = new Point(153, 5)
            };
            // The label's own Text stays empty. Everything is drawn here from _relayStatusText and
            // _relayStatusMode, and SetRelayStatusIndicator invalidates the label after changing
            // them.
            _lblRelayStatus.Paint += (_, e) =>
            {
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.Clear(ErpTheme.SurfaceColor);
                var dotClr = _relayStatusMode switch
                {
                    1 => Color.FromArgb(46, 150, 32),
                    2 => Color.FromArgb(217, 119, 6),
                    _ => Color.FromArgb(220, 38, 38)
                };
                // A 13-pixel halo at alpha 45 sits behind the 9-pixel solid dot. Both are centred
                // on (7.5, 10.5): 1 + 6.5 and 4 + 6.5 for the halo, 3 + 4.5 and 6 + 4.5 for the
                // dot.
                using (var highlight = new SolidBrush(Color.FromArgb(45, dotClr)))
                {
                    g.FillEllipse(highlight, 1, 4, 13, 13);
                }
                using (var pillBrush = new SolidBrush(dotClr))
                {
                    g.FillEllipse(pillBrush, 3, 6, 9, 9);
                }
                // The text starts at x = 17, just right of the 14-pixel halo.
                TextRenderer.DrawText(g, _relayStatusText, _lblRelayStatus.Font, new Rectangle(17, 0, _lblRelayStatus.Width - 17, _lblRelayStatus.Height), ErpTheme.TextPrimary, TextFormatFlags.VerticalCenter);
            };

            var lblHint = new Label
            {
                Text = "Share your Desk ID for assistance, or enter a Partner ID to connect.",
                Font = ErpTheme.CreateFont(8.25f, FontStyle.Regular),
                ForeColor = ErpTheme.TextSecondary,
                AutoSize = true,
                Location = new Point(2, 31),
                UseMnemonic = false
            };

            var btnOpenReceived = ErpTheme.CreateReceivedFilesButton(new Point(574, 5), new Size(126, 30));
            // Opens Explorer on the folder that Win32Engine.GetReceivedFilesDirectory returns.
            btnOpenReceived.Click += (_, _) => System.Diagnostics.Process.Start("explorer.exe", Win32Engine.GetReceivedFilesDirectory());

            pnlStatusBar.Controls.AddRange(new Control[] { picHeaderLogo, _lblRelayStatus, lblHint, btnOpenReceived });

            var pnlAllowSupport = CreateRoundedCardPanel(new Point(18, 93), new Size(342, 313), "Your Computer", "(Allow Support)", "monitor");

            var lblOwnId = new Label
            {
                Text = "Your Desk ID",
                Font = ErpTheme.CreateFont(8.5f, FontStyle.Bold),
                ForeColor = ErpTheme.TextPrimary,
                AutoSize = true,
                Location = new Point(16, 54)
            };

            var pnlIdMintBox = CreateMintPillContainer(new Point(130, 45), new Size(196, 34));
            _lblMyIdDisplay = new Label
            {
                Text = SyreViaConfig.FormatDeskId(_config.DeskId),
                Font = ErpTheme.CreateFont(12f, FontStyle.Bold),
                ForeColor = IdPasswordGreen,
                BackColor = ErpTheme.PillBoxFill,
                AutoSize = true,
                Location = new Point(12, 6)
            };

            var btnCopyId = ErpTheme.CreateVectorIconButton("copy", new Point(162, 3), new Size(28, 28), ErpTheme.PillBoxFill, false);
            var tt = new ToolTip();
            tt.SetToolTip(btnCopyId, "Copy Desk ID");
            // Copies the label text, so the clipboard gets the formatted ID rather than the raw
            // config value.
            btnCopyId.Click += (_, _) => Win32Engine.SetClipboardTextSafe(_lblMyIdDisplay.Text, false);

            pnlIdMintBox.Controls.AddRange(new Control[] { _lblMyIdDisplay, btnCopyId });

            var sep1 = new Panel { Location = new Point(16, 89), Size = new Size(310, 1), BackColor = ColorTranslator.FromHtml("#E6EDE5") };

            // The same enabled-and-not-blank rule picks both the starting caption and the password
            // shown, so the checkbox, caption and displayed value agree from startup.
            bool isFixedModeActiveInitially = _config.EnableUnattendedAccess && !string.IsNullOrWhiteSpace(_config.UnattendedPassword);
            _lblMyPassCaption = new ErpTheme.DualWeightLabel("Password", isFixedModeActiveInitially ? "(Fixed – No Approval)" : "(6-Digit Numeric)", new Point(16, 107), new Size(146, 20));

            var pnlPassMintBox = CreateMintPillContainer(new Point(164, 99), new Size(124, 34));
            _lblMyPassDisplay = new Label
            {
                Text = isFixedModeActiveInitially ? _config.UnattendedPassword : _sessionPassword,
                Font = ErpTheme.CreateFont(12f, FontStyle.Bold),
                ForeColor = IdPasswordGreen,
                BackColor = ErpTheme.PillBoxFill,
                AutoSize = true,
                Location = new Point(12, 6)
            };

            var btnRefreshPass = ErpTheme.CreateVectorIconButton("refresh", new Point(92, 3), new Size(26, 28), ErpTheme.PillBoxFill, false);
            tt.SetToolTip(btnRefreshPass, "Generate New Password");
            // Makes a new session password. If fixed mode was on, it turns fixed mode off: the
            // checkbox is unchecked without firing its handler and the change is saved, so the new
            // one-time password becomes the active one. The stored unattended password is kept.
            // Only after that are the display and the host client updated.
            btnRefreshPass.Click += async (_, _) =>
            {
                _sessionPassword = SyreViaConfig.GenerateRandomPassword(6);
                if (_config.EnableUnattendedAccess)
                {
                    _suppressFixedCheckboxEvent = true;
                    _chkFixedPassword.Checked = false;
                    _chkFixedPassword.Invalidate(); // Repaint
                    _suppressFixedCheckboxEvent = false;
                    _config.EnableUnattendedAccess = false;
                    _config.Save();
                }
                UpdateDisplayedLeftPassword();
                await SyncHostPasswordsAsync();
            };
            pnlPassMintBox.Controls.AddRange(new Control[] { _lblMyPassDisplay, btnRefreshPass });

            var btnCopyPass = ErpTheme.CreateVectorIconButton("copy", new Point(294, 99), new Size(32, 34), ErpTheme.CardBackground, true);
            tt.SetToolTip(btnCopyPass, "Copy Password");
            btnCopyPass.Click += (_, _) => Win32Engine.SetClipboardTextSafe(_lblMyPassDisplay.Text, false);

            var sep2 = new Panel { Location = new Point(16, 143), Size = new Size(310, 1), BackColor = ColorTranslator.FromHtml("#E6EDE5") };
            
            _chkFixedPassword = new ErpTheme.StyledGreenCheckBox("Fixed password (connect without approval)", isFixedModeActiveInitially, new Point(16, 156), new Size(242, 20), ErpTheme.CreateCompactFont(8f, FontStyle.Regular));
            // Checking the box with no stored fixed password opens the prompt; on cancel or bad
            // input the box is unchecked again under suppression. Unchecking only disables
            // unattended access and keeps the stored password, so checking again later does not
            // prompt.
            _chkFixedPassword.CheckedChanged += async (_, _) =>
            {
                if (_suppressFixedCheckboxEvent)
                {
                    return;
                }

                if (_chkFixedPassword.Checked)
                {
                    // PromptToSetFixedPassword already sets EnableUnattendedAccess and saves on
                    // success; the lines after this block set and save it again for the case where
                    // a password was already stored.
                    if (string.IsNullOrWhiteSpace(_config.UnattendedPassword) && !PromptToSetFixedPassword())
                    {
                        _suppressFixedCheckboxEvent = true;
                        _chkFixedPassword.Checked = false;
                        _suppressFixedCheckboxEvent = false;
                        return;
                    }
                    _config.EnableUnattendedAccess = true;
                    _config.Save();
                }
                else
                {
                    _config.EnableUnattendedAccess = false;
                    _config.Save();
                }
                UpdateDisplayedLeftPassword();
                await SyncHostPasswordsAsync();
            };

            // Always opens the prompt, even when a fixed password is already stored, and prefills
            // it with that value so it can be changed.
            var btnSetFixed = ErpTheme.CreateNormalButton("Set Fixed", new Point(262, 154), new Size(64, 23));
            btnSetFixed.Font = ErpTheme.CreateCompactFont(7.75f, FontStyle.Bold); // Reduced font inside the button background
            btnSetFixed.Click += async (_, _) =>
            {
                if (PromptToSetFixedPassword())
                {
                    // Suppression stops the CheckedChanged handler from opening a second prompt
                    // for the password that was just entered.
                    _suppressFixedCheckboxEvent = true;
                    _chkFixedPassword.Checked = true;
                    _suppressFixedCheckboxEvent = false;
                    _config.EnableUnattendedAccess = true;
                    _config.Save();
                    UpdateDisplayedLeftPassword();
                    await SyncHostPasswordsAsync();
                }
            };

            _chkAskConfirmation = new ErpTheme.StyledGreenCheckBox("Ask confirmation before connecting", _config.RequireManualConfirmation, new Point(16, 187), new Size(224, 20), ErpTheme.CreateCompactFont(8f, FontStyle.Regular));
            // Saved as soon as it changes. The incoming-session handler reads the checkbox state,
            // not the config value, when it decides whether to ask for approval.
            _chkAskConfirmation.CheckedChanged += (_, _) =>
            {
                _config.RequireManualConfirmation = _chkAskConfirmation.Checked;
                _config.Save();
            };

            var lnkPreview = new LinkLabel
            {
                Text = "Preview Dialog",
                Font = ErpTheme.CreateCompactFont(8f, FontStyle.Bold),
                LinkColor = IdPasswordGreen,
                ActiveLinkColor = ErpTheme.BrandGreen,
                AutoSize = true,
                Location = new Point(246, 189)
            };
            // Shows the real confirmation dialog without any incoming session. Accepting it only
            // changes the status label.
            lnkPreview.LinkClicked += (_, _) => PreviewIncomingConfirmationDialog();

            var sep3 = new Panel { Location = new Point(16, 221), Size = new Size(310, 1), BackColor = ColorTranslator.FromHtml("#E6EDE5") };
            var pnlSessionStatus = new Panel { Location = new Point(16, 238), Size = new Size(310, 52), BackColor = ErpTheme.CardBackground };
            pnlSessionStatus.Paint += (_, e) =>
            {
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.Clear(ErpTheme.CardBackground);
                using var bgPath = ErpTheme.CreateRoundedRectPath(new Rectangle(0, 0, pnlSessionStatus.Width - 1, pnlSessionStatus.Height - 1), 11);
                using (var bgBrush = new SolidBrush(ColorTranslator.FromHtml("#EFF6ED")))
                {
                    g.FillPath(bgBrush, bgPath);
                }
                using (var borderPen = new Pen(ColorTranslator.FromHtml("#D4E4D0"), 1.1f))
                {
                    g.DrawPath(borderPen, bgPath);
                }
                // Centres the 18-pixel icon vertically: (52 − 18) / 2 = 17.
                ErpTheme.DrawCheckCircleIcon(g, 13, (pnlSessionStatus.Height - 18) / 2, 18, ErpTheme.BrandGreen);
            };

            _lblActiveSessionInfo = new Label
            {
                Text = "Ready for connection",
                Font = ErpTheme.CreateFont(8.5f, FontStyle.Bold),
                ForeColor = ErpTheme.TextPrimary,
                BackColor = ColorTranslator.FromHtml("#EFF6ED"),
                Location = new Point(38, 17),
                AutoSize = true
            };

            _btnDisconnectSession = ErpTheme.CreateNormalButton("Disconnect Session", new Point(178, 11), new Size(120, 30));
            _btnDisconnectSession.Font = ErpTheme.CreateCompactFont(8f, FontStyle.Bold);
            // Ends every incoming viewer session. The status label is reset later, when the host
            // client raises OnIncomingSessionStopped.
            _btnDisconnectSession.Click += async (_, _) =>
            {
                await _hostClient.DisconnectAllViewersAsync();
            };

            pnlSessionStatus.Controls.AddRange(new Control[] { _lblActiveSessionInfo, _btnDisconnectSession });

            pnlAllowSupport.Controls.AddRange(new Control[]
            {
                lblOwnId, pnlIdMintBox, sep1,
                _lblMyPassCaption, pnlPassMintBox, btnCopyPass,
                sep2, btnSetFixed, _chkFixedPassword,
                lnkPreview, _chkAskConfirmation,
                sep3, pnlSessionStatus
            });

            var pnlControlPartner = CreateRoundedCardPanel(new Point(376, 93), new Size(342, 175), "Remote Computer", "(Control Partner)", "chain");
            var lblPartnerIdCaption = new ErpTheme.DualWeightLabel("Partner Desk ID", "(9 Digits)", new Point(16, 51), new Size(146, 20));
            // The helper returns the rounded frame panel and the text box inside it. The frame is
            // added to the card, and the box is kept so its text can be read.
            var (pnlPartInput, txtPartnerIdBox) = ErpTheme.CreateRoundedInput(new Point(164, 46), new Size(162, 29), 10f, true);
            _txtPartnerId = txtPartnerIdBox;

            var lblPassCaption = new ErpTheme.DualWeightLabel("Password", "(6-Digit Numeric)", new Point(16, 89), new Size(146, 20));
            var (pnlPartPassBox, txtPartnerPassBox) = ErpTheme.CreateRoundedInput(new Point(164, 84), new Size(162, 29), 10f, true);
            _txtPartnerPass = txtPartnerPassBox;
            // Typed input is limited to six digits plus control keys such as Backspace. Pasted
            // text does not go through KeyPress, which is why LaunchViewerSession strips
            // non-digits again.
            _txtPartnerPass.MaxLength = 6;
            _txtPartnerPass.KeyPress += (_, e) =>
            {
                if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar))
                {
                    e.Handled = true;
                }
            };

            var btnConnectPartner = ErpTheme.CreatePrimaryButton("Connect", new Point(16, 124), new Size(310, 36), true);
            // Raw box text is passed on, and all checks happen in LaunchViewerSession.
            btnConnectPartner.Click += (_, _) => LaunchViewerSession(_txtPartnerId.Text, _txtPartnerPass.Text);
            pnlControlPartner.Controls.AddRange(new Control[] { lblPartnerIdCaption, pnlPartInput, lblPassCaption, pnlPartPassBox, btnConnectPartner });

            var pnlAddressBook = CreateRoundedCardPanel(new Point(376, 278), new Size(342, 128));
            // This handler was added after the one inside CreateRoundedCardPanel, so the icon is
            // drawn on top of the card background.
            pnlAddressBook.Paint += (_, e) => ErpTheme.DrawMonitorIcon(e.Graphics, 16, 13, 15, ErpTheme.BrandGreen);
            var lblAddrTitle = new Label { Text = "Saved Computers", Font = ErpTheme.CreateFont(8.75f, FontStyle.Bold), ForeColor = ErpTheme.TextPrimary, BackColor = Color.Transparent, AutoSize = true, Location = new Point(36, 11) };
            var btnSaveAddr = ErpTheme.CreateStylishSaveButton("Save", new Point(256, 8), new Size(70, 24));
            btnSaveAddr.Click += (_, _) => SaveCurrentPartnerToAddressBook();

            _gridAddressBook = ErpTheme.CreateProjectErpGrid(new Point(16, 39), new Size(310, 74));
            // Fill weights 56 and 44 split the grid width between name and desk ID in that ratio.
            _gridAddressBook.Columns.Add(new DataGridViewTextBoxColumn { Name = "ColName", HeaderText = "Computer Name", FillWeight = 56 });
            _gridAddressBook.Columns.Add(new DataGridViewTextBoxColumn { Name = "ColDeskId", HeaderText = "Desk ID", FillWeight = 44 });
            _gridAddressBook.CellDoubleClick += (_, e) =>
            {
                // A double-click on the header row comes with RowIndex −1, and this check ignores
                // it.
                if (e.RowIndex >= 0)
                {
                    ConnectSelectedAddressBookItem();
                }
            };

            var gridMenu = new ContextMenuStrip { Font = ErpTheme.CreateFont(8.5f, FontStyle.Regular) };
            gridMenu.Items.Add("Connect", null, (_, _) => ConnectSelectedAddressBookItem());
            gridMenu.Items.Add("Delete Saved Computer", null, (_, _) => DeleteSelectedAddressBookItem());
            _gridAddressBook.ContextMenuStrip = gridMenu;
            pnlAddressBook.Controls.AddRange(new Control[] { lblAddrTitle, btnSaveAddr, _gridAddressBook });

            var pnlFooter = new Panel
            {
                Location = new Point(18, 416),
                Size = new Size(700, 32),
                BackColor = ErpTheme.SurfaceColor
            };
            pnlFooter.Paint += (_, e) =>
            {
                using var footerPen = new Pen(ErpTheme.BorderColor, 1f);
                e.Graphics.DrawLine(footerPen, 0, 0, pnlFooter.Width, 0);
            };
            // The doubled ampersand shows as a single "&" because the label treats a single one as
            // a mnemonic marker.
            var lblDesignedBy = new Label
            {
                Text = "Designed && Developed by",
                Font = ErpTheme.CreateCompactFont(8.25f, FontStyle.Regular),
                ForeColor = ErpTheme.TextSecondary,
                AutoSize = true,
                Location = new Point(2, 9)
            };

            var picFooterLogo = new PictureBox
            {
                Location = new Point(150, 7),
                Size = new Size(76, 18),
                BackColor = ErpTheme.SurfaceColor,
                SizeMode = PictureBoxSizeMode.Zoom,
                Cursor = Cursors.Hand
            };
            TryLoadEmbeddedLogo(picFooterLogo, "SyreVia.CompanyLogo.png");
            // Opens the site through the shell. Any failure to start it is swallowed, so the click
            // just does nothing.
            picFooterLogo.Click += (_, _) =>
            {
                try
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://solvebex.example") { UseShellExecute = true });
                }
                catch { }
            };

            // The year comes from the current UTC clock when the form is built.
            var lblCopyright = new Label
            {
                Text = $"© {DateTime.UtcNow.Year} SOLVEBEX (solvebex.example). All rights reserved.",
                Font = ErpTheme.CreateCompactFont(8.25f, FontStyle.Regular),
                ForeColor = ErpTheme.TextSecondary,
                AutoSize = true,
                Location = new Point(415, 9)
            };

            pnlFooter.Layout += (_, _) =>
            {
                picFooterLogo.Location = new Point(lblDesignedBy.Right + 4, 7);
                lblCopyright.Location = new Point(pnlFooter.Width - lblCopyright.Width - 2, 9);
            };

            pnlFooter.Controls.AddRange(new Control[] { lblDesignedBy, picFooterLogo, lblCopyright });

            // Only the title bar is docked; the other panels use fixed positions worked out for
            // the 736×456 size.
            Controls.AddRange(new Control[]
            {
                pnlTitleBar,
                pnlStatusBar,
                pnlAllowSupport,
                pnlControlPartner,
                pnlAddressBook,
                pnlFooter
            });

            // Events are bound before the relay connect in Shown, so the first status change
            // reaches the indicator.
            BindHostClientEvents();
            RefreshAddressBookList();

            // A minimize from the system, such as a taskbar click, is sent to the tray as well.
            Resize += (_, _) =>
            {
                if (WindowState == FormWindowState.Minimized)
                {
                    MinimizeToSystemTray();
                }
            };

            // The relay connect waits until the window is visible. The watchdog task is not
            // awaited and keeps looping until the form is disposed.
            Shown += async (_, _) =>
            {
                _txtPartnerId.Focus();
                await ConnectToRelayWithFallbackAsync(_config.PreferredRelayUrl, true);
                _ = StartRelayReconnectWatchdogAsync();
            };

            // The tray icon is hidden before it is disposed, so it is removed from the
            // notification area at once.
            FormClosing += (_, _) =>
            {
                _trayIcon.Visible = false;
                _trayIcon.Dispose();
                _hostClient.Dispose();
                _embeddedRelay.Dispose();
            };
        }

        /// <summary>
        /// Builds a panel whose Paint draws a rounded card, 14-pixel radius, with an optional
        /// 35-pixel header. The header holds a "monitor" or "chain" icon, a bold title at x = 36
        /// and a regular subtitle placed right after the measured title. For example, a bold title
        /// 90 pixels wide on a 342-pixel card puts the subtitle box at 36 + 90 + 2 = 128 with width
        /// 342 − 134 = 208.
        /// </summary>
        private static Panel CreateRoundedCardPanel(Point location, Size size, string? headerBoldTitle = null, string? headerSubTitle = null, string? headerIconType = null)
        {
            var card = new Panel
            {
                Location = location,
                Size = size,
                BackColor = ErpTheme.SurfaceColor
            };

            card.Paint += (_, e) =>
            {
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // Clearing with the form surface colour makes the corners outside the rounded path
                // blend into the window background.
                g.Clear(ErpTheme.SurfaceColor);

                using var path = ErpTheme.CreateRoundedRectPath(new Rectangle(0, 0, card.Width - 1, card.Height - 1), 14);
                using (var bgBrush = new SolidBrush(ErpTheme.CardBackground))
                {
                    g.FillPath(bgBrush, path);
                }

                if (!string.IsNullOrEmpty(headerBoldTitle))
                {
                    int headerH = 35;
                    using var headerPath = ErpTheme.CreateTopRoundedRectPath(new Rectangle(0, 0, card.Width - 1, headerH), 14);
                    using (var headerBrush = new SolidBrush(ErpTheme.LightAccentColor))
                    {
                        g.FillPath(headerBrush, headerPath);
                    }

                    using (var headerBorderPen = new Pen(ErpTheme.BorderColor, 1f))
                    {
                        g.DrawLine(headerBorderPen, 1, headerH, card.Width - 2, headerH);
                    }

                    // Any other icon name, or null, leaves the header without an icon.
                    if (headerIconType == "monitor")
                    {
                        ErpTheme.DrawMonitorIcon(g, 15, 10, 15, ErpTheme.BrandGreen);
                    }
                    else if (headerIconType == "chain")
                    {
                        ErpTheme.DrawChainLinkIcon(g, 15, 10, 15, ErpTheme.BrandGreen);
                    }

                    // These fonts are created and disposed on every paint.
                    using var fontBold = ErpTheme.CreateFont(8.75f, FontStyle.Bold);
                    using var fontRegular = ErpTheme.CreateFont(8.25f, FontStyle.Regular);

                    var boldMetrics = TextRenderer.MeasureText(g, headerBoldTitle, fontBold, new Size(400, headerH), TextFormatFlags.Left | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
                    int titleStartX = 36;
                    TextRenderer.DrawText(g, headerBoldTitle, fontBold, new Rectangle(titleStartX, 0, boldMetrics.Width + 2, headerH), ErpTheme.TextPrimary, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);

                    if (!string.IsNullOrEmpty(headerSubTitle))
                    {
                        TextRenderer.DrawText(g, " " + headerSubTitle, fontRegular, new Rectangle(titleStartX + boldMetrics.Width + 2, 0, card.Width - (titleStartX + boldMetrics.Width + 8), headerH), ErpTheme.TextPrimary, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
                    }
                }

                // The border is drawn last so it lies over both the card fill and the header fill.
                using var borderPen = new Pen(ErpTheme.BorderColor, 1.2f);
                g.DrawPath(borderPen, path);
            };

            return card;
        }

        /// <summary>
        /// Rounded 10-pixel pill used behind the ID and password labels. The panel BackColor is the
        /// pill fill so that child labels with that BackColor match it, while Paint clears with the
        /// card colour so the corners blend into the card.
        /// </summary>
        private static Panel CreateMintPillContainer(Point location, Size size)
        {
            var pill = new Panel { Location = location, Size = size, BackColor = ErpTheme.PillBoxFill };
            pill.Paint += (_, e) =>
            {
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.Clear(ErpTheme.CardBackground);
                using var bgPath = ErpTheme.CreateRoundedRectPath(new Rectangle(0, 0, pill.Width - 1, pill.Height - 1), 10);
                using (var bgBrush = new SolidBrush(ErpTheme.PillBoxFill))
                {
                    g.FillPath(bgBrush, bgPath);
                }
                using (var borderPen = new Pen(ErpTheme.PillBoxBorder, 1.1f))
                {
                    g.DrawPath(borderPen, bgPath);
                }
            };
            return pill;
        }

        /// <summary>
        /// Fixed mode needs both the enabled flag and a non-blank stored password. In fixed mode
        /// the label shows the stored password and the "(Fixed – No Approval)" caption; otherwise
        /// it shows the session password and the numeric caption.
        /// </summary>
        private void UpdateDisplayedLeftPassword()
        {
            bool fixedMode = _config.EnableUnattendedAccess && !string.IsNullOrWhiteSpace(_config.UnattendedPassword);
            _lblMyPassCaption.SetTexts("Password", fixedMode ? "(Fixed – No Approval)" : "(6-Digit Numeric)");
            _lblMyPassDisplay.Text = fixedMode ? _config.UnattendedPassword : _sessionPassword;
        }

        /// <summary>
        /// Sends the current session password and, only when fixed mode is active, the unattended
        /// password. Otherwise it sends an empty string, the same value the constructor passes at
        /// startup.
        /// </summary>
        private async Task SyncHostPasswordsAsync()
        {
            var activeUnattended = _config.EnableUnattendedAccess && !string.IsNullOrWhiteSpace(_config.UnattendedPassword)
                ? _config.UnattendedPassword
                : string.Empty;
            await _hostClient.UpdatePasswordsAsync(_sessionPassword, activeUnattended);
        }

        /// <summary>
        /// Returns false and leaves config untouched on cancel, blank input or a result that is not
        /// exactly six digits. For example, "12345" keeps five digits, shows the warning and
        /// returns false. On success it stores the digits, enables unattended access and saves. The
        /// prompt is prefilled with the stored fixed password, or with the session password if none
        /// is stored.
        /// </summary>
        private bool PromptToSetFixedPassword()
        {
            var defaultPass = !string.IsNullOrWhiteSpace(_config.UnattendedPassword) ? _config.UnattendedPassword : _sessionPassword;
            var input = ShowInputPrompt("Enter a 6-digit numeric Fixed Password for unattended access (connects without manual approval):", "Set Fixed Password (Unattended Access)", defaultPass, true);
            if (string.IsNullOrWhiteSpace(input))
            {
                return false;
            }

            var cleanPass = new string(input.Where(char.IsDigit).ToArray());
            if (cleanPass.Length != 6)
            {
                MessageBox.Show(this, "Fixed password must be a 6-digit number (e.g. 123456).", "SyreVia", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            _config.UnattendedPassword = cleanPass;
            _config.EnableUnattendedAccess = true;
            _config.Save();
            return true;
        }

        private void MinimizeToSystemTray()
        {
            // The taskbar flag goes first: changing it recreates the window, which shows it again
            // where the window was already hidden.
            ShowInTaskbar = false;
            // Hiding the window sends the form to the tray; the icon is made visible again in case
            // it had been hidden.
            Hide();
            _trayIcon.Visible = true;
            if (!_shownTrayHint)
            {
                _shownTrayHint = true;
                // Shown for 2000 ms, and only the first time per run because of _shownTrayHint.
                _trayIcon.ShowBalloonTip(2000, "SyreVia Remote Support", "SyreVia is running in the system tray. Click the tray icon to restore.", ToolTipIcon.Info);
            }
        }

        /// <summary>
        /// Show comes before the state change so that both a hidden window and a minimized one come
        /// back. The taskbar button turned off by MinimizeToSystemTray is turned back on.
        /// </summary>
        private void RestoreFromSystemTray()
        {
            Show();
            WindowState = FormWindowState.Normal;
            ShowInTaskbar = true;
            Activate();
            BringToFront();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using var borderLine = new Pen(ColorTranslator.FromHtml("#B8CCB3"), 1.5f);
            e.Graphics.DrawRectangle(borderLine, 0, 0, Width - 1, Height - 1);
        }

        public void PreviewIncomingConfirmationDialog()
        {
            // Uses a fixed sample viewer name and this machine's displayed ID. Nothing is sent to
            // the host client whatever the user chooses.
            using var previewDlg = new IncomingSessionConfirmDialog("SOLVEBEX Support Engineer", _lblMyIdDisplay.Text);
            if (previewDlg.ShowDialog(this) == DialogResult.OK && previewDlg.Accepted)
            {
                _lblActiveSessionInfo.Text = "Session Confirmed";
                _lblActiveSessionInfo.ForeColor = ErpTheme.DarkAccentText;
            }
        }

        /// <summary>
        /// Each handler checks IsDisposed and then moves its work to the UI thread with
        /// BeginInvoke, which needs a live window handle. Host events may be raised on other
        /// threads, and the controls must only be touched on the UI thread.
        /// </summary>
        private void BindHostClientEvents()
        {
            _hostClient.OnRelayStatusChanged += (statusText, isOnline) =>
            {
                if (IsDisposed)
                {
                    return;
                }
                BeginInvoke(new Action(() =>
                {
                    // Events only give online (1, green) or offline (0, red). The amber mode 2 is
                    // set only by ConnectToRelayWithFallbackAsync.
                    SetRelayStatusIndicator(statusText, isOnline ? 1 : 0);
                }));
            };

            _hostClient.OnIncomingSessionStarted += (viewerName, isUnattendedAuth) =>
            {
                if (IsDisposed)
                {
                    return;
                }
                // The approval dialog runs modally on the UI thread inside this callback.
                BeginInvoke(new Action(async () =>
                {
                    bool isFixedPasswordActive = _config.EnableUnattendedAccess && !string.IsNullOrWhiteSpace(_config.UnattendedPassword);
                    
                    // Only check manual confirmation if this is NOT unattended access and user enabled the checkbox
                    bool allowInput = true, allowClipboard = true;
                    // An unattended login while fixed mode is active skips the dialog. An
                    // unattended login after fixed mode has been switched off still asks, if the
                    // checkbox is on.
                    if (!(isUnattendedAuth && isFixedPasswordActive) && _chkAskConfirmation.Checked)
                    {
                        using var confirmDlg = new IncomingSessionConfirmDialog(viewerName, _lblMyIdDisplay.Text);
                        if (confirmDlg.ShowDialog(this) != DialogResult.OK || !confirmDlg.Accepted)
                        {
                            // On rejection every viewer is dropped, and the permissions and status
                            // label are left unchanged.
                            await _hostClient.DisconnectAllViewersAsync();
                            return;
                        }
                        allowInput = confirmDlg.AllowMouseAndKeyboard;
                        allowClipboard = confirmDlg.AllowClipboardAndFilePaste;
                    }
                    // Without a dialog, both mouse/keyboard and clipboard/file paste stay allowed.
                    _hostClient.ApplySessionPermissions(allowInput, allowClipboard);

                    _lblActiveSessionInfo.Text = "Connected: " + viewerName;
                    _lblActiveSessionInfo.ForeColor = ErpTheme.DarkAccentText;
                    // After the session is accepted the window goes to the tray, with a hint
                    // balloon the first time.
                    MinimizeToSystemTray();
                }));
            };

            _hostClient.OnIncomingSessionStopped += () =>
            {
                if (IsDisposed)
                {
                    return;
                }
                BeginInvoke(new Action(() =>
                {
                    _lblActiveSessionInfo.Text = "Ready for connection";
                    _lblActiveSessionInfo.ForeColor = ErpTheme.TextPrimary;
                }));
            };

            _hostClient.OnFileReceivedNotification += (savedPath) =>
            {
                if (IsDisposed)
                {
                    return;
                }
                BeginInvoke(new Action(() =>
                {
                    // Only the file name is shown, not the full saved path.
                    _lblActiveSessionInfo.Text = "File: " + System.IO.Path.GetFileName(savedPath);
                }));
            };
        }

        /// <summary>
        /// Every 3 seconds it reconnects if the client is not connected and no connect is already
        /// running. Each attempt walks the whole relay list again. The loop checks IsDisposed both
        /// before and after the delay so it stops once the form is gone.
        /// </summary>
        private async Task StartRelayReconnectWatchdogAsync()
        {
            while (!IsDisposed)
            {
                await Task.Delay(3000);
                if (IsDisposed)
                {
                    break;
                }

                if (!_hostClient.IsConnected && !_isConnectingRelay)
                {
                    await ConnectToRelayWithFallbackAsync(_config.PreferredRelayUrl, true);
                }
            }
        }

        /// <summary>
        /// Stores the text and mode, then invalidates the label so its Paint handler draws them; it
        /// sets no Text property.
        /// </summary>
        private void SetRelayStatusIndicator(string text, int mode)
        {
            _relayStatusText = text;
            _relayStatusMode = mode;
            _lblRelayStatus.Invalidate();
        }

        /// <summary>
        /// Tries the preferred URL first, then the fallback list when allowFallback is true. Blank
        /// entries are skipped, and the first URL where ConnectAndRegisterAsync returns true is
        /// kept in _activeRelayUrl. If all fail, the indicator shows Offline. The finally block
        /// always clears _isConnectingRelay, even when a connect attempt throws.
        /// </summary>
        private async Task ConnectToRelayWithFallbackAsync(string preferredUrl, bool allowFallback)
        {
            if (_isConnectingRelay)
            {
                return;
            }

            _isConnectingRelay = true;
            try
            {
                if (!_hostClient.IsConnected)
                {
                    // Amber "Connecting..." is shown only when not already connected, so a
                    // connected client does not flash the indicator.
                    SetRelayStatusIndicator("Connecting...", 2);
                }

                // A case-insensitive match on the machine name picks the first list, which starts
                // with loopback and plain ws entries; every other machine starts with wss entries.
                var isSolvebexPc = string.Equals(Environment.MachineName, "SOLVEBEX", StringComparison.OrdinalIgnoreCase);
                var priorityList = isSolvebexPc
                    ? new[]
                    {
                        "ws://127.0.0.1/ws/syrevia",
                        "ws://127.0.0.1:19850/ws/syrevia",
                        "ws://localhost/ws/syrevia",
                        "ws://203.0.113.65/ws/syrevia",
                        "ws://203.0.113.65:19850/ws/syrevia",
                        "ws://solvebex.example/ws/syrevia"
                    }
                    : new[]
                    {
                        "wss://203.0.113.65/ws/syrevia",
                        "wss://solvebex.example/ws/syrevia",
                        "wss://203.0.113.65:19850/ws/syrevia",
                        "wss://solvebex.example/ws/syrevia",
                        "wss://203.0.113.65/ws/syrevia",
                        "ws://127.0.0.1/ws/syrevia",
                        "ws://127.0.0.1:19850/ws/syrevia"
                    };

                // SYREVIA_RELAY_URL, where set, stands in for the built-in relays (test machines point it here).
                var relayOverride = Environment.GetEnvironmentVariable("SYREVIA_RELAY_URL");
                // The override replaces the whole built-in list, but the preferred URL from config
                // is still tried first.
                if (!string.IsNullOrWhiteSpace(relayOverride))
                {
                    priorityList = new[] { relayOverride! };
                }

                // Distinct keeps the first occurrence of each URL. If the preferred URL also
                // appears in the list, it is tried once, at the front. With allowFallback false
                // only the preferred URL is tried; both callers here pass true.
                foreach (var url in new[] { preferredUrl }.Concat(allowFallback ? priorityList : new string[0]).Distinct())
                {
                    if (string.IsNullOrWhiteSpace(url))
                    {
                        continue;
                    }
                    var connected = await _hostClient.ConnectAndRegisterAsync(url, true);
                    if (connected)
                    {
                        _activeRelayUrl = url;
                        return;
                    }
                }

                if (!_hostClient.IsConnected)
                {
                    SetRelayStatusIndicator("Offline", 0);
                    // Even when offline, _activeRelayUrl is set to the override or a default
                    // address, so a viewer opened in that state gets that URL rather than the
                    // embedded relay's.
                    _activeRelayUrl = relayOverride ?? "wss://203.0.113.65/ws/syrevia";
                }
            }
            finally
            {
                _isConnectingRelay = false;
            }
        }

        /// <summary>
        /// Strips non-digits and requires exactly nine for the ID and six for the password. For
        /// example, "123 456 789" becomes "123456789" and passes, while "12345678" shows a warning
        /// and returns. The viewer gets the formatted ID. It is not modal, so several can be open
        /// at once. A successful connect sends this window to the tray, and closing the viewer
        /// brings it back if it is still hidden.
        /// </summary>
        private void LaunchViewerSession(string? rawPartnerId, string? rawPin)
        {
            var cleanId = new string((rawPartnerId ?? "").Where(char.IsDigit).ToArray());
            if (cleanId.Length != 9)
            {
                MessageBox.Show(this, "Please enter a valid 9-digit Partner Desk ID.", "SyreVia", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var cleanPin = new string((rawPin ?? "").Where(char.IsDigit).ToArray());
            if (cleanPin.Length != 6)
            {
                MessageBox.Show(this, "Please enter the 6-digit numeric password (0-9).", "SyreVia", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var viewerUrl = string.IsNullOrWhiteSpace(_activeRelayUrl)
                ? _embeddedRelay.LocalUrl
                : _activeRelayUrl;

            var viewer = new RemoteViewerForm(
                viewerUrl,
                SyreViaConfig.FormatDeskId(cleanId),
                cleanPin);

            viewer.OnConnectionSucceeded += () => MinimizeToSystemTray();
            viewer.FormClosed += (_, _) =>
            {
                if (!IsDisposed && !Visible)
                {
                    RestoreFromSystemTray();
                }
            };
            viewer.Show();
        }

        /// <summary>
        /// Trims the input, then uppercases the first character and lowercases the rest. Null or
        /// blank gives an empty string, and a single character is uppercased. For example, "
        /// oFFICE PC " becomes "Office pc".
        /// </summary>
        private static string ToSentenceCase(string input)
        {
            var text = (input ?? string.Empty).Trim();
            if (text.Length == 0)
            {
                return string.Empty;
            }
            if (text.Length == 1)
            {
                return text.ToUpperInvariant();
            }
            return char.ToUpperInvariant(text[0]) + text.Substring(1).ToLowerInvariant();
        }

        /// <summary>
        /// Rebuilds the grid from config. Each row's Tag holds the SavedClientDesk object itself,
        /// which the connect and delete actions use. Stored names that differ from their
        /// sentence-case form are rewritten in config and saved once at the end.
        /// </summary>
        private void RefreshAddressBookList()
        {
            _gridAddressBook.Rows.Clear();
            bool changed = false;
            foreach (var client in _config.AddressBook)
            {
                var pretty = ToSentenceCase(client.Name);
                if (client.Name != pretty)
                {
                    client.Name = pretty;
                    changed = true;
                }

                int idx = _gridAddressBook.Rows.Add(pretty, SyreViaConfig.FormatDeskId(client.DeskId));
                _gridAddressBook.Rows[idx].Tag = client;
            }

            if (changed)
            {
                _config.Save();
            }
        }

        /// <summary>
        /// Needs a nine-digit ID in the partner box and a non-blank name from the prompt. An entry
        /// with the same unformatted desk ID is updated (name and password); otherwise a new one is
        /// added. The saved password is whatever digits the password box holds, possibly none.
        /// </summary>
        private void SaveCurrentPartnerToAddressBook()
        {
            var digits = new string((_txtPartnerId.Text ?? "").Where(char.IsDigit).ToArray());
            if (digits.Length != 9)
            {
                MessageBox.Show(this, "Enter a 9-digit Partner Desk ID first.", "SyreVia", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var defaultName = "Client (" + SyreViaConfig.FormatDeskId(digits) + ")";
            var name = ShowInputPrompt("Enter a name for this computer:", "Save Computer", defaultName);
            if (string.IsNullOrWhiteSpace(name))
            {
                return;
            }

            var pretty = ToSentenceCase(name);
            var currentPass = new string((_txtPartnerPass.Text ?? "").Where(char.IsDigit).ToArray());

            // Desk IDs are stored and compared as bare digits, so "123-456-789" and "123456789"
            // find the same entry.
            var existing = _config.AddressBook.FirstOrDefault(x => x.DeskId == digits);
            if (existing != null)
            {
                existing.Name = pretty;
                existing.SavedPassword = currentPass;
            }
            else
            {
                _config.AddressBook.Add(new SavedClientDesk { Name = pretty, DeskId = digits, SavedPassword = currentPass });
            }

            _config.Save();
            RefreshAddressBookList();
        }

        /// <summary>
        /// Acts on the first selected row. The ID box is filled with the formatted ID. The password
        /// box is overwritten only when a password was saved; otherwise whatever the user typed is
        /// used.
        /// </summary>
        private void ConnectSelectedAddressBookItem()
        {
            if (_gridAddressBook.SelectedRows.Count == 0)
            {
                return;
            }

            if (_gridAddressBook.SelectedRows[0].Tag is SavedClientDesk saved)
            {
                _txtPartnerId.Text = SyreViaConfig.FormatDeskId(saved.DeskId);
                if (!string.IsNullOrEmpty(saved.SavedPassword))
                {
                    _txtPartnerPass.Text = saved.SavedPassword;
                }
                LaunchViewerSession(saved.DeskId, _txtPartnerPass.Text);
            }
        }

        /// <summary>
        /// Removes the entry by reference, with no confirmation, then saves and rebuilds the grid.
        /// </summary>
        private void DeleteSelectedAddressBookItem()
        {
            if (_gridAddressBook.SelectedRows.Count == 0)
            {
                return;
            }

            if (_gridAddressBook.SelectedRows[0].Tag is SavedClientDesk saved)
            {
                _config.AddressBook.Remove(saved);
                _config.Save();
                RefreshAddressBookList();
            }
        }

        /// <summary>
        /// Falls back to the default logo resource when the named one is missing. Any load error is
        /// swallowed and the picture box is left empty.
        /// </summary>
        private static void TryLoadEmbeddedLogo(PictureBox box, string resourceName = "SyreVia.Logo.png")
        {
            try
            {
                var assembly = typeof(MainForm).Assembly;
                using var stream = assembly.GetManifestResourceStream(resourceName) ?? assembly.GetManifestResourceStream("SyreVia.Logo.png");
                if (stream != null)
                {
                    using var logo = Image.FromStream(stream);
                    // Image.FromStream needs its stream open for the image's lifetime, so a
                    // separate Bitmap copy is kept before both the stream and the loaded image are
                    // disposed.
                    box.Image = new Bitmap(logo);
                }
            }
            catch { }
        }

        /// <summary>
        /// Shows a modal prompt and returns the box text on OK, or null on Cancel or close. That
        /// text may be the default unchanged or an empty string. Enter and Esc map to the two
        /// buttons through AcceptButton and CancelButton. With digitsOnlyMax6, the input uses a
        /// bold font and typed characters are limited to six digits.
        /// </summary>
        private string? ShowInputPrompt(string promptText, string title, string defaultValue, bool digitsOnlyMax6 = false)
        {
            using var prompt = new Form
            {
                Text = title,
                Size = new Size(400, 175),
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterParent,
                MaximizeBox = false,
                MinimizeBox = false,
                BackColor = Color.White,
                Font = ErpTheme.CreateFont(9.5f, FontStyle.Regular)
            };
            var formIcon = ErpTheme.LoadAppIcon();
            if (formIcon != null)
            {
                prompt.Icon = formIcon;
            }

            var lblPrompt = new Label { Text = promptText, Location = new Point(16, 14), Size = new Size(350, 34), Font = ErpTheme.CreateFont(9.5f, FontStyle.Regular) };
            var txtInput = new TextBox { Text = defaultValue, Location = new Point(16, 52), Width = 350, Font = ErpTheme.CreateFont(10.5f, digitsOnlyMax6 ? FontStyle.Bold : FontStyle.Regular) };
            // Only keystrokes are filtered; a pasted or prefilled value can still hold other
            // characters, so callers filter digits again.
            if (digitsOnlyMax6)
            {
                txtInput.MaxLength = 6;
                txtInput.KeyPress += (_, e) =>
                {
                    if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar))
                    {
                        e.Handled = true;
                    }
                };
            }
            var btnOk = ErpTheme.CreatePrimaryButton("Save", new Point(196, 92), new Size(80, 30), true);
            btnOk.DialogResult = DialogResult.OK;
            var btnCancel = ErpTheme.CreateNormalButton("Cancel", new Point(286, 92), new Size(80, 30));
            btnCancel.DialogResult = DialogResult.Cancel;

            prompt.Controls.AddRange(new Control[] { lblPrompt, txtInput, btnOk, btnCancel });
            prompt.AcceptButton = btnOk;
            prompt.CancelButton = btnCancel;
            return prompt.ShowDialog(this) == DialogResult.OK ? txtInput.Text : null;
        }
    }
}
