/*
 * Checks that EscPos.FromHtml turns a small bill page into ESC/POS bytes. The output starts with a
 * reset, styled lines get character-size commands, text is ASCII with each line ended, blank space
 * becomes a feed, a cut at the end is optional, and an image becomes a raster as wide as the
 * paper. Each test builds its page with Bill and finds byte runs with IndexOf.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Xunit;

namespace MelvaRel.Tests
{
    public class EscPosTests
    {
        /// <summary>
        /// The body width in millimetres is the only input the raster test varies to change the
        /// raster's row width.
        /// </summary>
        private static string Bill(string widthMm, string body)
        {
            return "<!doctype html><html><head><style>body { width: " + widthMm + "mm; padding: 3mm }</style></head><body>" + body + "</body></html>";
        }

        /// <summary>
        /// Returns the first position where run starts, or -1; the asserts use &gt; 0 because
        /// position 0 holds the ESC @ reset.
        /// </summary>
        private static int IndexOf(byte[] bytes, params byte[] run)
        {
            for (int i = 0; i + run.Length <= bytes.Length; i++)
                if (bytes.Skip(i).Take(run.Length).SequenceEqual(run)) return i;
            return -1;
        }

        [Fact]
        public void BillBecomesTextSizesFeedAndCut()
        {
            byte[] o = EscPos.FromHtml(Bill("48", "<div class=\"b big\">Cafe &amp; Co</div><div>Tea\u00e9</div>" +
                "<div class=\"b tall\">TOTAL</div><div style=\"height:2.5em\"></div>"), true);
            Assert.Equal(new byte[] { 27, 0x40 }, o.Take(2));
            Assert.True(IndexOf(o, 29, 0x21, 0x11, (byte)'C') > 0);                   // big: double width and height
            Assert.True(IndexOf(o, 29, 0x21, 0x01, (byte)'T', (byte)'O') > 0);        // tall: double height
            Assert.True(IndexOf(o, (byte)'T', (byte)'e', (byte)'a', (byte)'?', 10) > 0); // not ASCII: ?
            Assert.True(IndexOf(o, (byte)'&', (byte)' ', (byte)'C', (byte)'o', 10) > 0);
            Assert.True(IndexOf(o, 27, 0x64, 2) > 0);                                 // 2.5em of feed: 2 lines
            // The last seven bytes are ESC d 4, a four-line feed, then GS V 0x42 0, the cut, with
            // nothing after them.
            Assert.Equal(new byte[] { 27, 0x64, 4, 29, 0x56, 0x42, 0 }, o.Skip(o.Length - 7));
        }

        [Fact]
        public void NoCutEndsWithTheFeed()
        {
            byte[] o = EscPos.FromHtml(Bill("48", "<div>Tea</div>"), false);
            // Without the cut flag the same four-line feed closes the output, and no GS V appears
            // anywhere.
            Assert.Equal(new byte[] { 27, 0x64, 4 }, o.Skip(o.Length - 3));
            Assert.Equal(-1, IndexOf(o, 29, 0x56));
        }

        [Theory]
        [InlineData("48", 48)]
        [InlineData("72", 72)]
        public void QrImagePrintsAsRasterForThePaperWidth(string widthMm, int rowBytes)
        {
            string png;
            using (Bitmap qr = new Bitmap(21, 21))
            using (MemoryStream ms = new MemoryStream())
            {
                for (int y = 0; y < 21; y++)
                    for (int x = 0; x < 21; x++) qr.SetPixel(x, y, (x + y) % 2 == 0 ? Color.Black : Color.White);
                qr.Save(ms, ImageFormat.Png);
                png = Convert.ToBase64String(ms.ToArray());
            }
            byte[] o = EscPos.FromHtml(Bill(widthMm, "<img class=\"qr\" src=\"data:image/png;base64," + png + "\">"), false);
            // GS v 0 header in normal mode gives the width in row bytes and then the height of 21
            // rows, each as a low and a high byte; 48 mm gives 48 bytes, that is 384 dots at 8
            // dots per mm.
            int raster = IndexOf(o, 29, 0x76, 0x30, 0x00, (byte)rowBytes, 0, 21, 0);
            Assert.True(raster > 0);
            // Skips the 8 header bytes; the checkerboard must leave some dark bits in the 21 rows
            // of raster data.
            Assert.Contains(o.Skip(raster + 8).Take(21 * rowBytes), b => b != 0);
        }
    }
}
