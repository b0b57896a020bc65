using System;
using MagicPixelEngine;
using static MagicPixelEngine.MovementLogic;

namespace MagicPixelEngine
{
    /// <summary>
    /// Passive material with no movement of its own. It changes only when an interaction converts
    /// it into another behavior.
    /// </summary>
    public class StaticBehavior : IActionBehavior, IPixelBehavior
    {
        private const int SUBMERGED_FACTOR = 1;

        public bool ExecuteAction(MagicPixel pixel, SlidingBuffer buffer, int x, int y)
        {
            // StaticBehavior is passive and does not handle any actions.
            // Actions are handled by interactions that convert StaticBehavior into other types of behaviors.
            return false;
        }

        /// <summary>
        /// Same delay rule as SolidBehavior: StateParam, times 5 when buried in a solid, minimum 1.
        /// </summary>
        public uint GetActionDelay(MagicPixel pixel, SlidingBuffer buffer, int x, int y)
        {
            uint delay = pixel.Data.StateParam;

            if (PixelWorldQueries.IsImmersedInSolid(buffer, x, y))
            {
                delay *= 5; // Slow down in dense solids
            }
            if (PixelWorldQueries.IsImmersedInLiquid(buffer, x, y))
            {
                // Liquids do not change the delay.
            }

            // The minimum of 1 stops a StateParam of 0 from producing a zero delay.
            return Math.Max(1, delay);
        }

        private bool TryMoveAndSetFlag(MagicPixel pixel, SlidingBuffer buffer, int cost, Orientation dir, int x, int y, bool wasHorizontal)
        {
            if (MovementLogic.MoveStep(pixel, buffer, cost, dir, x, y))
            {
                // If the move was successful, set or clear the flag based on the direction of movement.
                if (wasHorizontal)
                {
                    pixel.Data.Flags |= (uint)PixelFlags.LastMoveHorizontal;
                }
                else
                {
                    pixel.Data.Flags &= ~(uint)PixelFlags.LastMoveHorizontal;
                }
                return true;
            }
            return false;
        }
    }
}
