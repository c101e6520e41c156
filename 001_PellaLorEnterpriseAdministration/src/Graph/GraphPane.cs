using System;
using System.Collections;
using System.Drawing;

namespace PellaLor.Enterprise.Administration.Graph
{
    /// <summary>
    /// A line graph of values over a period: the axes as arrows, the largest value and the
    /// period's ends as labels, one line per curve and a legend below.
    /// </summary>
    public class GraphPane
    {
        private class Curve
        {
            public string Label;
            public Color Color;
            public DateTime[] X;
            public double[] Y;
        }

        private ArrayList curves = new ArrayList();
        private ArrowList arrows = new ArrowList();
        private Rectangle paneRect;
        private Rectangle axisRect;
        private DateTime min;
        private DateTime max;
        private double maxY = 1;

        /// <summary>
        /// The pane fills paneRect; the plot area leaves room for the labels and the legend.
        /// </summary>
        public GraphPane(Rectangle paneRect, DateTime min, DateTime max)
        {
            this.paneRect = paneRect;
            this.axisRect = new Rectangle(paneRect.X + 50, paneRect.Y + 15, paneRect.Width - 70, paneRect.Height - 60);
            this.min = min;
            this.max = max;
            arrows.Add(new ArrowItem(Color.Black, 8, new PointF(0, 1), new PointF(1, 1)));
            arrows.Add(new ArrowItem(Color.Black, 8, new PointF(0, 1), new PointF(0, 0)));
        }

        public Rectangle AxisRect
        {
            get { return axisRect; }
        }

        public void AddCurve(string label, Color color, DateTime[] x, double[] y)
        {
            Curve curve = new Curve();
            curve.Label = label;
            curve.Color = color;
            curve.X = x;
            curve.Y = y;
            curves.Add(curve);
            foreach (double value in y)
            {
                if (value > maxY) maxY = value;
            }
        }

        /// <summary>
        /// The pixel of a value at a time: the period runs along the X axis, 0 up to the largest
        /// value of all curves along the Y axis.
        /// </summary>
        private PointF Transform(DateTime x, double y)
        {
            double span = (max - min).TotalSeconds;
            double fx = span > 0 ? (x - min).TotalSeconds / span : 0;
            return new PointF((float)(axisRect.Left + fx * axisRect.Width), (float)(axisRect.Bottom - y / maxY * axisRect.Height));
        }

        public void Draw(Graphics g)
        {
            g.FillRectangle(Brushes.White, paneRect);
            arrows.Draw(g, this, 1.0);
            using (Font font = new Font(FontFamily.GenericSansSerif, 8))
            {
                g.DrawString(maxY.ToString(), font, Brushes.Black, paneRect.X + 2, axisRect.Top - 6);
                g.DrawString("0", font, Brushes.Black, paneRect.X + 2, axisRect.Bottom - 6);
                g.DrawString(min.ToString("d"), font, Brushes.Black, axisRect.Left, axisRect.Bottom + 4);
                g.DrawString(max.ToString("d"), font, Brushes.Black, axisRect.Right - 60, axisRect.Bottom + 4);
                float legendX = axisRect.Left;
                foreach (Curve curve in curves)
                {
                    PointF[] points = new PointF[curve.X.Length];
                    for (int i = 0; i < points.Length; i++)
                    {
                        points[i] = Transform(curve.X[i], curve.Y[i]);
                    }
                    using (Pen pen = new Pen(curve.Color, 2))
                    using (Brush brush = new SolidBrush(curve.Color))
                    {
                        // A single point has no line, so each point is also marked.
                        if (points.Length > 1) g.DrawLines(pen, points);
                        foreach (PointF p in points) g.FillRectangle(brush, p.X - 2, p.Y - 2, 4, 4);
                        g.FillRectangle(brush, legendX, paneRect.Bottom - 16, 10, 10);
                    }
                    g.DrawString(curve.Label, font, Brushes.Black, legendX + 14, paneRect.Bottom - 18);
                    legendX += 100;
                }
            }
        }
    }
}
