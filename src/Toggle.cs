using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace DigitalLoader
{
    /// <summary>Переключатель с подписью; щелчок меняет Checked. Выключенный — приглушённый.</summary>
    internal sealed class Toggle : Control
    {
        private bool _checked;

        public Toggle(string text)
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            Text = text;
            BackColor = Palette.Bg;
            ForeColor = Palette.Text;
            Cursor = Cursors.Hand;
        }

        public bool Checked
        {
            get { return _checked; }
            set { _checked = value; Invalidate(); }
        }

        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
            Checked = !Checked;
        }

        protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            const float w = 34, h = 18;
            float y = (Height - h) / 2;
            Color track = _checked ? Palette.Accent : Palette.Line;
            Color knob = Palette.Text;
            if (!Enabled) { track = Palette.Mix(track, Palette.Bg, 0.5f); knob = Palette.Mix(knob, Palette.Bg, 0.5f); }

            using (GraphicsPath p = Bar.Round(new RectangleF(0.5f, y, w, h), h / 2))
            using (var b = new SolidBrush(track)) g.FillPath(b, p);
            const float k = h - 6;
            using (var b = new SolidBrush(knob)) g.FillEllipse(b, _checked ? w - k - 2.5f : 3.5f, y + 3, k, k);

            TextRenderer.DrawText(g, Text, Font, new Rectangle((int)w + 10, 0, Width - (int)w - 10, Height),
                Enabled ? ForeColor : Palette.Muted, TextFormatFlags.Left | TextFormatFlags.VerticalCenter);
        }
    }
}
