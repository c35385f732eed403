/*
 * Defines a dark colour palette and applies it to WinForms controls. Apply recolours a form and
 * walks its control tree, choosing a style for each control by its type. The factory helpers build
 * labels, buttons, inputs and bordered panels already styled. ReportProgress and the Ui extension
 * hop to the UI thread with BeginInvoke when called from a worker thread.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Wolf
{
    /// <summary>
    ///  олоры, шрифт и общий вид
    /// </summary>
    public static class Theme
    {
        public const string FontName = "Segoe UI";
        public static readonly Color Bg = Color.FromArgb(24, 26, 31);
        public static readonly Color BgPanel = Color.FromArgb(31, 34, 41);
        public static readonly Color BgInput = Color.FromArgb(38, 42, 50);
        public static readonly Color BgHover = Color.FromArgb(45, 50, 60);
        public static readonly Color Line = Color.FromArgb(56, 62, 74);
        public static readonly Color Text = Color.FromArgb(223, 228, 236);
        public static readonly Color TextDim = Color.FromArgb(146, 155, 168);
        public static readonly Color Accent = Color.FromArgb(214, 122, 47);
        public static readonly Color AccentDark = Color.FromArgb(163, 90, 32);
        public static readonly Color Ok = Color.FromArgb(96, 190, 120);
        public static readonly Color Warn = Color.FromArgb(232, 188, 74);
        public static readonly Color Err = Color.FromArgb(226, 92, 84);
        public static readonly Color Info = Color.FromArgb(96, 160, 226);

        /// <summary>
        /// Returns a new Font on each call, sized in points; the caller owns it.
        /// </summary>
        public static Font Font(float size, FontStyle style = FontStyle.Regular)
        {
            return new Font(FontName, size, style, GraphicsUnit.Point);
        }

        public static void Apply(Form form)
        {
            form.BackColor = Bg;
            form.ForeColor = Text;
            form.Font = Font(9f);
            // Double buffering is set through reflection, and any failure is ignored so styling
            // still goes ahead.
            try
            {
                ControlExt.DoubleBuffered(form, true);
            }
            catch { }
            ApplyRecursive(form);
        }

        public static void ApplyRecursive(Control parent)
        {
            // Depth-first over child controls only; the form itself is styled by Apply, not
            // ApplyOne.
            foreach (Control c in parent.Controls)
            {
                ApplyOne(c);
                if (c.HasChildren) ApplyRecursive(c);
            }
        }

        private static void ApplyOne(Control c)
        {
            // Nested forms are left alone, but their children are still visited.
            if (c is Form) return;
            if (c is Button)
            {
                var b = (Button)c;
                b.FlatStyle = FlatStyle.Flat;
                b.BackColor = BgPanel;
                b.ForeColor = Text;
                b.FlatAppearance.BorderColor = Line;
                b.FlatAppearance.MouseOverBackColor = BgHover;
                b.FlatAppearance.MouseDownBackColor = AccentDark;
            }
            else if (c is Label)
            {
                c.BackColor = Color.Transparent;
                // Only labels still in the system default text colour are recoloured, so colours
                // set earlier survive.
                if (c.ForeColor == SystemColors.ControlText) c.ForeColor = Text;
            }
            else if (c is CheckBox)
            {
                c.BackColor = Color.Transparent;
                c.ForeColor = Text;
            }
            else if (c is TextBox || c is ComboBox || c is NumericUpDown || c is ListBox || c is ListView || c is RichTextBox)
            {
                // Input-like controls all get the input background, and those that support it get
                // a flat single border.
                c.BackColor = BgInput;
                c.ForeColor = Text;
                if (c is ComboBox) ((ComboBox)c).FlatStyle = FlatStyle.Flat;
                if (c is ListView)
                {
                    var l = (ListView)c;
                    l.BackColor = BgInput;
                    l.ForeColor = Text;
                    l.BorderStyle = BorderStyle.FixedSingle;
                }
                if (c is ListBox) ((ListBox)c).BorderStyle = BorderStyle.FixedSingle;
                if (c is TextBox) ((TextBox)c).BorderStyle = BorderStyle.FixedSingle;
            }
            else if (c is TabControl)
            {
                c.BackColor = Bg;
            }
            else if (c is GroupBox)
            {
                c.ForeColor = Text;
            }
            else if (c is ProgressBar)
            {
                c.BackColor = BgInput;
            }
            else if (c is Panel || c is SplitContainer || c is TableLayoutPanel || c is FlowLayoutPanel)
            {
                // Only containers still in the system default background change; TabPage derives
                // from Panel, so default tab pages also get BgPanel.
                if (c.BackColor == SystemColors.Control) c.BackColor = BgPanel;
            }
        }

        public static ListView StyleList(ListView list)
        {
            list.BackColor = BgInput;
            list.ForeColor = Text;
            list.BorderStyle = BorderStyle.FixedSingle;
            return list;
        }

        /// <summary>
        /// Accent buttons use AccentDark for both fill and border. Text is always white, unlike
        /// buttons styled through ApplyOne.
        /// </summary>
        public static Button Button(string text, int x, int y, int w, int h, EventHandler onClick, bool accent)
        {
            var b = new Button();
            b.Text = text;
            b.Location = new Point(x, y);
            b.Size = new Size(w, h);
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderColor = accent ? AccentDark : Line;
            b.BackColor = accent ? AccentDark : BgPanel;
            b.ForeColor = Color.White;
            if (onClick != null) b.Click += onClick;
            return b;
        }

        public static Label Label(string text, int x, int y)
        {
            return new Label { Text = text, Location = new Point(x, y), AutoSize = true, BackColor = Color.Transparent, ForeColor = Text };
        }

        public static Label Dim(string text, int x, int y)
        {
            var l = Label(text, x, y);
            l.ForeColor = TextDim;
            return l;
        }

        public static Label Title(string text, int x, int y)
        {
            var l = Label(text, x, y);
            l.Font = Font(12f, FontStyle.Bold);
            l.ForeColor = Accent;
            return l;
        }

        public static TextBox Input(int x, int y, int w)
        {
            return new TextBox { Location = new Point(x, y), Width = w, BackColor = BgInput, ForeColor = Text, BorderStyle = BorderStyle.FixedSingle };
        }

        public static Panel Card(int x, int y, int w, int h)
        {
            var p = new Panel { Location = new Point(x, y), Size = new Size(w, h), BackColor = BgPanel };
            // The rectangle ends at Width-1 and Height-1 so the right and bottom edges fall inside
            // the client area. A new pen is created and disposed on each paint.
            p.Paint += delegate (object s, PaintEventArgs e)
            {
                using (var pen = new Pen(Line))
                    e.Graphics.DrawRectangle(pen, 0, 0, p.Width - 1, p.Height - 1);
            };
            return p;
        }

        public static void SetStatus(Label label, string text, Color color)
        {
            label.Text = text;
            label.ForeColor = color;
        }

        /// <summary>
        /// Safe to call from any thread: off the UI thread it re-queues itself with BeginInvoke and
        /// returns. A disposed owner, bar or caption is skipped.
        /// </summary>
        public static void ReportProgress(Control owner, ProgressBar bar, int percent,
            Label caption, string text)
        {
            if (owner == null || owner.IsDisposed) return;
            if (owner.InvokeRequired)
            {
                owner.BeginInvoke(new Action(delegate
                {
                    ReportProgress(owner, bar, percent, caption, text);
                }));
                return;
            }
            // Clamped to the bar's 0 to 100 range: 130 shows as 100 and -5 as 0.
            if (bar != null && !bar.IsDisposed)
                bar.Value = Math.Max(0, Math.Min(100, percent));
            if (caption != null && !caption.IsDisposed)
                caption.Text = text;
        }
    }

    public static class ControlExt
    {
        /// <summary>
        /// DoubleBuffered is not public on Control, so it is looked up as a non-public instance
        /// property; if it cannot be found, nothing happens.
        /// </summary>
        public static void DoubleBuffered(this Control c, bool value)
        {
            var prop = typeof(Control).GetProperty(
                "DoubleBuffered",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            if (prop != null) prop.SetValue(c, value, null);
        }

        /// <summary>
        /// Runs the action inline on the UI thread, otherwise queues it without waiting. A null or
        /// disposed control drops it.
        /// </summary>
        public static void Ui(this Control c, Action action)
        {
            if (c == null || c.IsDisposed) return;
            if (c.InvokeRequired) c.BeginInvoke(action);
            else action();
        }

        /// <summary>
        /// Uses 10-point bold in the main text colour and returns the same label so calls can be
        /// chained.
        /// </summary>
        public static Label Bold(this Label l)
        {
            l.Font = Theme.Font(10f, FontStyle.Bold);
            l.ForeColor = Theme.Text;
            return l;
        }
    }
}
