/*
 * Extends IPixelBehavior with one void method that takes the pixel, the buffer and the cell
 * coordinates.
 */
namespace MagicPixelEngine
{
    public interface IContinuousBehavior : IPixelBehavior
    {
        void ExecuteContinuous(MagicPixel pixel, SlidingBuffer buffer, int x, int y);
    }
}
