using System.Runtime.CompilerServices;

namespace MagicPixelEngine
{
    /// <summary>
    /// Grid unit. Maintains head pointer for pixel chain and empty state.
    /// Thread-safety structure based on the Red-Black Grid model.
    /// </summary>
    public struct Cell
    {
        public MagicPixel Pixel;
        public bool Dirty; // Flag to mark the cell as dirty to prevent unnecessary processing.
        /// <summary>
        /// A cell is empty exactly when it has no head pixel.
        /// </summary>
        public readonly bool IsEmpty => Pixel is null;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public MaterialType GetMaterial() => Pixel?.Data.Material ?? MaterialType.EMPTY;
    }
}
