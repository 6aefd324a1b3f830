using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;

namespace MeshAssistant
{
    /// <summary>
    /// Dirty-tile detection between two captured frames.
    /// <para>
    /// Each tile is compared row segment by row segment with a single <c>memcmp</c> per row, and
    /// the comparison of a tile stops at the first row that differs.
    /// </para>
    /// <para>
    /// Adjacent dirty tiles are then merged into rectangles, so a changed area is sent as a few
    /// strips instead of many 64x64 tiles.
    /// </para>
    /// </summary>
    public static class FrameDiffer
    {
        /// <summary>
        /// Tiles on the right and bottom edges can be narrower or shorter. For example, 1080 rows
        /// give 17 tile rows, the last one 56 pixels high.
        /// </summary>
        public const int TileSize = 64;

        [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int memcmp(IntPtr a, IntPtr b, UIntPtr count);

        public static int TilesAcross(int pixels)
        {
            // Rounds up, so a partial edge tile counts. For example, 1920 gives 30 and 1000 gives
            // 16.
            return (pixels + TileSize - 1) / TileSize;
        }

        /// <summary>Marks the tiles that differ between the buffers. Returns how many are dirty.</summary>
        public static int FindChangedTiles(IntPtr currentBits, IntPtr previousBits, int width, int height, int stride, bool[] changed)
        {
            int tilesX = TilesAcross(width);
            int tilesY = TilesAcross(height);
            int dirtyCount = 0;
            for (int ty = 0; ty < tilesY; ty++)
            {
                int y = ty * TileSize;
                int rows = Math.Min(TileSize, height - y);
                for (int tx = 0; tx < tilesX; tx++)
                {
                    int x = tx * TileSize;
                    // Byte width of this tile's row segment, clipped at the right edge: 40 pixels
                    // give 160 bytes for a 1000-wide frame.
                    UIntPtr tileBytes = (UIntPtr)(uint)(Math.Min(TileSize, width - x) * 4);
                    bool dirty = false;
                    for (int row = 0; row < rows; row++)
                    {
                        // Computed in long so the product of row and stride cannot overflow int on
                        // tall frames.
                        long rowOffset = (long)(y + row) * stride + x * 4;
                        if (memcmp(new IntPtr(currentBits.ToInt64() + rowOffset),
                                   new IntPtr(previousBits.ToInt64() + rowOffset),
                                   tileBytes) != 0)
                        {
                            dirty = true;
                            break;
                        }
                    }
                    changed[ty * tilesX + tx] = dirty;
                    if (dirty) dirtyCount++;
                }
            }
            return dirtyCount;
        }

        /// <summary>
        /// Coalesces dirty tiles into rectangles: horizontal runs per tile row, stacked vertically
        /// while successive rows line up, up to <paramref name="maxHeight"/> pixels high.
        /// </summary>
        public static List<Rectangle> MergeTiles(bool[] changed, int width, int height, int maxHeight)
        {
            int tilesX = TilesAcross(width);
            int tilesY = TilesAcross(height);
            var rects = new List<Rectangle>();
            var active = new List<Rectangle>();
            // Height cap in whole tiles, at least one. For example, maxHeight 200 gives 3 tile
            // rows, or 192 pixels.
            int maxTileRows = Math.Max(1, maxHeight / TileSize);

            // One extra pass past the bottom sees no runs, which closes every rectangle still
            // active.
            for (int ty = 0; ty <= tilesY; ty++)
            {
                // Horizontal runs of changed tiles in this tile row (empty once past the bottom).
                var runs = new List<Rectangle>();
                if (ty < tilesY)
                {
                    int runStart = -1;
                    // tx == tilesX acts as a clean tile and closes a run touching the right edge.
                    for (int tx = 0; tx <= tilesX; tx++)
                    {
                        bool dirty = tx < tilesX && changed[ty * tilesX + tx];
                        if (dirty && runStart < 0) runStart = tx;
                        if (!dirty && runStart >= 0)
                        {
                            runs.Add(new Rectangle(runStart, ty, tx - runStart, 1));
                            runStart = -1;
                        }
                    }
                }

                // Extend or close the run rectangles that were active in the previous tile row.
                foreach (Rectangle rect in active)
                {
                    int continuation = -1;
                    // A rectangle already at the height cap is emitted. A matching run in this row
                    // then starts a new rectangle below it.
                    if (rect.Height < maxTileRows)
                    {
                        for (int i = 0; i < runs.Count; i++)
                        {
                            // Only an exact X and width match continues a rectangle. A run that
                            // overlaps only partly becomes a new rectangle.
                            if (runs[i].X == rect.X && runs[i].Width == rect.Width)
                            {
                                continuation = i;
                                break;
                            }
                        }
                    }
                    if (continuation >= 0)
                    {
                        runs[continuation] = new Rectangle(rect.X, rect.Y, rect.Width, rect.Height + 1);
                    }
                    else
                    {
                        // Rectangles stay in tile units until here.
                        rects.Add(ToPixels(rect, width, height));
                    }
                }

                active = runs;
            }

            return rects;
        }

        private static Rectangle ToPixels(Rectangle tiles, int width, int height)
        {
            int x = tiles.X * TileSize;
            int y = tiles.Y * TileSize;
            // Clips to the frame, so a 1000-wide frame's last tile column maps to x 960, width 40.
            return new Rectangle(x, y, Math.Min(tiles.Width * TileSize, width - x),
                                       Math.Min(tiles.Height * TileSize, height - y));
        }
    }
}
