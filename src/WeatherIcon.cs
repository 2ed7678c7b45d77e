/*
 * Paints a weather symbol from a weather code and weather text, using GDI+ shapes instead of
 * bitmaps. Setting Code or RawText invalidates the control. OnPaint then picks shapes from the
 * code's first character, sizes them from the smaller of width and height, and places them around
 * the center. Static helpers each draw one shape with their own brush or pen.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace DesktopMediaPlayer
{
    /// <summary>Vector weather icon — draws sun / cloud / rain / snow shapes dynamically so we
    /// don't need to ship bitmap assets for a 1-cell informational overlay.</summary>
    sealed class WeatherIcon : Control
    {
        string _code = "";
        string _rawText = "";

        /// <summary>JMA weather code first digit: 1=晴, 2=曇, 3=雨, 4=雪, 5=雷雨混合.</summary>
        public string Code
        {
            get => _code;
            // Null becomes empty, which paints nothing; Invalidate makes the new code show on the
            // next paint.
            set { _code = value ?? ""; Invalidate(); }
        }

        /// <summary>Full Japanese weather text — scanned for "雷" to add a thunder bolt.</summary>
        public string RawText
        {
            get => _rawText;
            set { _rawText = value ?? ""; Invalidate(); }
        }

        public WeatherIcon()
        {
            // Double buffering avoids flicker when Code and RawText are set one after the other
            // and each triggers a repaint. The background matches the weather panel's color.
            DoubleBuffered = true;
            BackColor = Color.FromArgb(14, 16, 20);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            // Only the first character matters, so "302" counts as rain just like "300", and '5'
            // also draws rain. An empty code gives '\0', which matches no case.
            char first = _code.Length > 0 ? _code[0] : '\0';
            bool isSunny = first == '1';
            bool isCloudy = first == '2';
            bool isRainy = first == '3' || first == '5';
            bool isSnowy = first == '4';

            // The bolt needs both "雷" in RawText and a cloud, so a code starting with '1' never
            // shows it.
            bool hasThunder = _rawText.Contains("雷");

            // Shapes scale with the shorter side, so a non-square control still shows whole shapes
            // centered in it.
            float size = Math.Min(Width, Height);
            var center = new PointF(Width / 2f, Height / 2f);

            // Unknown codes, empty included, leave only the background.
            if (!isSunny && !isCloudy && !isRainy && !isSnowy) return;

            bool overcast = isCloudy || isRainy || isSnowy;

            if (isSunny && overcast)
            {
                DrawSun(g, new PointF(center.X - size * 0.16f, center.Y - size * 0.14f), size * 0.34f);
                DrawCloud(g, center, size * 0.78f);
            }
            else if (isSunny)
            {
                DrawSun(g, center, size * 0.42f);
            }
            else if (overcast)
            {
                DrawCloud(g, center, size * 0.78f);
            }

            // Rain, snow and the bolt are drawn after the cloud, so they sit on top of it, below
            // its center.
            if (isRainy) DrawRain(g, center, size);
            if (isSnowy) DrawSnow(g, center, size);
            if (hasThunder && overcast) DrawBolt(g, center, size);
        }

        /// <summary>
        /// Draws a filled disc of radius r plus eight rays every 45°, each running from 1.35r to
        /// 1.7r. Ray width is 14% of r, but never under 1.5 px.
        /// </summary>
        static void DrawSun(Graphics g, PointF c, float r)
        {
            using (var b = new SolidBrush(Color.FromArgb(255, 200, 80)))
                g.FillEllipse(b, c.X - r, c.Y - r, r * 2, r * 2);
            using (var pen = new Pen(Color.FromArgb(255, 200, 80), Math.Max(1.5f, r * 0.14f)))
            {
                for (int i = 0; i < 8; i++)
                {
                    double a = i * Math.PI / 4;
                    float x1 = c.X + (float)Math.Cos(a) * r * 1.35f, y1 = c.Y + (float)Math.Sin(a) * r * 1.35f;
                    float x2 = c.X + (float)Math.Cos(a) * r * 1.7f, y2 = c.Y + (float)Math.Sin(a) * r * 1.7f;
                    g.DrawLine(pen, x1, y1, x2, y2);
                }
            }
        }

        static void DrawCloud(Graphics g, PointF c, float w)
        {
            // Three overlapping ellipses over a flat rectangle are joined in one path, so a single
            // fill gives one silhouette. For size 100, w = 78 and h = 46.8, and the base spans
            // from c.Y to about c.Y + 18.7.
            float h = w * 0.6f;
            using (var b = new SolidBrush(Color.FromArgb(210, 216, 226)))
            using (var path = new GraphicsPath())
            {
                float top = c.Y + h * 0.28f;
                path.AddEllipse(c.X - w * 0.50f, top - h * 0.45f, w * 0.42f, h * 0.55f);
                path.AddEllipse(c.X - w * 0.15f, top - h * 0.75f, w * 0.55f, h * 0.75f);
                path.AddEllipse(c.X + w * 0.18f, top - h * 0.50f, w * 0.40f, h * 0.50f);
                path.AddRectangle(new RectangleF(c.X - w * 0.5f, top - h * 0.28f, w, h * 0.40f));
                g.FillPath(b, path);
            }
        }

        static void DrawRain(Graphics g, PointF c, float size)
        {
            using (var pen = new Pen(Color.FromArgb(110, 170, 230), Math.Max(1.5f, size * 0.03f)))
            {
                // For size 100, the three drops run from c.Y + 16 to c.Y + 32 at x offsets -16, 0
                // and +16, each leaning 5 px left at the bottom.
                float top = c.Y + size * 0.16f, bottom = c.Y + size * 0.32f;
                for (int i = -1; i <= 1; i++)
                {
                    float x = c.X + i * size * 0.16f;
                    g.DrawLine(pen, x, top, x - size * 0.05f, bottom);
                }
            }
        }

        static void DrawSnow(Graphics g, PointF c, float size)
        {
            using (var b = new SolidBrush(Color.White))
            {
                // Three dots with a radius of 3.5% of size, on one row 24% of size below center,
                // spaced like the rain drops.
                float y = c.Y + size * 0.24f;
                for (int i = -1; i <= 1; i++)
                {
                    float x = c.X + i * size * 0.16f;
                    float r = size * 0.035f;
                    g.FillEllipse(b, x - r, y - r, r * 2, r * 2);
                }
            }
        }

        static void DrawBolt(Graphics g, PointF c, float size)
        {
            using (var b = new SolidBrush(Color.FromArgb(255, 220, 90)))
            {
                // A six-point polygon scaled by w = 14% of size. For size 100 it starts at (c.X +
                // 2, c.Y + 14) and reaches down to c.Y + 42.
                float x = c.X + size * 0.02f, y = c.Y + size * 0.14f, w = size * 0.14f;
                var pts = new[]
                {
                    new PointF(x, y + w * 0),
                    new PointF(x - w * 0.50f, y + w),
                    new PointF(x, y + w * 0.8f),
                    new PointF(x - w * 0.30f, y + w * 2),
                    new PointF(x + w * 0.6f, y + w * 0.7f),
                    new PointF(x + w * 0.1f, y + w * 0.7f),
                };
                g.FillPolygon(b, pts);
            }
        }
    }
}
