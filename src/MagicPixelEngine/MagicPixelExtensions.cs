using System.Runtime.CompilerServices;

namespace MagicPixelEngine;

/// <summary>
/// Extension methods for MagicPixel class
/// </summary>
public static class MagicPixelExtensions
{
    /// <summary>
    /// Checks if the pixel has a specific flag
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool HasFlag(this MagicPixel pixel, PixelFlags flag)
    {
        // True only when all bits of flag are set; the cast assumes the flags in use fit in the
        // low 16 bits of the stored ushort.
        return (pixel.Data.Flags & (ushort)flag) == (ushort)flag;
    }
}
