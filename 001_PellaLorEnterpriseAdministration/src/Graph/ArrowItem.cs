using System;
using System.Drawing;

namespace PellaLor.Enterprise.Administration.Graph
{
    /// <summary>
    /// A straight line with a filled arrow head at its end. The ends are fractions of the
    /// <see cref="GraphPane.AxisRect" /> (0,0 top left, 1,1 bottom right), as in
    /// <see cref="CoordType.AxisFraction" />.
    /// </summary>
    public class ArrowItem
    {
        private Color color;
        private float size;
        private PointF from;
        private PointF to;

        /// <param name="size">Length of the arrow head in pixels at scale factor 1.</param>
        public ArrowItem(Color color, float size, PointF from, PointF to)
        {
            this.color = color;
            this.size = size;
            this.from = from;
            this.to = to;
        }

        /// <summary>
        /// The Copy Constructor
        /// </summary>
        public ArrowItem(ArrowItem rhs) : this(rhs.color, rhs.size, rhs.from, rhs.to)
        {
        }

        /// <summary>
        /// Draws the line and its head; scaleFactor scales the line width and the head.
        /// </summary>
        public void Draw(Graphics g, GraphPane pane, double scaleFactor)
        {
            RectangleF r = pane.AxisRect;
            PointF p1 = new PointF(r.Left + from.X * r.Width, r.Top + from.Y * r.Height);
            PointF p2 = new PointF(r.Left + to.X * r.Width, r.Top + to.Y * r.Height);
            float length = (float)Math.Sqrt((p2.X - p1.X) * (p2.X - p1.X) + (p2.Y - p1.Y) * (p2.Y - p1.Y));
            if (length == 0)
            {
                return;
            }
            // Unit vector along the line, and the head's length and half width.
            float dx = (p2.X - p1.X) / length, dy = (p2.Y - p1.Y) / length;
            float head = (float)(size * scaleFactor), half = head / 2;
            using (Pen pen = new Pen(color, (float)scaleFactor))
            using (Brush brush = new SolidBrush(color))
            {
                g.DrawLine(pen, p1, p2);
                g.FillPolygon(brush, new PointF[] {
                    p2,
                    new PointF(p2.X - dx * head - dy * half, p2.Y - dy * head + dx * half),
                    new PointF(p2.X - dx * head + dy * half, p2.Y - dy * head - dx * half) });
            }
        }
    }
}
