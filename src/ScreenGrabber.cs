using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace MeshAssistant
{
    /// <summary>
    /// Double-buffered GDI capture. Every frame is grabbed into one of two preallocated,
    /// top-down 32bpp DIB sections, and the pair swaps afterwards instead of allocating a fresh
    /// bitmap each tick.
    /// <para>
    /// Keeping the previous frame alive in a stable buffer makes comparing two frames a straight
    /// <c>memcmp</c> over the pixel bytes (no GetPixel, no LockBits). The JPEG encoder reads the
    /// newest frame in place through a <c>Bitmap</c> wrapped around the buffer with the right stride.
    /// </para>
    /// </summary>
    public sealed class ScreenGrabber : IDisposable
    {
        private const int SRCCOPY = 0x00CC0020;
        private readonly IntPtr[] bitmaps = new IntPtr[2];
        private readonly IntPtr[] pixels = new IntPtr[2];
        private IntPtr memoryDc;
        /// <summary>
        /// Index 0 or 1 of the newest frame. It changes only after a successful BitBlt.
        /// </summary>
        private int current;

        public int Width { get; private set; }
        public int Height { get; private set; }
        /// <summary>
        /// A 32bpp row is already a multiple of 4 bytes, so DIB rows carry no padding. For example,
        /// 1920 pixels give 7680 bytes.
        /// </summary>
        public int Stride { get { return Width * 4; } }
        /// <summary>Newest frame. Valid pixels only after a successful <see cref="Capture"/>.</summary>
        public IntPtr CurrentBits { get { return pixels[current]; } }
        /// <summary>The frame captured before the newest one, and the diff reference.</summary>
        public IntPtr PreviousBits { get { return pixels[1 - current]; } }

        public ScreenGrabber(int width, int height)
        {
            Width = width;
            Height = height;

            // Gives the memory DC the screen's format. The DC is released in finally even if
            // allocation throws.
            IntPtr screenDc = GetDC(IntPtr.Zero);
            try
            {
                memoryDc = CreateCompatibleDC(screenDc);
                var header = new BITMAPINFOHEADER
                {
                    biSize = Marshal.SizeOf(typeof(BITMAPINFOHEADER)),
                    biWidth = width,
                    biHeight = -height, // top-down: row 0 is the top of the screen
                    biPlanes = 1,
                    biBitCount = 32
                };
                for (int i = 0; i < 2; i++)
                {
                    // The DIB memory stays at pixels[i] for the object's lifetime, so the pointers
                    // stay valid for diffing and encoding until Dispose.
                    bitmaps[i] = CreateDIBSection(screenDc, ref header, 0, out pixels[i], IntPtr.Zero, 0);
                    if (bitmaps[i] == IntPtr.Zero || pixels[i] == IntPtr.Zero)
                        throw new InvalidOperationException("Falha ao criar o buffer de captura de tela.");
                }
            }
            finally
            {
                ReleaseDC(IntPtr.Zero, screenDc);
            }
        }

        public bool Capture(int sourceX, int sourceY)
        {
            // Writes into the older buffer. CurrentBits survives the next Capture and is
            // overwritten by the one after it.
            int next = 1 - current;
            IntPtr screenDc = GetDC(IntPtr.Zero);
            if (screenDc == IntPtr.Zero) return false;
            try
            {
                // The DIB is selected only for the duration of the blit. Restoring the old object
                // afterwards lets DeleteObject free it, since GDI cannot delete a bitmap still
                // selected into a DC.
                IntPtr old = SelectObject(memoryDc, bitmaps[next]);
                bool ok = BitBlt(memoryDc, 0, 0, Width, Height, screenDc, sourceX, sourceY, SRCCOPY);
                SelectObject(memoryDc, old);
                // On failure the swap is skipped, so CurrentBits and PreviousBits still hold the
                // last good pair.
                if (ok) current = next;
                return ok;
            }
            finally
            {
                ReleaseDC(IntPtr.Zero, screenDc);
            }
        }

        public void Dispose()
        {
            // The DC is deleted first so neither bitmap is still selected into it when deleted.
            if (memoryDc != IntPtr.Zero) { DeleteDC(memoryDc); memoryDc = IntPtr.Zero; }
            for (int i = 0; i < 2; i++)
            {
                if (bitmaps[i] != IntPtr.Zero) { DeleteObject(bitmaps[i]); bitmaps[i] = IntPtr.Zero; pixels[i] = IntPtr.Zero; }
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct BITMAPINFOHEADER
        {
            public int biSize;
            public int biWidth;
            public int biHeight;
            public short biPlanes;
            public short biBitCount;
            public int biCompression;
            public int biSizeImage;
            public int biXPelsPerMeter;
            public int biYPelsPerMeter;
            public int biClrUsed;
            public int biClrImportant;
        }

        [DllImport("user32.dll")] private static extern IntPtr GetDC(IntPtr hWnd);
        [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr hWnd, IntPtr hDc);
        [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleDC(IntPtr hDc);
        [DllImport("gdi32.dll")] private static extern bool DeleteDC(IntPtr hDc);
        [DllImport("gdi32.dll")] private static extern IntPtr SelectObject(IntPtr hDc, IntPtr hObject);
        [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr hObject);
        [DllImport("gdi32.dll")] private static extern IntPtr CreateDIBSection(IntPtr hDc, ref BITMAPINFOHEADER bmi, uint usage, out IntPtr bits, IntPtr section, uint offset);
        [DllImport("gdi32.dll")] private static extern bool BitBlt(IntPtr hdcDest, int x, int y, int w, int h, IntPtr hdcSrc, int srcX, int srcY, int rop);
    }
}
