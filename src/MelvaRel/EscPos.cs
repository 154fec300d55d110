/*
 * Turns an HTML bill into an ESC/POS byte stream. DotsFor picks the paper width in dots from the
 * body's CSS width, then FromHtml scans div and img tags in document order. Divs become text lines
 * or feeds, and images are loaded, scaled and thresholded (QR) or dithered (logo) into a one-bit
 * Mono bitmap, which Raster emits in blocks.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;

namespace MelvaRel
{
    /// <summary>
    /// Converts the bill preview HTML into thermal-printer bytes (ESC/POS) locally,
    /// QR code and logo included.
    /// </summary>
    internal static class EscPos
    {
        private const byte ESC = 27, GS = 29;
        private static readonly Regex Width = new Regex(@"body\s*\{\s*width:\s*([\d.]+)mm", RegexOptions.IgnoreCase);
        private static readonly Regex Tags = new Regex(
            @"<div([^>]*)>(.*?)</div>|<img([^>]*)>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex Attr = new Regex(@"([a-zA-Z-]+)=""([^""]*)""");
        private static readonly Regex Feed = new Regex(@"height:\s*([\d.]+)em");

        /// <summary>
        /// Example: a width of 80mm gives 576 dots, while 58mm or no width gives 384; both are
        /// multiples of 8, which Set and Raster rely on.
        /// </summary>
        public static int DotsFor(string html)
        {
            Match m = Width.Match(html);
            double mm;
            return m.Success && double.TryParse(m.Groups[1].Value, NumberStyles.Float,
                CultureInfo.InvariantCulture, out mm) && mm >= 60 ? 576 : 384;
        }

        public static byte[] FromHtml(string html, bool cut)
        {
            int dots = DotsFor(html);
            // Only the body is scanned for tags, while DotsFor still sees the whole document for
            // the width rule.
            int body = html.IndexOf("<body", StringComparison.OrdinalIgnoreCase);
            string tail = body >= 0 ? html.Substring(body) : html;
            List<byte> o = new List<byte>(8192);
            // Initializes the printer, aligns left and turns emphasis and double-strike on for all
            // text; the reset near the end turns them off.
            o.AddRange(new byte[] { ESC, 0x40, ESC, 0x61, 0x00, ESC, 0x45, 0x01, ESC, 0x47, 0x01 });
            foreach (Match m in Tags.Matches(tail))
            {
                if (m.Groups[1].Success)
                {
                    var a = Attrs(m.Groups[1].Value);
                    string style;
                    if (a.TryGetValue("style", out style))
                    {
                        // A div with an em height is vertical space only, with its text ignored:
                        // em / 1.25 rounded and clamped to 1–255, so 2.5em feeds 2 lines and 0.5em
                        // still feeds 1.
                        Match f = Feed.Match(style);
                        if (f.Success)
                        {
                            double em = Double.Parse(f.Groups[1].Value, CultureInfo.InvariantCulture);
                            o.AddRange(new byte[] { ESC, 0x64, (byte)Math.Max(1, Math.Min(255, (int)Math.Round(em / 1.25))) });
                            continue;
                        }
                    }
                    string cls;
                    a.TryGetValue("class", out cls);
                    string space = " " + (cls ?? "") + " ";
                    // Padding with spaces matches classes as whole words; the size is sent before
                    // every line, so it never carries over.
                    int size = (space.Contains(" big ") ? 0x11 : 0) | (space.Contains(" tall ") ? 0x01 : 0);
                    o.AddRange(new byte[] { GS, 0x21, (byte)size });
                    string text = Unescape(m.Groups[2].Value);
                    for (int i = 0; i < text.Length; i++)
                    {
                        char c = text[i];
                        // Anything outside printable ASCII, accented letters included, prints as a
                        // question mark.
                        o.Add(c >= 32 && c <= 126 ? (byte)c : (byte)0x3f);
                    }
                    o.Add(0x0a);
                }
                else
                {
                    var a = Attrs(m.Groups[3].Value);
                    string cls;
                    a.TryGetValue("class", out cls);
                    string src;
                    if (!a.TryGetValue("src", out src)) continue;
                    try
                    {
                        // Only class exactly "qr" is thresholded; every other image is dithered as
                        // a logo. Any load or decode failure drops just that image.
                        using (Bitmap bmp = Load(WebUtility.HtmlDecode(src)))
                            Raster(o, cls == "qr" ? Qr(bmp, dots) : Logo(bmp, dots), dots);
                    }
                    catch (Exception) { }
                }
            }
            o.AddRange(new byte[] { ESC, 0x45, 0x00, ESC, 0x47, 0x00, GS, 0x21, 0x00 });
            o.AddRange(new byte[] { ESC, 0x64, 0x04 }); // feed clear of the cutter
            if (cut) o.AddRange(new byte[] { GS, 0x56, 0x42, 0x00 });
            return o.ToArray();
        }

        private static Dictionary<string, string> Attrs(string s)
        {
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (Match m in Attr.Matches(s)) d[m.Groups[1].Value] = m.Groups[2].Value;
            return d;
        }

        private static string Unescape(string s)
        {
            // &amp; is replaced last, so &amp;lt; ends as the literal text &lt; instead of being
            // decoded twice into <.
            return s.Replace("&nbsp;", " ").Replace("&lt;", "<").Replace("&gt;", ">")
                    .Replace("&quot;", "\"").Replace("&#39;", "'").Replace("&amp;", "&");
        }

        private static Bitmap Load(string src)
        {
            byte[] bytes;
            // The base64 after the first comma is decoded, whatever media type is declared.
            if (src.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
            {
                int comma = src.IndexOf(',');
                bytes = Convert.FromBase64String(src.Substring(comma + 1));
            }
            else
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(src);
                req.Timeout = 10000;
                req.UserAgent = "MelvaRel/1.1.0";
                using (WebResponse resp = req.GetResponse())
                using (var stream = resp.GetResponseStream())
                using (var ms = new System.IO.MemoryStream())
                {
                    stream.CopyTo(ms);
                    bytes = ms.ToArray();
                }
            }
            // GDI+ needs the source stream kept open for a Bitmap built on it, hence the copy
            // before the stream is disposed.
            using (var ms = new System.IO.MemoryStream(bytes))
            using (var img = new Bitmap(ms))
                return new Bitmap(img); // detach from the stream
        }

        private static Mono Qr(Bitmap img, int dots)
        {
            // The QR is never enlarged. Example: a 200-pixel code on 384 dots stays 200 wide (the
            // cap is 268), centred at left 92.
            int size = Math.Min(img.Width, (int)(dots * 0.7));
            int h = (int)Math.Round(img.Height * (double)size / img.Width);
            int left = (dots - size) / 2;
            Mono m = new Mono { Height = h, Bits = new byte[dots / 8 * h] };
            for (int y = 0; y < h; y++)
                for (int x = 0; x < size; x++)
                {
                    // Nearest-neighbour sampling and a hard 128 threshold, with no dithering.
                    Color c = img.GetPixel(Math.Min(img.Width - 1, x * img.Width / size),
                                           Math.Min(img.Height - 1, y * img.Height / h));
                    if (Luma(c) < 128) Set(m, dots, left + x, y);
                }
            return m;
        }

        private static Mono Logo(Bitmap img, int dots)
        {
            // Fits within half the paper width and 120 rows. Example: a 600×300 logo on 576 dots
            // gets min(0.48, 0.4) = 0.4, so 240×120 at left 168.
            double s = Math.Min(dots * 0.5 / img.Width, 120.0 / img.Height);
            int w = Math.Max(1, (int)Math.Round(img.Width * s));
            int h = Math.Max(1, (int)Math.Round(img.Height * s));
            int left = (dots - w) / 2;
            float[] l = new float[dots * h];
            // The full-width white canvas flattens transparency and leaves the margins white.
            using (Bitmap flat = new Bitmap(dots, h))
            {
                using (Graphics g = Graphics.FromImage(flat))
                {
                    g.Clear(Color.White);
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.DrawImage(img, left, 0, w, h);
                }
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < dots; x++) l[y * dots + x] = Luma(flat.GetPixel(x, y));
            }
            Mono m = new Mono { Height = h, Bits = new byte[dots / 8 * h] };
            // Floyd–Steinberg: each pixel's error to black or white goes 7/16 right, 3/16
            // down-left, 5/16 down and 1/16 down-right, only to pixels not yet visited.
            for (int y = 0; y < h; y++)
                for (int x = 0; x < dots; x++)
                {
                    int i = y * dots + x;
                    bool black = l[i] < 128;
                    float err = l[i] - (black ? 0 : 255);
                    if (black) Set(m, dots, x, y);
                    if (x + 1 < dots) l[i + 1] += err * 7f / 16;
                    if (y + 1 < h)
                    {
                        if (x > 0) l[i + dots - 1] += err * 3f / 16;
                        l[i + dots] += err * 5f / 16;
                        if (x + 1 < dots) l[i + dots + 1] += err / 16;
                    }
                }
            return m;
        }

        private static float Luma(Color c)
        {
            float a = c.A / 255f;
            // Blends against white by alpha, so a fully transparent pixel reads 255 and never
            // prints.
            return (0.299f * c.R + 0.587f * c.G + 0.114f * c.B) * a + 255f * (1f - a);
        }

        private static void Set(Mono m, int dots, int x, int y)
        {
            if (x < 0 || x >= dots) return;
            // Packed most significant bit first; x = 10 on row 0 sets 0x20 in byte 1.
            m.Bits[y * (dots / 8) + (x >> 3)] |= (byte)(0x80 >> (x & 7));
        }

        private static void Raster(List<byte> o, Mono m, int dots)
        {
            int rowBytes = dots / 8;
            // Bands of at most 48 rows, each with a header holding bytes per row and row count low
            // byte first; 120 rows go out as 48, 48 and 24.
            for (int y = 0; y < m.Height; y += 48)
            {
                int h = Math.Min(48, m.Height - y);
                o.AddRange(new byte[] { GS, 0x76, 0x30, 0x00, (byte)(rowBytes & 255), (byte)(rowBytes >> 8),
                                        (byte)(h & 255), (byte)(h >> 8) });
                for (int i = y * rowBytes; i < (y + h) * rowBytes; i++) o.Add(m.Bits[i]);
            }
        }

        /// <summary>
        /// Bits holds Height rows of dots/8 bytes each, and a set bit is a printed dot.
        /// </summary>
        private sealed class Mono
        {
            public int Height;
            public byte[] Bits;
        }
    }
}
