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
        // True only when all bits of flag are set; the uint cast keeps the flags from bit 16 up.
        return (pixel.Data.Flags & (uint)flag) == (uint)flag;
    }
}
