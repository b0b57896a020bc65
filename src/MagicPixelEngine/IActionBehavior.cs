/*
 * Extends IPixelBehavior with two members that take the pixel, the buffer and the cell
 * coordinates: one returns a uint delay, the other a bool.
 */
using System.Diagnostics.CodeAnalysis;

namespace MagicPixelEngine
{
    public interface IActionBehavior : IPixelBehavior
    {
        uint GetActionDelay(MagicPixel pixel, SlidingBuffer buffer, int x, int y);
        bool ExecuteAction(MagicPixel pixel, SlidingBuffer buffer, int x, int y);
    }
}
