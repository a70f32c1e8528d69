/*
 * PLACEHOLDER ART. The logo's own point sets (the drop and its two spirals) are not part of this
 * source, so these are plain stand-in shapes in the same 512-unit design space: an octagonal drop
 * and two square spirals. Polyline is real and joins any point set into a WPF geometry.
 */
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace GALRANO.Host
{
    static class LogoGeometry
    {
        public static readonly Point[] Drop =
        {
            new Point(256, 24), new Point(380, 170), new Point(448, 300), new Point(400, 420),
            new Point(256, 488), new Point(112, 420), new Point(64, 300), new Point(132, 170)
        };

        public static readonly Point[] SpiralSmall =
        {
            new Point(256, 300), new Point(296, 300), new Point(296, 250), new Point(206, 250),
            new Point(206, 360), new Point(346, 360)
        };

        public static readonly Point[] SpiralMain =
        {
            new Point(256, 300), new Point(286, 300), new Point(286, 270), new Point(226, 270),
            new Point(226, 340), new Point(326, 340), new Point(326, 220), new Point(186, 220),
            new Point(186, 390), new Point(366, 390)
        };

        public static Geometry Polyline(Point[] points, bool closed)
        {
            var g = new StreamGeometry();
            using (var ctx = g.Open())
            {
                ctx.BeginFigure(points[0], closed, closed);
                ctx.PolyLineTo(points.Skip(1).ToList(), true, true);
            }
            g.Freeze();
            return g;
        }
    }
}
