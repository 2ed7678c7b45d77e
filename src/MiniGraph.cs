/*
 * Draws recent values as an area chart with the newest sample at the right edge. AddValue clamps
 * negative values to zero, keeps only the newest maxPoints samples and repaints. OnPaint spaces
 * the points so that a full buffer spans the control width.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace DesktopMediaPlayer
{
    /// <summary>Small scrolling area chart (0..MaxValue).</summary>
    internal sealed class MiniGraph : Control
    {
        private readonly int _maxPoints;
        private readonly Queue<float> _values = new Queue<float>();

        public Color LineColor { get; set; } = Color.FromArgb(90, 200, 255);
        public float MaxValue { get; set; } = 100f;

        public MiniGraph(int maxPoints = 60)
        {
            _maxPoints = maxPoints;
            DoubleBuffered = true;
            BackColor = Color.FromArgb(8, 10, 14);
        }

        public void AddValue(float v)
        {
            // Once the queue is full, the oldest samples are dropped from the front.
            _values.Enqueue(Math.Max(0f, v));
            while (_values.Count > _maxPoints) _values.Dequeue();
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            using (Pen gridPen = new Pen(Color.FromArgb(38, 42, 50)))
            {
                // Draws three grid lines, at one, two and three quarters of the height.
                for (int i = 1; i < 4; i++)
                {
                    int y = Height * i / 4;
                    g.DrawLine(gridPen, 0, y, Width, y);
                }
            }

            // At least two samples are needed to draw a line.
            if (_values.Count < 2) return;
            float[] arr = _values.ToArray();
            // For width 590 and 60 points, stepX is 10. With 10 samples the first is drawn at x =
            // 500.
            float stepX = _maxPoints > 1 ? (float)Width / (_maxPoints - 1) : Width;

            PointF[] pts = new PointF[arr.Length];
            for (int i = 0; i < arr.Length; i++)
            {
                float x = Width - (arr.Length - 1 - i) * stepX;
                // Values above MaxValue stick to the top. For MaxValue 100, value 50 and height
                // 40, y is 20.
                float y = Height - Math.Min(1f, arr[i] / MaxValue) * Height;
                pts[i] = new PointF(x, Math.Max(0, Math.Min(Height, y)));
            }

            using (GraphicsPath fillPath = new GraphicsPath())
            {
                fillPath.AddLines(pts);
                // Runs down to the bottom edge and back, so the filled area closes under the line.
                fillPath.AddLine(pts[pts.Length - 1].X, Height, pts[0].X, Height);
                fillPath.CloseFigure();
                using (SolidBrush brush = new SolidBrush(Color.FromArgb(45, LineColor)))
                    g.FillPath(brush, fillPath);
            }

            using (Pen linePen = new Pen(LineColor, 1.5f))
                g.DrawLines(linePen, pts);
        }
    }
}
