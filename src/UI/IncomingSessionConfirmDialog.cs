namespace SyreVia.Desktop.UI;

public sealed class IncomingSessionConfirmDialog : Form
{
    private readonly CheckBox _chkControl;
    private readonly CheckBox _chkClipboard;
    private readonly System.Windows.Forms.Timer _countdownTimer;
    private readonly Button _btnAccept;

    public bool Accepted { get; private set; }
    public bool AllowMouseAndKeyboard { get; private set; } = true;
    public bool AllowClipboardAndFilePaste { get; private set; } = true;

    private int _secondsRemaining = 30;

    public IncomingSessionConfirmDialog(string technicianName, string myDeskId)
    {
        ErpTheme.LoadFromErpRegistry();

        Text = "Remote Support Request";
        Size = new Size(400, 290);
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        TopMost = true;
        BackColor = Color.White;
        Font = ErpTheme.CreateFont(9.5f);
        var icon = ErpTheme.LoadAppIcon();
        if (icon != null)
        {
            Icon = icon;
        }

        var topBar = new Panel
        {
            Dock = DockStyle.Top,
            Height = 36,
            BackColor = ErpTheme.AccentColor,
        };
        ErpTheme.EnableDragMove(topBar, this);

        var appIcon = ErpTheme.CreateTitleBarIconBox(new Point(10, 7));
        ErpTheme.EnableDragMove(appIcon, this);

        var lblTitleBar = new Label
        {
            Text = "Remote Support Confirmation",
            Font = ErpTheme.CreateFont(10f, FontStyle.Bold),
            ForeColor = ErpTheme.AccentForeground,
            AutoSize = true,
            Location = new Point(38, 9),
            UseMnemonic = false,
        };
        ErpTheme.EnableDragMove(lblTitleBar, this);

        var btnCloseTitle = new Button
        {
            Text = "✕",
            Size = new Size(34, 34),
            Location = new Point(Width - 36, 1),
            FlatStyle = FlatStyle.Flat,
            BackColor = ErpTheme.AccentColor,
            ForeColor = ErpTheme.AccentForeground,
            Font = ErpTheme.CreateFont(9.5f, FontStyle.Bold),
            Cursor = Cursors.Hand,
        };
        btnCloseTitle.FlatAppearance.BorderSize = 0;
        btnCloseTitle.Click += (_, _) =>
        {
            Accepted = false;
            DialogResult = DialogResult.Cancel;
            Close();
        };
        topBar.Controls.AddRange(new Control[] { appIcon, lblTitleBar, btnCloseTitle });

        var lblPrompt = new Label
        {
            Text = "Allow Remote Connection?",
            Font = ErpTheme.CreateFont(12f, FontStyle.Bold),
            ForeColor = ErpTheme.DarkAccentText,
            Location = new Point(24, 52),
            AutoSize = true,
        };

        var lblInfo = new Label
        {
            Text = $"{technicianName}\r\nis requesting to connect to Desk ID: {myDeskId}",
            Font = ErpTheme.CreateFont(9.25f),
            ForeColor = ErpTheme.TextSecondary,
            Location = new Point(24, 80),
            Size = new Size(352, 40),
            UseMnemonic = false,
        };

        var permissionsPanel = new Panel
        {
            Location = new Point(24, 128),
            Size = new Size(352, 82),
            BackColor = ErpTheme.SurfaceColor,
            BorderStyle = BorderStyle.FixedSingle,
        };

        _chkControl = new CheckBox
        {
            Text = "Allow Mouse && Keyboard Control",
            Checked = true,
            Font = ErpTheme.CreateFont(9.25f),
            ForeColor = ErpTheme.TextPrimary,
            Location = new Point(14, 14),
            AutoSize = true,
        };

        _chkClipboard = new CheckBox
        {
            Text = "Allow File && Text Copy-Paste (Ctrl+C / Ctrl+V)",
            Checked = true,
            Font = ErpTheme.CreateFont(9.25f),
            ForeColor = ErpTheme.TextPrimary,
            Location = new Point(14, 44),
            AutoSize = true,
        };

        permissionsPanel.Controls.AddRange(new Control[] { _chkControl, _chkClipboard });

        _btnAccept = ErpTheme.CreatePrimaryButton("Accept (30s)", new Point(24, 228), new Size(170, 34), enabled: true);
        _btnAccept.Click += (_, _) =>
        {
            AllowMouseAndKeyboard = _chkControl.Checked;
            AllowClipboardAndFilePaste = _chkClipboard.Checked;
            Accepted = true;
            DialogResult = DialogResult.OK;
            Close();
        };

        var btnReject = ErpTheme.CreateNormalButton("Reject", new Point(206, 228), new Size(170, 34));
        btnReject.Click += (_, _) =>
        {
            Accepted = false;
            DialogResult = DialogResult.Cancel;
            Close();
        };

        Controls.AddRange(new Control[]
        {
            topBar,
            lblPrompt,
            lblInfo,
            permissionsPanel,
            _btnAccept,
            btnReject,
        });

        _countdownTimer = new System.Windows.Forms.Timer
        {
            Interval = 1000,
        };
        _countdownTimer.Tick += (_, _) =>
        {
            _secondsRemaining--;
            if (_secondsRemaining <= 0)
            {
                _countdownTimer.Stop();
                AllowMouseAndKeyboard = _chkControl.Checked;
                AllowClipboardAndFilePaste = _chkClipboard.Checked;
                Accepted = true;
                DialogResult = DialogResult.OK;
                Close();
                return;
            }

            _btnAccept.Text = $"Accept ({_secondsRemaining}s)";
        };

        Shown += (_, _) => _countdownTimer.Start();
        FormClosing += (_, _) => _countdownTimer.Stop();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using var pen = new Pen(ErpTheme.AccentColor, 2);
        e.Graphics.DrawRectangle(pen, 1, 1, Width - 2, Height - 2);
    }
}
