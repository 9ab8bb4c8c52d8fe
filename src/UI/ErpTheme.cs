using System.Drawing.Drawing2D;
using System.Reflection;
using Microsoft.Win32;

namespace SyreVia.Desktop.UI;

/// <summary>
/// The look shared by every SyreVia window: the green palette, fonts, the control factories and the
/// small vector icons. The windows are borderless, so dragging is done here too.
/// </summary>
public static class ErpTheme
{
    public static Color AccentColor { get; set; } = ColorTranslator.FromHtml("#2E7D32");
    public static Color AccentForeground { get; set; } = Color.White;
    public static Color BrandGreen { get; set; } = ColorTranslator.FromHtml("#2E9620");
    public static Color DarkAccentText { get; set; } = ColorTranslator.FromHtml("#1D6B22");
    public static Color LightAccentColor { get; set; } = ColorTranslator.FromHtml("#E8F2E5");
    public static Color SurfaceColor { get; set; } = ColorTranslator.FromHtml("#F4F8F3");
    public static Color CardBackground { get; set; } = Color.White;
    public static Color BorderColor { get; set; } = ColorTranslator.FromHtml("#D2E0CE");
    public static Color PillBoxFill { get; set; } = ColorTranslator.FromHtml("#EAF5E7");
    public static Color PillBoxBorder { get; set; } = ColorTranslator.FromHtml("#BCD6B5");
    public static Color TextPrimary { get; set; } = ColorTranslator.FromHtml("#1F2A1F");
    public static Color TextSecondary { get; set; } = ColorTranslator.FromHtml("#5E6B5C");

    private static Icon? _appIcon;

    /// <summary>
    /// Reads colour overrides (HTML strings named after the colour properties) from
    /// HKCU\Software\SyreVia\Theme; the defaults stay where the key or a value is missing.
    /// </summary>
    public static void LoadFromErpRegistry()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(@"Software\SyreVia\Theme");
            if (key == null)
            {
                return;
            }
            foreach (var prop in typeof(ErpTheme).GetProperties(BindingFlags.Public | BindingFlags.Static).Where(p => p.PropertyType == typeof(Color)))
            {
                if (key.GetValue(prop.Name) is string html && html.Length > 0)
                {
                    prop.SetValue(null, ColorTranslator.FromHtml(html));
                }
            }
        }
        catch { }
    }

    public static Font CreateFont(float size, FontStyle style = FontStyle.Regular) => new("Segoe UI", size, style);

    public static Font CreateCompactFont(float size, FontStyle style = FontStyle.Regular) => new("Tahoma", size, style);

    public static Icon? LoadAppIcon()
    {
        if (_appIcon != null)
        {
            return _appIcon;
        }
        try
        {
            using var stream = typeof(ErpTheme).Assembly.GetManifestResourceStream("SyreVia.AppIcon.ico");
            _appIcon = stream != null ? new Icon(stream) : null;
        }
        catch { }
        return _appIcon;
    }

    public static Button CreatePrimaryButton(string text, Point location, Size size, bool enabled = true)
    {
        var btn = CreateFlatButton(text, location, size, AccentColor, AccentForeground, AccentColor);
        btn.Font = CreateFont(9.5f, FontStyle.Bold);
        btn.FlatAppearance.MouseOverBackColor = DarkAccentText;
        btn.Enabled = enabled;
        return btn;
    }

    public static Button CreateNormalButton(string text, Point location, Size size)
    {
        var btn = CreateFlatButton(text, location, size, CardBackground, TextPrimary, BorderColor);
        btn.FlatAppearance.MouseOverBackColor = LightAccentColor;
        return btn;
    }

    public static Button CreateStylishSaveButton(string text, Point location, Size size)
    {
        var btn = CreateFlatButton(text, location, size, PillBoxFill, DarkAccentText, PillBoxBorder);
        btn.Font = CreateCompactFont(8f, FontStyle.Bold);
        return btn;
    }

    public static Button CreateReceivedFilesButton(Point location, Size size)
    {
        var btn = CreateNormalButton("Received Files", location, size);
        btn.Font = CreateCompactFont(8f, FontStyle.Bold);
        return btn;
    }

    private static Button CreateFlatButton(string text, Point location, Size size, Color back, Color fore, Color border)
    {
        var btn = new Button
        {
            Text = text,
            Location = location,
            Size = size,
            FlatStyle = FlatStyle.Flat,
            BackColor = back,
            ForeColor = fore,
            Font = CreateFont(9f),
            Cursor = Cursors.Hand,
            UseMnemonic = false
        };
        btn.FlatAppearance.BorderColor = border;
        return btn;
    }

    /// <summary>A borderless button painted with a small "copy" or "refresh" glyph.</summary>
    public static Button CreateVectorIconButton(string iconType, Point location, Size size, Color back, bool drawBorder)
    {
        var btn = CreateFlatButton(string.Empty, location, size, back, DarkAccentText, drawBorder ? PillBoxBorder : back);
        btn.FlatAppearance.BorderSize = drawBorder ? 1 : 0;
        btn.FlatAppearance.MouseOverBackColor = LightAccentColor;
        btn.Paint += (_, e) =>
        {
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            int s = Math.Min(btn.Width, btn.Height) / 2;
            int x = (btn.Width - s) / 2, y = (btn.Height - s) / 2;
            using var pen = new Pen(DarkAccentText, 1.6f);
            if (iconType == "refresh")
            {
                g.DrawArc(pen, x, y, s, s, 30, 300);
                var tip = new PointF(x + s * 0.93f, y + s * 0.25f);
                g.DrawLines(pen, new[] { new PointF(tip.X - s * 0.3f, tip.Y), tip, new PointF(tip.X, tip.Y - s * 0.3f) });
            }
            else
            {
                using var rear = CreateRoundedRectPath(new Rectangle(x, y, s * 2 / 3, s * 2 / 3), 3);
                using var front = CreateRoundedRectPath(new Rectangle(x + s / 3, y + s / 3, s * 2 / 3, s * 2 / 3), 3);
                g.DrawPath(pen, rear);
                using (var fill = new SolidBrush(back)) g.FillPath(fill, front);
                g.DrawPath(pen, front);
            }
        };
        return btn;
    }

    /// <summary>A rounded white box holding a borderless text box.</summary>
    public static (Panel Panel, TextBox TextBox) CreateRoundedInput(Point location, Size size, float fontSize, bool boldText)
    {
        var panel = new Panel { Location = location, Size = size, BackColor = CardBackground };
        var txt = new TextBox
        {
            BorderStyle = BorderStyle.None,
            Font = CreateFont(fontSize, boldText ? FontStyle.Bold : FontStyle.Regular),
            ForeColor = TextPrimary,
            BackColor = CardBackground,
            Location = new Point(10, 6),
            Width = size.Width - 20
        };
        panel.Paint += (_, e) =>
        {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using var path = CreateRoundedRectPath(new Rectangle(0, 0, panel.Width - 1, panel.Height - 1), 8);
            using var pen = new Pen(txt.Focused ? BrandGreen : BorderColor, 1.2f);
            e.Graphics.DrawPath(pen, path);
        };
        txt.GotFocus += (_, _) => panel.Invalidate();
        txt.LostFocus += (_, _) => panel.Invalidate();
        panel.Click += (_, _) => txt.Focus();
        panel.Controls.Add(txt);
        return (panel, txt);
    }

    /// <summary>A read-only grid that selects one whole row at a time and has no new-row line.</summary>
    public static DataGridView CreateProjectErpGrid(Point location, Size size)
    {
        var grid = new DataGridView
        {
            Location = location,
            Size = size,
            ReadOnly = true,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false,
            MultiSelect = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            RowHeadersVisible = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            BackgroundColor = CardBackground,
            BorderStyle = BorderStyle.None,
            GridColor = BorderColor,
            Font = CreateFont(8.5f),
            ColumnHeadersHeight = 22,
            RowTemplate = { Height = 20 },
            EnableHeadersVisualStyles = false
        };
        grid.ColumnHeadersDefaultCellStyle.BackColor = LightAccentColor;
        grid.ColumnHeadersDefaultCellStyle.ForeColor = TextPrimary;
        grid.DefaultCellStyle.SelectionBackColor = PillBoxFill;
        grid.DefaultCellStyle.SelectionForeColor = DarkAccentText;
        // A right click selects the row under it, so the context menu acts on that row.
        grid.CellMouseDown += (_, e) =>
        {
            if (e.Button == MouseButtons.Right && e.RowIndex >= 0)
            {
                grid.Rows[e.RowIndex].Selected = true;
            }
        };
        return grid;
    }

    public static GraphicsPath CreateRoundedRectPath(Rectangle r, int radius) => CreateRoundedPath(r, radius, true);

    /// <summary>Rounded at the top only, for a card's header strip.</summary>
    public static GraphicsPath CreateTopRoundedRectPath(Rectangle r, int radius) => CreateRoundedPath(r, radius, false);

    private static GraphicsPath CreateRoundedPath(Rectangle r, int radius, bool roundBottom)
    {
        int d = radius * 2;
        var path = new GraphicsPath();
        path.AddArc(r.X, r.Y, d, d, 180, 90);
        path.AddArc(r.Right - d, r.Y, d, d, 270, 90);
        if (roundBottom)
        {
            path.AddArc(r.Right - d, r.Bottom - d, d, d, 0, 90);
            path.AddArc(r.X, r.Bottom - d, d, d, 90, 90);
        }
        else
        {
            path.AddLine(r.Right, r.Bottom, r.X, r.Bottom);
        }
        path.CloseFigure();
        return path;
    }

    public static void DrawMonitorIcon(Graphics g, int x, int y, int size, Color color)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using var pen = new Pen(color, 1.6f);
        g.DrawRectangle(pen, x, y, size, size * 0.7f);
        g.DrawLine(pen, x + size / 2f, y + size * 0.7f, x + size / 2f, y + size * 0.9f);
        g.DrawLine(pen, x + size * 0.25f, y + size * 0.95f, x + size * 0.75f, y + size * 0.95f);
    }

    public static void DrawChainLinkIcon(Graphics g, int x, int y, int size, Color color)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using var pen = new Pen(color, 1.8f);
        g.DrawEllipse(pen, x, y + size * 0.25f, size * 0.6f, size * 0.45f);
        g.DrawEllipse(pen, x + size * 0.4f, y + size * 0.3f, size * 0.6f, size * 0.45f);
    }

    public static void DrawCheckCircleIcon(Graphics g, int x, int y, int size, Color color)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var brush = new SolidBrush(color)) g.FillEllipse(brush, x, y, size, size);
        using var pen = new Pen(Color.White, 2f);
        g.DrawLines(pen, new[] { new PointF(x + size * 0.27f, y + size * 0.52f), new PointF(x + size * 0.44f, y + size * 0.68f), new PointF(x + size * 0.74f, y + size * 0.34f) });
    }

    /// <summary>Lets a borderless window be moved by dragging the given control.</summary>
    public static void EnableDragMove(Control handle, Form form)
    {
        Point? grab = null;
        handle.MouseDown += (_, e) => { if (e.Button == MouseButtons.Left) grab = e.Location; };
        handle.MouseUp += (_, _) => grab = null;
        handle.MouseMove += (_, e) =>
        {
            if (grab is Point start)
            {
                form.Location = new Point(form.Left + e.X - start.X, form.Top + e.Y - start.Y);
            }
        };
    }

    public static PictureBox CreateTitleBarIconBox(Point location)
    {
        return new PictureBox
        {
            Location = location,
            Size = new Size(22, 22),
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Color.Transparent,
            Image = LoadAppIcon()?.ToBitmap()
        };
    }

    /// <summary>A caption drawn as a bold part followed by a regular part.</summary>
    public sealed class DualWeightLabel : Control
    {
        private string _boldText;
        private string _regularText;

        public DualWeightLabel(string boldText, string regularText, Point location, Size size)
        {
            _boldText = boldText;
            _regularText = regularText;
            Location = location;
            Size = size;
            SetStyle(ControlStyles.SupportsTransparentBackColor | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
        }

        public void SetTexts(string boldText, string regularText)
        {
            _boldText = boldText;
            _regularText = regularText;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using var bold = CreateFont(8.5f, FontStyle.Bold);
            using var regular = CreateCompactFont(7.75f);
            const TextFormatFlags flags = TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;
            int boldWidth = TextRenderer.MeasureText(e.Graphics, _boldText, bold, Size, flags).Width;
            TextRenderer.DrawText(e.Graphics, _boldText, bold, new Rectangle(0, 0, boldWidth + 2, Height), TextPrimary, flags);
            TextRenderer.DrawText(e.Graphics, " " + _regularText, regular, new Rectangle(boldWidth + 2, 0, Width - boldWidth - 2, Height), TextSecondary, flags);
        }
    }

    /// <summary>A check box whose box turns green with a white tick when checked.</summary>
    public sealed class StyledGreenCheckBox : CheckBox
    {
        public StyledGreenCheckBox(string text, bool isChecked, Point location, Size size, Font font)
        {
            Text = text;
            Checked = isChecked;
            Location = location;
            Size = size;
            Font = font;
            ForeColor = TextPrimary;
            Cursor = Cursors.Hand;
            UseMnemonic = false;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(Parent?.BackColor ?? CardBackground);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            int box = 14, top = (Height - box) / 2;
            using var path = CreateRoundedRectPath(new Rectangle(0, top, box, box), 3);
            using (var fill = new SolidBrush(Checked ? BrandGreen : CardBackground)) g.FillPath(fill, path);
            using (var border = new Pen(Checked ? BrandGreen : PillBoxBorder, 1.2f)) g.DrawPath(border, path);
            if (Checked)
            {
                using var tick = new Pen(Color.White, 2f);
                g.DrawLines(tick, new[] { new PointF(3, top + 7), new PointF(6, top + 10), new PointF(11, top + 4) });
            }
            TextRenderer.DrawText(g, Text, Font, new Rectangle(box + 6, 0, Width - box - 6, Height), ForeColor, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
        }
    }
}
