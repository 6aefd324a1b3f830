/*
 * Builds screen buffers as pinned int arrays, one ARGB value per pixel with a stride of four bytes
 * per pixel, so FrameDiffer and FrameEncoder can read them through raw addresses. The first test
 * runs the whole path: it diffs two buffers, merges the changed tiles into rectangles, encodes one
 * rectangle, then parses the command and decodes its image to check the pixels. The second test
 * makes an image too big for the 16-bit length field and checks that the wrapped command still
 * parses to a tile. The last test feeds Parse broken byte arrays and checks one displays message
 * and one Mouse command byte for byte.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using Xunit;

namespace MeshAssistant.Tests
{
    /// <summary>FrameDiffer and FrameEncoder on ScreenGrabber's buffer layout, read back by KvmProtocol.Parse.</summary>
    public class FramePipelineTests
    {
        /// <summary>
        /// Returns a fully opaque pixel. With noise it is a random gray, whose level is copied into
        /// R, G and B by multiplying by 0x010101. Without noise it is one color left of x = 160 and
        /// another from 160 on, and the first test tells these apart by their R, G and B bytes.
        /// </summary>
        private static int Pixel(int x, int y, bool noise, Random random)
        {
            if (noise) return random.Next(256) * 0x010101 | unchecked((int)0xFF000000);
            return x < 160 ? unchecked((int)0xFF2060C0) : unchecked((int)0xFFE0A040);
        }

        /// <summary>
        /// Wraps only the image bytes of the command, from ImageOffset for ImageLength, and copies
        /// the result into a new Bitmap. The copy is needed because an Image loaded with FromStream
        /// needs its stream to stay open, and this stream is disposed on return.
        /// </summary>
        private static Bitmap Decode(byte[] command, KvmMessage msg)
        {
            using (var ms = new MemoryStream(command, msg.ImageOffset, msg.ImageLength))
                return new Bitmap(Image.FromStream(ms));
        }

        [Fact]
        public void ChangedTilesAreEncodedAndDecodeToThePixelsThatWentIn()
        {
            // previous stays all zero, while current gets a patch from x 130 to 199 and y 70 to
            // 149; the patch crosses x = 160, so both colors appear in it.
            const int width = 200, height = 150, stride = width * 4;
            int[] previous = new int[width * height], current = new int[width * height];
            for (int y = 70; y < 150; y++)
                for (int x = 130; x < 200; x++)
                    current[y * width + x] = Pixel(x, y, false, null);
            // Pinning keeps the GC from moving the arrays while their addresses are in use, and
            // the finally block frees both handles even when an assert fails.
            GCHandle cur = GCHandle.Alloc(current, GCHandleType.Pinned), prev = GCHandle.Alloc(previous, GCHandleType.Pinned);
            try
            {
                var changed = new bool[FrameDiffer.TilesAcross(width) * FrameDiffer.TilesAcross(height)];
                // The asserts fit a 64-pixel tile grid: x 130..199 touches the tile columns
                // starting at 128 and 192, and y 70..149 touches the rows starting at 64 and 128,
                // so 2 by 2 gives 4 changed tiles.
                Assert.Equal(4, FrameDiffer.FindChangedTiles(cur.AddrOfPinnedObject(), prev.AddrOfPinnedObject(), width, height, stride, changed));
                var rects = FrameDiffer.MergeTiles(changed, width, height, 1024);
                // The four tiles merge into one rectangle from (128, 64), clipped at the frame
                // edge: width 200 - 128 = 72 and height 150 - 64 = 86.
                Assert.Equal(new Rectangle(128, 64, 72, 86), Assert.Single(rects));

                byte[] command = new FrameEncoder().Encode(cur.AddrOfPinnedObject(), stride, rects, 95)[0];
                Assert.Equal(KvmProtocol.CmdTile, command[1]);
                // Bytes 2 and 3 hold the length of the whole command, big-endian.
                Assert.Equal(command.Length, (command[2] << 8) | command[3]);
                KvmMessage msg = KvmProtocol.Parse(command, command.Length);
                Assert.Equal(new Point(128, 64), new Point(msg.X, msg.Y));
                using (Bitmap tile = Decode(command, msg))
                {
                    Assert.Equal(rects[0].Size, tile.Size);
                    // Tile coordinates are offset by (128, 64). Tile (0, 0) is frame pixel (128,
                    // 64), which is outside the patch and so zero. Tile (20, 40) is (148, 104),
                    // left of x = 160. Tile (60, 80) is (188, 144), right of it. The checks allow
                    // 12 per channel of encoding loss.
                    Color black = tile.GetPixel(0, 0), blue = tile.GetPixel(20, 40), orange = tile.GetPixel(60, 80);
                    Assert.True(black.R < 12 && black.B < 12);
                    Assert.True(Math.Abs(blue.B - 0xC0) < 12 && Math.Abs(blue.R - 0x20) < 12);
                    Assert.True(Math.Abs(orange.R - 0xE0) < 12 && Math.Abs(orange.G - 0xA0) < 12);
                }
            }
            finally { cur.Free(); prev.Free(); }
        }

        [Fact]
        public void ImagesAbove65000BytesUseTheWrappedFormAndStillDecode()
        {
            const int width = 384, height = 256, stride = width * 4;
            // A fixed seed keeps the noise, and so the encoded size, the same on every run.
            var random = new Random(7);
            int[] pixels = new int[width * height];
            // Random gray noise compresses badly, which at quality 100 pushes the encoded area
            // over 65000 bytes.
            for (int i = 0; i < pixels.Length; i++) pixels[i] = Pixel(0, 0, true, random);
            GCHandle handle = GCHandle.Alloc(pixels, GCHandleType.Pinned);
            try
            {
                // The area starts at x = 64, so the test also checks that both the source offset
                // and the reported X come from the rectangle.
                var area = new Rectangle(64, 0, 320, 256);
                byte[] command = new FrameEncoder().Encode(handle.AddrOfPinnedObject(), stride, new[] { area }, 100)[0];
                Assert.True(command.Length > 65000);
                // A command this long cannot carry its length in the 16-bit field, so it comes
                // wrapped: bytes 4 to 7 hold the length of everything after the first 8 bytes,
                // big-endian.
                Assert.Equal(KvmProtocol.CmdJumbo, command[1]);
                Assert.Equal(command.Length - 8, (command[4] << 24) | (command[5] << 16) | (command[6] << 8) | command[7]);
                KvmMessage msg = KvmProtocol.Parse(command, command.Length);
                // Parse unwraps the jumbo form and reports the inner tile command.
                Assert.Equal(KvmProtocol.CmdTile, msg.Command);
                Assert.Equal(new Point(64, 0), new Point(msg.X, msg.Y));
                using (Bitmap tile = Decode(command, msg))
                {
                    Assert.Equal(area.Size, tile.Size);
                    long error = 0;
                    // Compares every seventh pixel in each direction: x takes 46 values from 0 to
                    // 315, and y takes 37 values from 0 to 252.
                    for (int y = 0; y < area.Height; y += 7)
                        for (int x = 0; x < area.Width; x += 7)
                        {
                            Color want = Color.FromArgb(pixels[(area.Y + y) * width + area.X + x]), got = tile.GetPixel(x, y);
                            error += Math.Abs(want.R - got.R) + Math.Abs(want.G - got.G) + Math.Abs(want.B - got.B);
                        }
                    // Divides the summed error by the number of channel samples, 3 × 46 × 37 =
                    // 5106, so the mean error per channel must stay under 8.
                    Assert.True(error / (3.0 * (area.Width / 7 + 1) * (area.Height / 7 + 1)) < 8, "the decoded tile is not the source");
                }
            }
            finally { handle.Free(); }
        }

        [Fact]
        public void ParseRefusesShortOrBrokenMessages()
        {
            // Three bytes end before the length field in bytes 2 and 3; Parse must give null for
            // this array, as for the next three.
            Assert.Null(KvmProtocol.Parse(new byte[] { 0, 3, 0 }, 3));
            Assert.Null(KvmProtocol.Parse(new byte[] { 0, 3, 0, 8, 0, 1, 0, 2 }, 8));
            Assert.Null(KvmProtocol.Parse(new byte[] { 0, 27, 0, 8, 0, 0, 0, 8, 0, 7, 0, 8, 0, 0, 0, 0 }, 16));
            Assert.Null(KvmProtocol.Parse(new byte[] { 0, 7, 0, 8, 0, 0, 3, 0 }, 8));
            // A command 11 message whose length field says 10 must parse to a Displays array that
            // holds only 1.
            KvmMessage displays = KvmProtocol.Parse(new byte[] { 0, 11, 0, 10, 0, 2, 0, 1, 0, 1 }, 10);
            Assert.Equal(new[] { 1 }, displays.Displays);
            // Mouse writes each argument as two big-endian bytes after the 4-byte header. The
            // expected bytes show -5 written as 0, 256 as 1, 0, and -120 as 0xFF88, its 16-bit
            // two's complement.
            Assert.Equal(new byte[] { 0, 2, 0, 12, 0, 2, 0, 0, 1, 0, 0xFF, 0x88 }, KvmProtocol.Mouse(2, -5, 256, -120));
        }
    }
}
