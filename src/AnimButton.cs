using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace DigitalLoader
{
    /// <summary>
    /// Кнопка, что плавно подрастает под мышью. Контрол шире лица на Grow с каждой стороны:
    /// в покое лицо утоплено на Grow, при наведении дорастает до краёв.
    /// </summary>
    internal sealed class AnimButton : Control
    {
        private readonly Color _face, _edge, _hover, _ink;
        private readonly float _radius;
        private readonly Timer _timer = new Timer { Interval = 15 };
        private bool _over;
        private float _t;   // 0 — покой, 1 — под мышью

        public int Grow { get; private set; }

        private AnimButton(string text, int grow, float radius, Color back, Color face, Color edge, Color hover, Color ink)
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            Text = text;
            Grow = grow;
            _radius = radius;
            BackColor = back;
            _face = face; _edge = edge; _hover = hover; _ink = ink;
            Cursor = Cursors.Hand;
            _timer.Tick += (s, e) => Step();
        }

        public static AnimButton Primary(string text)
        {
            return new AnimButton(text, 3, 12, Palette.Bg, Palette.Accent, Palette.Accent,
                Palette.Mix(Palette.Accent, Color.White, 0.18f), Color.White);
        }

        public static AnimButton Ghost(string text)
        {
            return new AnimButton(text, 3, 12, Palette.Bg, Palette.Bg, Palette.Line, Palette.Header, Palette.Text);
        }

        /// <summary>Кнопочка шапки: без рамки, под мышью заливается своим цветом.</summary>
        public static AnimButton Caption(string text, Color hover)
        {
            return new AnimButton(text, 0, 6, Palette.Header, Palette.Header, Palette.Header, hover, Palette.Text);
        }

        /// <summary>То же, что щелчок, — для Enter.</summary>
        public void Press()
        {
            if (Enabled) OnClick(EventArgs.Empty);
        }

        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); _over = true; _timer.Start(); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _over = false; _timer.Start(); }
        protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }

        protected override void OnEnabledChanged(EventArgs e)
        {
            base.OnEnabledChanged(e);
            _over = false; _t = 0; _timer.Stop();
            Invalidate();
        }

        private void Step()
        {
            _t = Math.Max(0, Math.Min(1, _t + (_over ? 0.2f : -0.2f)));
            if (_t == 0 || _t == 1) _timer.Stop();
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            float inset = Grow * (1 - _t);
            var r = new RectangleF(inset + 0.5f, inset + 0.5f, Width - inset * 2 - 1, Height - inset * 2 - 1);

            Color face = Enabled ? Palette.Mix(_face, _hover, _t) : Palette.Mix(_face, BackColor, 0.6f);
            Color edge = Enabled ? Palette.Mix(_edge, _hover, _t) : Palette.Mix(_edge, BackColor, 0.6f);
            using (GraphicsPath p = Bar.Round(r, _radius))
            {
                using (var b = new SolidBrush(face)) g.FillPath(b, p);
                using (var pen = new Pen(edge, 1f)) g.DrawPath(pen, p);
            }
            TextRenderer.DrawText(g, Text, Font, Rectangle.Round(r), Enabled ? _ink : Palette.Muted,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _timer.Dispose();
            base.Dispose(disposing);
        }
    }
}
