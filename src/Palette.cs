using System.Drawing;

namespace DigitalLoader
{
    /// <summary>Тёмная тема окна. Чистый чёрный занят под прозрачные углы формы — здесь его нет.</summary>
    internal static class Palette
    {
        public static readonly Color Bg = Color.FromArgb(24, 26, 32);       // карточка
        public static readonly Color Header = Color.FromArgb(32, 35, 43);   // полоса шапки
        public static readonly Color Line = Color.FromArgb(52, 56, 68);     // рамка, наведение на «—»
        public static readonly Color Text = Color.FromArgb(228, 230, 236);
        public static readonly Color Muted = Color.FromArgb(138, 144, 158);
        public static readonly Color Accent = Color.FromArgb(64, 156, 255);
        public static readonly Color Danger = Color.FromArgb(214, 64, 69);  // наведение на «✕»

        /// <summary>Цвет a, сдвинутый к b на долю t.</summary>
        public static Color Mix(Color a, Color b, float t)
        {
            return Color.FromArgb((int)(a.R + (b.R - a.R) * t), (int)(a.G + (b.G - a.G) * t), (int)(a.B + (b.B - a.B) * t));
        }
    }
}
