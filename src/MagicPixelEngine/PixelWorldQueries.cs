/*
 * Tests whether a cell is surrounded by pixels of one phase on its lower and side neighbours. All
 * three queries check the same five offsets: below, both lower diagonals, left and right. Cells
 * above are never checked, and only the head pixel of each cell's chain is inspected.
 */
using System.Runtime.CompilerServices;

namespace MagicPixelEngine;

public static class PixelWorldQueries
{
    public static bool IsImmersedInLiquid(SlidingBuffer buf, int x, int y)
    {
        (int dx, int dy)[] offsets = { (0, 1), (-1, 1), (1, 1), (-1, 0), (1, 0) };
        // An empty neighbour, or a head pixel without the flag, returns false at once; for
        // example, liquid below but air to the left gives false.
        foreach (var (dx, dy) in offsets)
        {
            ref Cell cell = ref buf.At(x + dx, y + dy);
            if (cell.Pixel is not MagicPixel p || (p.Data.Flags & (ushort)PixelFlags.IsLiquid) == 0)
                return false;
        }
        return true;
    }

    public static bool IsImmersedInGas(SlidingBuffer buf, int x, int y)
    {
        (int dx, int dy)[] offsets = { (0, 1), (-1, 1), (1, 1), (-1, 0), (1, 0) };
        foreach (var (dx, dy) in offsets)
        {
            ref Cell cell = ref buf.At(x + dx, y + dy);
            if (cell.Pixel is not MagicPixel p || (p.Data.Flags & (ushort)PixelFlags.IsGas) == 0)
                return false;
        }
        return true;
    }
    /// <summary>
    /// Applies the same five-neighbour test as the liquid and gas queries, keyed on IsSolid.
    /// </summary>
    public static bool IsImmersedInSolid(SlidingBuffer buf, int x, int y)
    {
        (int dx, int dy)[] offsets =
        {
            (0, 1),
            (-1, 1), (1, 1),
            (-1, 0), (1, 0)
        };

        foreach (var (dx, dy) in offsets)
        {
            ref Cell cell = ref buf.At(x + dx, y + dy);

            if (cell.Pixel is not MagicPixel p || (p.Data.Flags & (ushort)PixelFlags.IsSolid) == 0)
                return false;
        }
        return true;
    }
}
