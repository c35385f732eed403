/*
 * Provides three WinForms pieces: a tray helper that hides a form to the notification area when it
 * is minimized and brings it back from the icon, and two owner-drawn rounded buttons that paint a
 * layered glow, a body and centred text. TrayIcon wires itself to the form's Resize, Shown and
 * FormClosed events in its constructor, so the form needs no further calls for minimize, restore
 * or cleanup. Its hidden and disposed flags make repeated hides and calls after closing return
 * early. Both buttons track hover and pressed state from mouse events, call Invalidate, and redraw
 * everything in OnPaint.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Wolf
{
    // Минимизация и развёртывание в системный трей. Иконка — иконка процесса
    // (встроена в exe), клик её разворачивает. Закрытие окна иконку убирает.
    public sealed class TrayIcon : IDisposable
    {
        private readonly Form form;
        private readonly string title;
        private readonly string hint;
        private readonly NotifyIcon icon;
        /// <summary>
        /// Set by DoHide and cleared by Restore, so a second queued or direct hide while already
        /// hidden does nothing.
        /// </summary>
        private bool hidden;
        /// <summary>
        /// Stays true for the life of the object, so the hint balloon appears only on the first
        /// hide.
        /// </summary>
        private bool balloonShown;
        /// <summary>
        /// Set once by Dispose; after that, hide, minimize and restore calls return without
        /// touching the icon or form.
        /// </summary>
        private bool disposed;

        /// <summary>
        /// The icon is created invisible and only appears when the form is first shown. Both a left
        /// click and a double click on it call Restore.
        /// </summary>
        public TrayIcon(Form form, string title, string hint)
        {
            this.form = form;
            this.title = title;
            this.hint = hint;

            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Items.Add(Item("Открыть окно", delegate { Restore(); }));
            menu.Items.Add(Item("Свернуть в трей", delegate { MinimizeToTray(); }));
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(Item("Выход", delegate { Exit(); }));

            icon = new NotifyIcon();
            // Truncated so the tooltip stays within NotifyIcon's text length limit.
            icon.Text = Truncate(title, 63);
            icon.Icon = AppIcon();
            icon.ContextMenuStrip = menu;
            icon.DoubleClick += delegate { Restore(); };
            icon.MouseUp += delegate(object s, MouseEventArgs e)
            {
                if (e.Button == MouseButtons.Left) Restore();
            };
            icon.Visible = false;

            form.Resize += delegate { OnFormResize(); };
            form.Shown += delegate { ShowIcon(); };
            form.FormClosed += delegate { Dispose(); };
        }

        public bool IsHidden
        {
            get { return hidden; }
        }

        private static ToolStripItem Item(string text, EventHandler onClick)
        {
            ToolStripMenuItem mi = new ToolStripMenuItem(text);
            mi.Click += onClick;
            return mi;
        }

        /// <summary>
        /// Uses the icon of the running executable and falls back to the stock application icon if
        /// extraction throws or returns null.
        /// </summary>
        private static Icon AppIcon()
        {
            try
            {
                Icon got = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
                if (got != null) return got;
            }
            catch { }
            return SystemIcons.Application;
        }

        /// <summary>
        /// A null or empty title becomes "Wolf". Longer text is cut, so a 70-character title keeps
        /// its first 63 characters.
        /// </summary>
        private static string Truncate(string text, int max)
        {
            if (string.IsNullOrEmpty(text)) return "Wolf";
            return text.Length <= max ? text : text.Substring(0, max);
        }

        /// <summary>
        /// Reacts only to the Minimized state. The hide is posted with BeginInvoke so it runs after
        /// the current resize message finishes rather than inside it. Any exception from posting is
        /// ignored.
        /// </summary>
        private void OnFormResize()
        {
            if (form.WindowState != FormWindowState.Minimized) return;
            try
            {
                form.BeginInvoke(new Action(DoHide));
            }
            catch { }
        }

        /// <summary>
        /// Setting WindowState raises Resize, which also queues DoHide. The direct call hides at
        /// once, and the queued call then returns early because hidden is already true.
        /// </summary>
        public void MinimizeToTray()
        {
            if (disposed || form.IsDisposed) return;
            form.WindowState = FormWindowState.Minimized;
            DoHide();
        }

        private void ShowIcon()
        {
            try
            {
                icon.Visible = true;
            }
            catch { }
        }

        /// <summary>
        /// Removes the taskbar button before hiding, so a minimized form leaves no trace except the
        /// tray icon. A failure showing the 5000 ms balloon is swallowed.
        /// </summary>
        private void DoHide()
        {
            if (disposed || hidden || form.IsDisposed) return;
            hidden = true;
            form.ShowInTaskbar = false;
            form.Hide();
            ShowIcon();
            if (!balloonShown)
            {
                balloonShown = true;
                try
                {
                    icon.BalloonTipTitle = Truncate(title, 63);
                    icon.BalloonTipText = hint;
                    icon.BalloonTipIcon = ToolTipIcon.Info;
                    icon.ShowBalloonTip(5000);
                }
                catch { }
            }
        }

        /// <summary>
        /// Shows the form before leaving the Minimized state, then activates it and brings it to
        /// the front. Clearing hidden lets the next minimize hide the form again.
        /// </summary>
        public void Restore()
        {
            if (disposed || form.IsDisposed) return;
            hidden = false;
            form.ShowInTaskbar = true;
            form.Show();
            if (form.WindowState == FormWindowState.Minimized)
                form.WindowState = FormWindowState.Normal;
            form.Activate();
            form.BringToFront();
        }

        /// <summary>
        /// Restores first so the form is visible and normal while closing. Close raises FormClosed,
        /// whose handler calls Dispose and removes the icon.
        /// </summary>
        public void Exit()
        {
            Restore();
            form.Close();
        }

        /// <summary>
        /// Safe to call repeatedly. Making the icon invisible before disposing removes it from the
        /// notification area immediately.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            try
            {
                icon.Visible = false;
                icon.Dispose();
            }
            catch { }
        }
    }

    // Текстовая кнопка с неоновым свечением. Тело кнопки отступает от краёв
    // на Inset, вокруг него рисуется ореол цвета glow; фон — цвет панели.
    public sealed class NeonButton : Control
    {
        /// <summary>
        /// The body sits this many pixels inside the control edges; the glow rings, inflated by at
        /// most GlowSteps pixels, fit in that margin.
        /// </summary>
        private const int Inset = 10;
        private const int GlowSteps = 6;
        private const int GlowAlpha = 110;
        private readonly Color glow;
        private bool hover;
        private bool pressed;

        public NeonButton(string text, Color glow, Color panel)
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Text = text;
            this.glow = glow;
            BackColor = panel;
            ForeColor = Color.FromArgb(214, 236, 255);
            Font = Theme.Font(9.5f, FontStyle.Bold);
            Cursor = Cursors.Hand;
            TabStop = true;
            // Default corner radius equals Inset, which is 10.
            Radius = Inset;
        }

        public int Radius { get; set; }

        private Color Fill
        {
            get { return Color.FromArgb(22, 34, 52); }
        }

        private Color Border
        {
            get { return Color.FromArgb(120, 200, 255); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(BackColor);

            // For a 120×40 control the body is 100×20 at (10,10). A control of 20 pixels or less
            // in either dimension draws only the background.
            Rectangle body = new Rectangle(Inset, Inset, Width - Inset * 2, Height - Inset * 2);
            if (body.Width <= 0 || body.Height <= 0) return;

            // свечение: несколько контуров убывающей яркости в стороны
            for (int i = GlowSteps; i >= 1; i--)
            {
                Rectangle r = body;
                r.Inflate(i, i);
                // Outer rings are fainter: i=6 gives 110*(1-6/7)=15 and i=1 gives 94. Hover adds
                // 25, pressed subtracts 20, and the result is clamped to 0–255. Rings are drawn
                // outermost first, so brighter inner rings lie on top.
                int a = (int)(GlowAlpha * (1.0 - (double)i / (GlowSteps + 1)));
                if (hover) a += 25;
                if (pressed) a -= 20;
                if (a < 0) a = 0; if (a > 255) a = 255;
                // The radius grows with the inflation so each ring stays concentric with the
                // body's corners.
                using (GraphicsPath path = Round(r, Radius + i))
                using (Pen p = new Pen(Color.FromArgb(a, glow), 2f))
                    g.DrawPath(p, path);
            }

            using (GraphicsPath rp = Round(body, Radius))
            {
                using (SolidBrush b = new SolidBrush(pressed ? Color.FromArgb(16, 26, 40) : Fill))
                    g.FillPath(b, rp);
                using (Pen border = new Pen(hover ? Color.FromArgb(190, 230, 255) : Border, 1.6f))
                    g.DrawPath(border, rp);
            }

            TextRenderer.DrawText(g, Text, Font, body, ForeColor,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine |
                TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }

        /// <summary>
        /// The corner diameter is twice the radius, at least 2, and clamped to the rectangle's
        /// width and height. With radius 10 on a 100×20 body, d=20 equals the height, so the ends
        /// become full semicircles. The four arcs go clockwise from the top-left, and AddArc joins
        /// them with straight edges.
        /// </summary>
        private static GraphicsPath Round(Rectangle r, int radius)
        {
            GraphicsPath path = new GraphicsPath();
            int d = Math.Max(2, radius * 2);
            if (d > r.Width) d = r.Width;
            if (d > r.Height) d = r.Height;
            path.AddArc(r.X, r.Y, d, d, 180f, 90f);
            path.AddArc(r.Right - d, r.Y, d, d, 270f, 90f);
            path.AddArc(r.Right - d, r.Bottom - d, d, d, 0f, 90f);
            path.AddArc(r.X, r.Bottom - d, d, d, 90f, 90f);
            path.CloseFigure();
            return path;
        }

        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        /// <summary>
        /// Leaving also clears pressed, so dragging the pointer off while holding the button does
        /// not leave it darkened.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) { hover = false; pressed = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnMouseDown(MouseEventArgs e) { pressed = true; Invalidate(); base.OnMouseDown(e); }
        protected override void OnMouseUp(MouseEventArgs e) { pressed = false; Invalidate(); base.OnMouseUp(e); }
        /// <summary>
        /// Reporting Space and Return as input keys lets them reach OnKeyDown and OnKeyUp instead
        /// of being taken by dialog key handling.
        /// </summary>
        protected override bool IsInputKey(Keys keyData)
        {
            if (keyData == Keys.Space || keyData == Keys.Return) return true;
            return base.IsInputKey(keyData);
        }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Space || e.KeyCode == Keys.Return)
            {
                pressed = true;
                Invalidate();
            }
            base.OnKeyDown(e);
        }
        /// <summary>
        /// The click is raised on key release, matching a mouse click, which completes on
        /// button-up.
        /// </summary>
        protected override void OnKeyUp(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Space || e.KeyCode == Keys.Return)
            {
                pressed = false;
                Invalidate();
                OnClick(EventArgs.Empty);
            }
            base.OnKeyUp(e);
        }
    }

    // Графическая кнопка: вместо заливки — картинка Face, обрезанная по
    // скруглённому контуру, с необязательным свечением цвета GlowColor
    // (прозрачный цвет или GlowInset == 0 его отключают). Radius,
    // FallbackFill (цвет, когда Face == null), PanelColor (фон панели под
    // скруглением), BorderColor задают оформление.
    public sealed class ImageButton : Button
    {
        private const int GlowSteps = 6;
        private const int GlowAlpha = 120;
        /// <summary>
        /// Shared by the shadow and main text so both are laid out identically.
        /// </summary>
        private const TextFormatFlags Flags = TextFormatFlags.HorizontalCenter |
            TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;
        private Image face;
        private bool hover, pressed;

        /// <summary>
        /// Flat style with a zero border and UserPaint leave all visible drawing to OnPaint.
        /// GlowColor starts as an empty colour with alpha 0 and GlowInset starts at 0, so the glow
        /// is off until both are set.
        /// </summary>
        public ImageButton()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            UseVisualStyleBackColor = false;
            BackColor = Color.Transparent;
            ForeColor = Color.White;
            Radius = 8;
            PanelColor = Theme.BgPanel;
            BorderColor = Color.FromArgb(92, 12, 12);
            FallbackFill = Color.FromArgb(96, 22, 18);
        }

        public Image Face
        {
            get { return face; }
            set
            {
                face = value;
                Invalidate();
            }
        }

        public Color PanelColor { get; set; }
        public Color BorderColor { get; set; }
        public Color FallbackFill { get; set; }
        public int Radius { get; set; }
        public Color GlowColor { get; set; }
        public int GlowInset { get; set; }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(PanelColor);

            Rectangle body = ClientRectangle;
            // The body shrinks by GlowInset+1 on each side: a 100×30 button with GlowInset 6 gets
            // an 86×16 body. At 2 pixels or less only the panel colour is drawn.
            body.Inflate(-(GlowInset + 1), -(GlowInset + 1));
            if (body.Width <= 2 || body.Height <= 2) return;

            if (GlowInset > 0 && GlowColor.A > 0)
            {
                for (int i = GlowSteps; i >= 1; i--)
                {
                    Rectangle r = body;
                    r.Inflate(i, i);
                    // With GlowAlpha 120, i=6 gives 17 and i=1 gives 102. Hover adds 25 only while
                    // enabled.
                    int a = (int)(GlowAlpha * (1.0 - (double)i / (GlowSteps + 1)));
                    if (hover && Enabled) a += 25;
                    if (pressed) a -= 20;
                    if (a < 0) a = 0; if (a > 255) a = 255;
                    using (GraphicsPath path = Round(r, Radius + i))
                    using (Pen p = new Pen(Color.FromArgb(a, GlowColor), 2f))
                        g.DrawPath(p, path);
                }
            }

            using (GraphicsPath rp = Round(body, Radius))
            {
                if (face != null)
                {
                    // The current clip is saved, replaced by the rounded path while the image is
                    // stretched into the body, and then restored so the overlays and border are
                    // not clipped.
                    using (Region oldClip = g.Clip)
                    {
                        g.SetClip(rp);
                        g.DrawImage(face, body);
                        g.Clip = oldClip;
                    }
                }
                else
                {
                    using (SolidBrush b = new SolidBrush(FallbackFill))
                        g.FillPath(b, rp);
                }
                // The translucent overlays stack over the face or fill: a faint white on hover, a
                // black shade when pressed, and a background-coloured veil at alpha 120 when
                // disabled.
                if (hover && Enabled)
                {
                    using (SolidBrush hb = new SolidBrush(Color.FromArgb(26, 255, 255, 255)))
                        g.FillPath(hb, rp);
                }
                if (pressed)
                {
                    using (SolidBrush pb = new SolidBrush(Color.FromArgb(70, 0, 0, 0)))
                        g.FillPath(pb, rp);
                }
                if (!Enabled)
                {
                    using (SolidBrush db = new SolidBrush(Color.FromArgb(GlowAlpha, Theme.Bg)))
                        g.FillPath(db, rp);
                }
                using (Pen border = new Pen(BorderColor, 1.4f))
                    g.DrawPath(border, rp);
            }

            // A dark copy of the text, offset one pixel right and down, is drawn first as a drop
            // shadow under the main text.
            Rectangle shadow = body;
            shadow.Offset(1, 1);
            TextRenderer.DrawText(g, Text, Font, shadow,
                Color.FromArgb(170, 0, 0, 0), Flags);
            TextRenderer.DrawText(g, Text, Font, body,
                Enabled ? ForeColor : Color.FromArgb(150, 200, 200, 200), Flags);
        }

        private static GraphicsPath Round(Rectangle r, int radius)
        {
            GraphicsPath path = new GraphicsPath();
            int d = Math.Max(2, radius * 2);
            if (d > r.Width) d = r.Width;
            if (d > r.Height) d = r.Height;
            path.AddArc(r.X, r.Y, d, d, 180f, 90f);
            path.AddArc(r.Right - d, r.Y, d, d, 270f, 90f);
            path.AddArc(r.Right - d, r.Bottom - d, d, d, 0f, 90f);
            path.AddArc(r.X, r.Bottom - d, d, d, 90f, 90f);
            path.CloseFigure();
            return path;
        }

        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hover = false; pressed = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnMouseDown(MouseEventArgs e) { pressed = true; Invalidate(); base.OnMouseDown(e); }
        protected override void OnMouseUp(MouseEventArgs e) { pressed = false; Invalidate(); base.OnMouseUp(e); }
        /// <summary>
        /// Repaints on an enabled change because the veil, the text colour and hover handling all
        /// depend on Enabled.
        /// </summary>
        protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }
    }
}
