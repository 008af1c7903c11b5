/*
 * Builds map and camera images as JPEG bytes. A MapSnapshot is given a background JPEG, its
 * declared size, an ocean margin and the world map size, then collects monuments, markers and
 * rings through its Add methods. RenderJpeg decodes the background, crops it to the grid area,
 * scales it, draws the grid, labels, markers, rings and an optional title band, and encodes the
 * result with EncodeJpeg. Every overlay goes through one projection closure, so all of them share
 * the same crop and scale. CameraSnapshot turns a raw BGRA frame into an enlarged JPEG using its
 * own bilinear Scale and the same encoder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;

namespace JalteTec.RustPlus
{
    /// <summary>
    /// Снимок карты: фон + маркеры. StartRender собирает JPEG байты в фоновом потоке.
    /// </summary>
    public sealed class MapSnapshot
    {
        /// <summary>
        /// One overlay entry. Monuments use only the position and Label, rings only the position,
        /// and markers use every field.
        /// </summary>
        sealed class Mark
        {
            public double X, Y, Rotation;
            public string Kind = string.Empty;
            public string Label = string.Empty;
            public string Color = "#F2F2F0";
        }

        /// <summary>
        /// The three lists set the drawing order in RenderJpeg: monument plates first, then
        /// markers, then rings on top.
        /// </summary>
        private readonly List<Mark> monuments = new List<Mark>();
        private readonly List<Mark> marks = new List<Mark>();
        private readonly List<Mark> rings = new List<Mark>();

        /// <summary>
        /// Background image bytes, decoded on each render; RenderJpeg throws if they are null or
        /// empty. Width and Height are the declared image size, Ocean is the margin in declared
        /// pixels around the land square, and MapSize is the world side in metres; a MapSize of
        /// zero or less disables cropping and every overlay.
        /// </summary>
        public byte[] Jpg;
        public int Width, Height;
        public int Ocean;
        public double MapSize;
        public bool Grid = true;
        public string Title = string.Empty;

        public void AddMonument(string name, double x, double y)
        {
            // A null name becomes empty, and monuments with an empty label are skipped when
            // drawing.
            this.monuments.Add(new Mark { Label = name ?? string.Empty, X = x, Y = y });
        }

        public void AddMarker(string kind, double x, double y, string label, string color, double rotation)
        {
            // A null kind becomes "square", which DrawMark draws through its default branch; a
            // null or empty colour falls back to the same default as Mark.
            this.marks.Add(new Mark
            {
                Kind = kind ?? "square",
                X = x,
                Y = y,
                Label = label ?? string.Empty,
                Color = string.IsNullOrEmpty(color) ? "#F2F2F0" : color,
                Rotation = rotation,
            });
        }

        public void AddRing(double x, double y)
        {
            this.rings.Add(new Mark { X = x, Y = y });
        }

        /// <summary>
        /// Counts only markers, not monuments or rings.
        /// </summary>
        public int MarkerCount { get { return this.marks.Count; } }

        /// <summary>
        /// The delegate captures this instance, so RenderJpeg reads the fields and lists as they
        /// are when the delegate runs, not as they were when StartRender was called.
        /// </summary>
        public AsyncOp StartRender(int maxSide, long quality)
        {
            return AsyncOp.Start(delegate { return RenderJpeg(maxSide, quality); });
        }

        /// <summary>Клетка Rust для точки мира: буква по X + число по Y. Пусто вне карты.</summary>
        public static string GridName(double x, double y, double mapSize)
        {
            // Columns grow with x; rows count down from the top. On a 20-cell grid, x 300 gives
            // col floor(300/146.29) = 2 ("C"), and y 100 gives floor 0 from the bottom, so the row
            // is 20-1-0 = 19, giving "C19".
            if (mapSize <= 0) return string.Empty;
            double grid = GridSize(mapSize);
            // A point exactly on the far edge passes this check; it is clamped into the last column.
            if (x < 0 || y < 0 || x > grid || y > grid) return string.Empty;
            int col = (int)Math.Floor(x / GridCell);
            int cells = (int)Math.Floor(grid / GridCell);
            // Y считается снизу, а строки — от ВЕРХНЕГО ряда = 0.
            int row = cells - 1 - (int)Math.Floor(y / GridCell);
            // A y exactly on the top edge gives floor = cells and row -1, which is clamped to the
            // top row.
            if (row < 0) row = 0;
            if (col >= cells) col = cells - 1;
            return ColumnName(col) + row.ToString(CultureInfo.InvariantCulture);
        }

        public static double GridSize(double mapSize)
        {
            // Rounds the map side to a whole number of cells: down when the remainder is under
            // 120, up otherwise. For mapSize 3000 the remainder is about 74.3, so the result is
            // about 2925.7. A remainder of 130 would instead add about 16.3 to reach the next
            // multiple.
            double rest = mapSize % GridCell;
            double size = mapSize - rest;
            if (rest >= 120) size = mapSize + (GridCell - rest);
            return size;
        }

        public static string ColumnName(int col)
        {
            // Builds the name from the last letter backwards in base 26 with no zero digit. col 0
            // gives A and 25 gives Z. col 26 starts with n = 27, which gives "A" and then n = 1,
            // so "AA"; col 27 gives "AB". A negative col returns an empty string.
            string name = string.Empty;
            for (int n = col + 1; n > 0; n = (n - 1) / 26)
            {
                int d = (n - 1) % 26;
                name = (char)('A' + d) + name;
            }
            return name;
        }

        private static Color ParseColor(string hex, int alpha)
        {
            // Accepts RRGGBB or AARRGGBB, with or without a leading '#'. Eight digits override the
            // alpha argument. Any other length, or a non-hex digit that makes Convert throw,
            // yields the default light colour.
            try
            {
                string h = (hex ?? string.Empty).TrimStart('#');
                if (h.Length == 8)
                {
                    alpha = Convert.ToInt32(h.Substring(0, 2), 16);
                    h = h.Substring(2);
                }
                if (h.Length != 6) return Color.FromArgb(alpha, 0xF2, 0xF2, 0xF0);
                return Color.FromArgb(alpha, Convert.ToInt32(h.Substring(0, 2), 16), Convert.ToInt32(h.Substring(2, 2), 16), Convert.ToInt32(h.Substring(4, 2), 16));
            }
            catch { return Color.FromArgb(alpha, 0xF2, 0xF2, 0xF0); }
        }

        public byte[] RenderJpeg(int maxSide, long quality)
        {
            if (this.Jpg == null || this.Jpg.Length == 0) throw new InvalidOperationException("нет картинки карты");

            using (var ms = new MemoryStream(this.Jpg))
            using (var src = Image.FromStream(ms))
            {
                // Заявленные Width/Height — знаменатель масштаба к реальному
                // размеру картинки; без них берётся сама картинка.
                double realW = this.Width > 0 ? this.Width : src.Width;
                double realH = this.Height > 0 ? this.Height : src.Height;
                // Maps declared pixels to decoded pixels. A declared width of 2000 over a
                // 1000-pixel image gives 0.5, and the source rectangle below is multiplied by this
                // factor.
                double scaleX = src.Width / realW;
                double scaleY = src.Height / realH;
                double ocean = this.Ocean;
                // Land pixels per metre in declared units: the declared width minus the ocean on
                // both sides, divided by MapSize. Width 2000, Ocean 500 and MapSize 3000 give
                // 1000/3000 ≈ 0.333; zero means no crop and no overlays.
                double pixPerM = this.MapSize > 0 ? (realW - 2 * ocean) / this.MapSize : 0;

                double cropX = 0, cropY = 0, cropW = realW, cropH = realH;
                if (pixPerM > 0)
                {
                    double grid = GridSize(this.MapSize);
                    // The pad is at least 30 declared pixels or 2.5% of the grid width. The grid
                    // starts at x = ocean and ends at y = realH - ocean, because world y runs up
                    // while image y runs down. cropW and cropH hold the right and bottom edges,
                    // not sizes.
                    double pad = Math.Max(30, grid * pixPerM * 0.025);
                    cropX = Math.Max(0, ocean - pad);
                    cropW = Math.Min(realW, ocean + grid * pixPerM + pad);
                    cropY = Math.Max(0, realH - (grid * pixPerM + ocean) - pad);
                    cropH = Math.Min(realH, (realH - ocean) + pad);
                    // A crop under 50 declared pixels in either direction falls back to the whole
                    // image.
                    if (cropW - cropX < 50 || cropH - cropY < 50)
                    {
                        cropX = 0; cropY = 0; cropW = realW; cropH = realH;
                    }
                }

                double rw = cropW - cropX;
                double rh = cropH - cropY;
                // Fits the longer side to maxSide but never enlarges beyond 1.6×. The width is
                // then forced to at least 200 output pixels, even past those limits. For rw = rh =
                // 1100 and maxSide 800, scale ≈ 0.727 and the output is 800×800.
                double scale = Math.Min(1.6, maxSide / Math.Max(rw, rh));
                if (rw * scale < 200) scale = 200 / rw;
                int outW = Math.Max(1, (int)Math.Round(rw * scale));
                int outH = Math.Max(1, (int)Math.Round(rh * scale));
                // u scales fonts, pens and shapes. It is 1 up to 1100 output pixels on the long
                // side and grows proportionally beyond that; a 2200-pixel side gives u = 2.
                float u = (float)Math.Max(1.0, Math.Max(outW, outH) / 1100.0);
                int head = string.IsNullOrEmpty(this.Title) ? 0 : (int)Math.Round(40f * u);

                // The title band takes the top head pixels, and the map is drawn below it.
                using (var bmp = new Bitmap(outW, outH + head, PixelFormat.Format24bppRgb))
                using (Graphics g = Graphics.FromImage(bmp))
                using (var fam = SystemFamily())
                {
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                    g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                    g.Clear(Color.FromArgb(11, 11, 12));
                    using (var oceanBrush = new SolidBrush(Color.FromArgb(18, 64, 77)))
                        g.FillRectangle(oceanBrush, 0, head, outW, outH);

                    using (var attr = new ImageAttributes())
                    {
                        // TileFlipXY mirrors pixels past the source edge during bicubic sampling,
                        // so the borders of the scaled map are not blended with empty space.
                        attr.SetWrapMode(WrapMode.TileFlipXY);
                        // The source rectangle is the crop converted from declared to decoded
                        // pixels.
                        g.DrawImage(src,
                            new Rectangle(0, head, outW, outH),
                            (float)(cropX * scaleX), (float)(cropY * scaleY),
                            (float)(rw * scaleX), (float)(rh * scaleY),
                            GraphicsUnit.Pixel, attr);
                    }

                    // Projects world metres to output pixels. It first converts to declared pixels
                    // with pixPerM and the ocean offset, flipping y from the bottom, then
                    // subtracts the crop, multiplies by scale and shifts down by the title band.
                    // With pixPerM 0.333, ocean 500 and realH 2000, world (0,0) lands at declared
                    // (500,1500).
                    Func<double, double, PointF> P = (wx, wy) =>
                    {
                        double bx = wx * pixPerM + ocean;
                        double by = realH - (wy * pixPerM + ocean);
                        return new PointF((float)((bx - cropX) * scale), (float)((by - cropY) * scale) + head);
                    };

                    // Сетка Rust + буквенно-цифровой код клетки: A0, B14 и т.д.
                    if (pixPerM > 0 && this.Grid) DrawGrid(g, P, pixPerM * scale, fam, u);

                    if (pixPerM > 0)
                    {
                        using (var nameFont = MakeFont(fam, 15 * u))
                        {
                            foreach (var m in this.monuments)
                            {
                                if (string.IsNullOrEmpty(m.Label)) continue;
                                PointF p = P(m.X, m.Y);
                                // Monument plates are centred on their point.
                                DrawPlate(g, m.Label, nameFont, p, Color.FromArgb(242, 242, 240), true, u);
                            }
                        }

                        using (var markFont = MakeFont(fam, 16 * u))
                        {
                            foreach (var m in this.marks)
                            {
                                DrawMark(g, m, P(m.X, m.Y), markFont, u);
                            }
                        }

                        // Целевые кольца.
                        foreach (var ring in this.rings)
                        {
                            PointF p = P(ring.X, ring.Y);
                            // The radius is in output pixels times u, so rings keep their screen
                            // size whatever the map zoom.
                            float rs = 22 * u;
                            using (var rp = new Pen(Color.FromArgb(242, 242, 240), 3f * u))
                                g.DrawEllipse(rp, p.X - rs, p.Y - rs, rs * 2, rs * 2);
                        }
                    }

                    if (head > 0)
                    {
                        using (var f = MakeFont(fam, 19 * u))
                        using (var br = new SolidBrush(Color.FromArgb(242, 242, 240)))
                        {
                            SizeF sz = g.MeasureString(this.Title, f);
                            // The title is vertically centred in the band, 12·u from the left.
                            g.DrawString(this.Title, f, br, 12 * u, (head - sz.Height) / 2f);
                        }
                    }
                    return EncodeJpeg(bmp, quality);
                }
            }
        }

        // Сторона клетки сетки в метрах мира.
        public const double GridCell = 146.28571428571428;

        private void DrawGrid(Graphics g, Func<double, double, PointF> P, double pxPerMetre, FontFamily fam, float u)
        {
            // Draws cells+1 lines each way, starting from the projected world origin at the
            // bottom-left and going up and right, so the cells match those GridName computes.
            double grid = GridSize(this.MapSize);
            int cells = (int)Math.Floor(grid / GridCell);
            PointF o = P(0, 0);
            // pxPerMetre is already pixels per metre times the output scale, so step is one cell in
            // output pixels.
            float step = (float)(GridCell * pxPerMetre);
            float top = o.Y - cells * step;
            using (var pen = new Pen(Color.FromArgb(85, 0, 0, 0), Math.Max(1f, 0.9f * u)))
            {
                for (int i = 0; i <= cells; i++)
                {
                    g.DrawLine(pen, o.X + i * step, top, o.X + i * step, o.Y);
                    g.DrawLine(pen, o.X, top + i * step, o.X + cells * step, top + i * step);
                }
            }
            // Подпись клетки появляется только когда она умещается.
            if (step < 26) return;
            // The label font is 26% of the cell, clamped between 9 and 15·u. At u 1, a 100-pixel
            // cell gives 15 and a 40-pixel cell gives 10.4.
            float fs = Math.Max(9f, Math.Min(15 * u, step * 0.26f));
            using (var f = MakeFont(fam, fs))
            using (var shade = new SolidBrush(Color.FromArgb(150, 0, 0, 0)))
            using (var bright = new SolidBrush(Color.FromArgb(215, 242, 242, 240)))
            {
                for (int col = 0; col < cells; col++)
                for (int row = 0; row < cells; row++)
                {
                    // Row 0 is the top row here as well, so each label matches GridName for points
                    // inside that cell.
                    string lbl = ColumnName(col) + row.ToString(CultureInfo.InvariantCulture);
                    float x = o.X + col * step + 2 * u;
                    float y = top + row * step + 1 * u;
                    // The shade is drawn one pixel down-right first, and the bright text goes over
                    // it as a drop shadow.
                    g.DrawString(lbl, f, shade, x + 1, y + 1);
                    g.DrawString(lbl, f, bright, x, y);
                }
            }
        }

        private static void DrawPlate(Graphics g, string text, Font f, PointF center, Color color, bool centered, float u)
        {
            // When centered is set, the text box is centred on the point; otherwise the point is
            // its top-left corner. The backing extends 3·u past the text on the left and right.
            SizeF sz = g.MeasureString(text, f);
            float x = centered ? center.X - sz.Width / 2f : center.X;
            float y = centered ? center.Y - sz.Height / 2f : center.Y;
            using (var back = new SolidBrush(Color.FromArgb(185, 11, 11, 12)))
                g.FillRectangle(back, x - 3 * u, y, sz.Width + 6 * u, sz.Height);
            using (var br = new SolidBrush(color))
                g.DrawString(text, f, br, x, y);
        }

        private static void DrawMark(Graphics g, Mark m, PointF p, Font f, float u)
        {
            // Markers are opaque unless their colour string carries its own alpha.
            Color col = ParseColor(m.Color, 255);
            using (var br = new SolidBrush(col))
            using (var outline = new Pen(Color.FromArgb(11, 11, 12), 1.5f * u))
            {
                float size = 11 * u;
                // Recognised kinds are small, circle, ship and cross. Any other kind, including
                // "square", gets the default 11·u square, and cross also uses that 11·u size.
                switch (m.Kind)
                {
                    case "small":
                        size = 8 * u;
                        g.FillRectangle(br, p.X - size / 2, p.Y - size / 2, size, size);
                        g.DrawRectangle(outline, p.X - size / 2, p.Y - size / 2, size, size);
                        break;
                    case "circle":
                        size = 14 * u;
                        g.FillEllipse(br, p.X - size / 2, p.Y - size / 2, size, size);
                        g.DrawEllipse(outline, p.X - size / 2, p.Y - size / 2, size, size);
                        break;
                    case "ship":
                        // Save and Restore keep the translation and rotation from leaking into
                        // later drawing. A Rotation of 90 gives an unrotated horizontal bar.
                        GraphicsState gs = g.Save();
                        g.TranslateTransform(p.X, p.Y);
                        g.RotateTransform((float)(m.Rotation - 90));
                        float len = 26 * u, wid = 10 * u;
                        g.FillRectangle(br, -len / 2, -wid / 2, len, wid);
                        g.DrawRectangle(outline, -len / 2, -wid / 2, len, wid);
                        g.Restore(gs);
                        break;
                    case "cross":
                        using (var cp = new Pen(col, 3 * u))
                        {
                            g.DrawLine(cp, p.X - size / 2, p.Y - size / 2, p.X + size / 2, p.Y + size / 2);
                            g.DrawLine(cp, p.X + size / 2, p.Y - size / 2, p.X - size / 2, p.Y + size / 2);
                        }
                        break;
                    default:
                        g.FillRectangle(br, p.X - size / 2, p.Y - size / 2, size, size);
                        g.DrawRectangle(outline, p.X - size / 2, p.Y - size / 2, size, size);
                        break;
                }
            }
            if (!string.IsNullOrEmpty(m.Label))
            {
                // The label is upper-cased in the current culture, tinted with the marker colour,
                // and placed up and to the right of the marker.
                DrawPlate(g, m.Label.ToUpper(CultureInfo.CurrentCulture), f,
                    new PointF(p.X + 10 * u, p.Y - 10 * u - f.Size), col, false, u);
            }
        }

        private static Font MakeFont(FontFamily fam, float px)
        {
            // Tries Bold first, then Regular, sized in pixels. If neither is available, or both
            // throw, it uses a bold generic sans-serif font. The caller disposes the result.
            foreach (FontStyle st in new[] { FontStyle.Bold, FontStyle.Regular })
            {
                try { if (fam.IsStyleAvailable(st)) return new Font(fam, px, st, GraphicsUnit.Pixel); }
                catch { }
            }
            return new Font(FontFamily.GenericSansSerif, px, FontStyle.Bold, GraphicsUnit.Pixel);
        }

        private static FontFamily SystemFamily()
        {
            // Returns the first family in the list that can be created; the FontFamily constructor
            // throws ArgumentException for a family that is not installed.
            foreach (var name in new[] { "Segoe UI", "Arial", "DejaVu Sans", "Liberation Sans" })
            {
                try { return new FontFamily(name); }
                catch (ArgumentException) { }
            }
            return FontFamily.GenericSansSerif;
        }

        public static byte[] EncodeJpeg(Bitmap bmp, long quality)
        {
            ImageCodecInfo codec = null;
            // Keeps the last encoder whose format is JPEG.
            foreach (var ci in ImageCodecInfo.GetImageEncoders())
            {
                if (ci.FormatID == ImageFormat.Jpeg.Guid) codec = ci;
            }
            using (var ms = new MemoryStream())
            {
                if (codec != null)
                {
                    using (var p = new EncoderParameters(1))
                    {
                        // Quality is clamped to 30–95, so 100 becomes 95 and 10 becomes 30.
                        // Without a JPEG codec, Save below uses the default quality.
                        p.Param[0] = new EncoderParameter(Encoder.Quality, Math.Max(30L, Math.Min(95L, quality)));
                        bmp.Save(ms, codec, p);
                    }
                }
                else bmp.Save(ms, ImageFormat.Jpeg);
                return ms.ToArray();
            }
        }
    }

    /// <summary>
    /// Кадр камеры: сырые BGRA-пиксели → растяжка и упаковка в JPEG.
    /// </summary>
    public static class CameraSnapshot
    {
        public static byte[] RenderJpeg(byte[] bgra, int width, int height, int outWidth, long quality)
        {
            // Needs at least width·height·4 bytes in rows with no padding; any extra trailing
            // bytes are ignored.
            if (bgra == null || width <= 0 || height <= 0 || bgra.Length < width * height * 4)
            {
                throw new ArgumentException("нет кадра камеры");
            }
            // The output width is outWidth but never below the source width, so a frame is only
            // kept or enlarged, and the height keeps the aspect ratio. 640×360 with outWidth 1280
            // becomes 1280×720.
            int dw = Math.Max(width, outWidth);
            int dh = Math.Max(1, (int)Math.Round(height * ((double)dw / width)));
            byte[] dst = Scale(bgra, width, height, dw, dh);
            using (var bmp = new Bitmap(dw, dh, PixelFormat.Format32bppArgb))
            {
                var data = bmp.LockBits(new Rectangle(0, 0, dw, dh), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                try
                {
                    for (int y = 0; y < dh; y++)
                    {
                        // Copies row by row because the bitmap's Stride can differ from dw·4.
                        System.Runtime.InteropServices.Marshal.Copy(dst, y * dw * 4,
                            new IntPtr(data.Scan0.ToInt64() + (long)y * data.Stride), dw * 4);
                    }
                }
                finally
                {
                    bmp.UnlockBits(data);
                }
                // JPEG не держит альфу — кладём на чёрный.
                using (var flat = new Bitmap(dw, dh, PixelFormat.Format24bppRgb))
                using (Graphics g = Graphics.FromImage(flat))
                {
                    g.Clear(Color.Black);
                    g.DrawImageUnscaled(bmp, 0, 0);
                    return MapSnapshot.EncodeJpeg(flat, quality);
                }
            }
        }

        /// <summary>Рендер в фоновом потоке на копии буфера.</summary>
        public static AsyncOp StartRender(byte[] bgra, int width, int height, int outWidth, long quality)
        {
            // The clone lets the caller reuse its buffer while the render runs. A null buffer
            // stays null and fails RenderJpeg's check inside the delegate.
            byte[] copy = bgra == null ? null : (byte[])bgra.Clone();
            return AsyncOp.Start(delegate { return RenderJpeg(copy, width, height, outWidth, quality); });
        }

        /// <summary>Билинейная передискретизация за один проход.</summary>
        public static byte[] Scale(byte[] src, int sw, int sh, int dw, int dh)
        {
            byte[] dst = new byte[dw * dh * 4];
            double rx = (double)sw / dw;
            double ry = (double)sh / dh;
            for (int y = 0; y < dh; y++)
            {
                // Maps the centre of output row y into source coordinates. Values before the first
                // row clamp to 0, and y1 clamps to the last row, so edges repeat. With sh 360 and
                // dh 720, y 3 gives fy 1.25: rows 1 and 2 weighted 0.75 and 0.25.
                double fy = (y + 0.5) * ry - 0.5;
                if (fy < 0) fy = 0;
                int y0 = (int)fy;
                if (y0 > sh - 1) y0 = sh - 1;
                int y1 = Math.Min(y0 + 1, sh - 1);
                double wy = fy - y0;
                for (int x = 0; x < dw; x++)
                {
                    double fx = (x + 0.5) * rx - 0.5;
                    if (fx < 0) fx = 0;
                    int x0 = (int)fx;
                    if (x0 > sw - 1) x0 = sw - 1;
                    int x1 = Math.Min(x0 + 1, sw - 1);
                    double wx = fx - x0;
                    int p00 = (y0 * sw + x0) * 4;
                    int p10 = (y0 * sw + x1) * 4;
                    int p01 = (y1 * sw + x0) * 4;
                    int p11 = (y1 * sw + x1) * 4;
                    int o = (y * dw + x) * 4;
                    // Only channels 0–2 (blue, green, red) are interpolated and rounded to the
                    // nearest value; alpha is always set to 255.
                    for (int c = 0; c < 3; c++)
                    {
                        double top = src[p00 + c] + (src[p10 + c] - src[p00 + c]) * wx;
                        double bot = src[p01 + c] + (src[p11 + c] - src[p01 + c]) * wx;
                        double v = top + (bot - top) * wy;
                        dst[o + c] = (byte)(v < 0 ? 0 : (v > 255 ? 255 : v + 0.5));
                    }
                    dst[o + 3] = 255;
                }
            }
            return dst;
        }
    }
}
