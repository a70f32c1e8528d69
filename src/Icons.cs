/*
 * Produces frozen WPF bitmaps for ribbon buttons. Logo draws the host mark from LogoGeometry
 * vector data on a 512-unit canvas scaled to the requested size. ForPlugin uses the plugin
 * folder's icon.png when it decodes. Otherwise it falls back to Generate, which draws a rounded
 * gradient badge with a one-character glyph. The badge colour comes from the manifest, then from
 * the category table, then from a default blue.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace GALRANO.Host
{
    /// <summary>
    /// 功能区按钮图标：宿主自己的标志，以及插件的图标（插件目录里的 icon.png，没有就按名称和颜色画一个徽章）。
    /// </summary>
    public static class Icons
    {
        /// <summary>
        /// Colours are used only when the manifest gives no Color; a null or unlisted category
        /// falls through to #3B9BFF in Generate.
        /// </summary>
        private static readonly Dictionary<string, string> CategoryColor = new Dictionary<string, string>
        {
            ["市政管线"] = "#2F8CFF", ["出图打印"] = "#8B5CF6", ["数据处理"] = "#10B981",
            ["导出"] = "#F59E0B", ["建模辅助"] = "#EC4899", ["视图管理"] = "#06B6D4"
        };

        /// <summary>
        /// ColorConverter throws on a string it cannot parse, so an invalid manifest Color makes
        /// Generate throw.
        /// </summary>
        private static Color C(string hex) => (Color)ColorConverter.ConvertFromString(hex);

        /// <summary>
        /// Moves each channel toward 255 by fraction k, with the byte cast truncating: R=100,
        /// k=0.18 gives 100+155*0.18=127.9, so 127.
        /// </summary>
        private static Color Lighten(Color c, double k) =>
            Color.FromRgb((byte)(c.R + (255 - c.R) * k), (byte)(c.G + (255 - c.G) * k), (byte)(c.B + (255 - c.B) * k));

        /// <summary>
        /// Scales each channel toward 0: R=100, k=0.22 gives 78.
        /// </summary>
        private static Color Darken(Color c, double k) =>
            Color.FromRgb((byte)(c.R * (1 - k)), (byte)(c.G * (1 - k)), (byte)(c.B * (1 - k)));

        /// <summary>
        /// Sizes below 48 use the small variant (flat fill, thicker stroke, simpler spiral), so
        /// both the 16 and 32 ribbon icons get it.
        /// </summary>
        public static BitmapSource Logo(int px) => DrawLogo(px, px < 48);

        private static BitmapSource DrawLogo(int px, bool small)
        {
            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                // Pen widths scale too: at 32 px the factor is 0.0625, so the small variant's
                // 30-unit stroke becomes about 1.9 px.
                dc.PushTransform(new ScaleTransform(px / 512.0, px / 512.0));
                Brush fill = small
                    ? new SolidColorBrush(C("#1668DC"))
                    : new LinearGradientBrush(C("#3FA9FF"), C("#0B4FC4"), new Point(0.5, 0), new Point(0.5, 1));
                dc.DrawGeometry(fill, null, LogoGeometry.Polyline(LogoGeometry.Drop, true));
                var pen = new Pen(Brushes.White, small ? 30 : 13)
                {
                    StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round
                };
                dc.DrawGeometry(null, pen, LogoGeometry.Polyline(small ? LogoGeometry.SpiralSmall : LogoGeometry.SpiralMain, false));
                dc.Pop();
            }
            // At 96 DPI one device-independent unit is one pixel, so the drawing maps onto exactly
            // px by px pixels.
            var bmp = new RenderTargetBitmap(px, px, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(visual);
            // Freezing makes the bitmap immutable and usable from any thread.
            bmp.Freeze();
            return bmp;
        }

        public static BitmapSource ForPlugin(Installed p, int px)
        {
            string file = Path.Combine(p.Dir, "icon.png");
            if (File.Exists(file))
            {
                try
                {
                    var img = new BitmapImage();
                    img.BeginInit();
                    // OnLoad reads the whole file during EndInit, so the image file is not kept
                    // open; DecodePixelWidth decodes straight to the target width.
                    img.CacheOption = BitmapCacheOption.OnLoad;
                    img.UriSource = new Uri(file);
                    img.DecodePixelWidth = px;
                    img.EndInit();
                    img.Freeze();
                    return img;
                }
                catch { }
            }
            // Reached when there is no icon.png or it fails to load.
            return Generate(p.Manifest, px);
        }

        public static BitmapSource Generate(Manifest m, int px)
        {
            string glyph = !string.IsNullOrWhiteSpace(m.Glyph) ? m.Glyph : GuessGlyph(m.Name);
            Color color = !string.IsNullOrWhiteSpace(m.Color) ? C(m.Color)
                : CategoryColor.TryGetValue(m.Category ?? "", out var hex) ? C(hex) : C("#3B9BFF");
            // A glyph longer than one character gets a smaller font, 0.4 of the size instead of
            // 0.58.
            return Badge(px, glyph, color, glyph.Length > 1 ? 0.4 : 0.58, true);
        }

        private static string GuessGlyph(string name)
        {
            string s = name.Trim();
            // Only the first matching prefix is stripped, and only if text remains after it; the
            // longer prefix is listed before its shorter start so it wins.
            foreach (var prefix in new[] { "一键", "清理重复", "清理", "强电" })
            {
                if (s.StartsWith(prefix) && s.Length > prefix.Length)
                {
                    s = s.Substring(prefix.Length);
                    break;
                }
            }
            // An empty name yields the fallback glyph "T".
            return s.Length > 0 ? s.Substring(0, 1) : "T";
        }

        private static BitmapSource Badge(int px, string text, Color baseColor, double fontScale, bool bold)
        {
            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                double size = px;
                // At 32 px the corner radius is 7.68 and the inset 1.28, leaving a 29.44-wide
                // rectangle.
                double radius = size * 0.24;
                double inset = size * 0.04;
                var rect = new Rect(inset, inset, size - 2 * inset, size - 2 * inset);
                var fill = new LinearGradientBrush(Lighten(baseColor, 0.18), Darken(baseColor, 0.22), 60);
                dc.DrawRoundedRectangle(fill,
                    new Pen(new SolidColorBrush(Color.FromArgb(120, 255, 255, 255)), Math.Max(1, size / 40)),
                    rect, radius, radius);
                // Semi-transparent white fading to clear over the upper 46% of the badge gives the
                // highlight.
                var gloss = new LinearGradientBrush(Color.FromArgb(70, 255, 255, 255), Color.FromArgb(0, 255, 255, 255), 90);
                dc.DrawRoundedRectangle(gloss, null,
                    new Rect(rect.X + size * 0.04, rect.Y + size * 0.04, rect.Width - size * 0.08, rect.Height * 0.46),
                    radius * 0.7, radius * 0.7);
                var ft = new FormattedText(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                    new Typeface(new FontFamily("Microsoft YaHei UI, Segoe UI"), FontStyles.Normal,
                        bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal),
                    size * fontScale, Brushes.White, 1.0);
                // Centres the text, then nudges it down by 1% of the size.
                dc.DrawText(ft, new Point((size - ft.Width) / 2, (size - ft.Height) / 2 + size * 0.01));
            }
            var bmp = new RenderTargetBitmap(px, px, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(visual);
            bmp.Freeze();
            return bmp;
        }
    }
}
