using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading.Tasks;

namespace MeshAssistant
{
    /// <summary>
    /// Turns dirty rectangles of the captured frame into <c>frame</c> commands.
    /// <para>
    /// A <c>Bitmap</c> wraps the captured frame in place (<c>new Bitmap(w, h, stride, format,
    /// scan0)</c>), so no pixel is copied before the JPEG encoder reads it.
    /// </para>
    /// <para>
    /// The JPEG is encoded after a 16-byte reserved header that is filled in afterwards; images
    /// larger than 65000 bytes are wrapped in an extended command. When several rectangles are
    /// ready they are encoded on parallel workers.
    /// </para>
    /// </summary>
    public sealed class FrameEncoder
    {
        private readonly ImageCodecInfo jpegCodec;

        public FrameEncoder()
        {
            foreach (ImageCodecInfo codec in ImageCodecInfo.GetImageDecoders())
            {
                if (codec.FormatID == ImageFormat.Jpeg.Guid) { jpegCodec = codec; break; }
            }
        }

        public byte[][] Encode(IntPtr bits, int stride, IList<Rectangle> rects, int quality)
        {
            // Output order matches rects, whether the rectangles are encoded serially or in
            // parallel.
            var commands = new byte[rects.Count][];
            if (rects.Count == 1)
            {
                commands[0] = EncodeOne(bits, stride, rects[0], quality);
                return commands;
            }
            // Each worker wraps its own Bitmap over the shared buffer and only reads it.
            Parallel.For(0, rects.Count, i =>
            {
                commands[i] = EncodeOne(bits, stride, rects[i], quality);
            });
            return commands;
        }

        private byte[] EncodeOne(IntPtr bits, int stride, Rectangle r, int quality)
        {
            // The first pixel of the rectangle. The full frame stride lets the Bitmap step over
            // pixels outside it.
            IntPtr scan0 = new IntPtr(bits.ToInt64() + (long)r.Y * stride + r.X * 4);
            // Format32bppRgb ignores the fourth byte of each pixel.
            using (var bitmap = new Bitmap(r.Width, r.Height, stride, PixelFormat.Format32bppRgb, scan0))
            using (var parameters = new EncoderParameters(1))
            using (var stream = new MemoryStream(Math.Max(4096, r.Width * r.Height / 6)))
            {
                parameters.Param[0] = new EncoderParameter(Encoder.Quality, quality);
                // 16 reserved header bytes, filled in by BuildCommand.
                stream.Write(new byte[16], 0, 16);
                bitmap.Save(stream, jpegCodec, parameters);
                // GetBuffer can be longer than the data, so the stream length is passed.
                return BuildCommand(stream.GetBuffer(), (int)stream.Length, r.X, r.Y);
            }
        }

        private static byte[] BuildCommand(byte[] buffer, int length, int x, int y)
        {
            // The size of the short command: its 8-byte header plus the JPEG. For example, a
            // 1000-byte JPEG gives length 1016 and a value of 1008.
            int commandLength = length - 8;
            buffer[9] = KvmProtocol.CmdTile;
            buffer[12] = (byte)((x >> 8) & 0xFF);
            buffer[13] = (byte)(x & 0xFF);
            buffer[14] = (byte)((y >> 8) & 0xFF);
            buffer[15] = (byte)(y & 0xFF);

            // Above 65000 the size no longer fits the 16-bit field, so bytes 0-7 are used as a
            // wrapper. Bytes 0 and 2 stay zero from the reserved header, and bytes 4-7 carry the
            // 32-bit size of the inner command.
            if (length > 65000)
            {
                buffer[1] = KvmProtocol.CmdJumbo;
                buffer[3] = 8;
                buffer[4] = (byte)((commandLength >> 24) & 0xFF);
                buffer[5] = (byte)((commandLength >> 16) & 0xFF);
                buffer[6] = (byte)((commandLength >> 8) & 0xFF);
                buffer[7] = (byte)(commandLength & 0xFF);
                var whole = new byte[length];
                Buffer.BlockCopy(buffer, 0, whole, 0, length);
                return whole;
            }

            // Short form: the command starts at byte 8, and bytes 0-7 are dropped.
            buffer[10] = (byte)((commandLength >> 8) & 0xFF);
            buffer[11] = (byte)(commandLength & 0xFF);
            var command = new byte[commandLength];
            Buffer.BlockCopy(buffer, 8, command, 0, commandLength);
            return command;
        }
    }
}
