using System;
using Godot;
using MagicPixelEngine;
using static MagicPixelEngine.MovementLogic; // Import static nested class

namespace MagicPixelEngine
{
    /// <summary>
    /// Falling-sand movement: throw first, then fall straight down, then slide diagonally, then
    /// tumble sideways, and settle only when every one of these fails.
    /// </summary>
    public class SolidBehavior : IActionBehavior, IPixelBehavior
    {
        private const int SUBMERGED_FACTOR = 1;

        /// <summary>
        /// Returns true when the pixel moved this action and false when it stayed in place.
        /// </summary>
        public bool ExecuteAction(MagicPixel pixel, SlidingBuffer buffer, int x, int y)
        {
            // Handle throwing logic first. If this action is taken, the pixel was thrown.
            if (pixel.Data.Velocity.X != 0 || pixel.Data.Velocity.Y != 0)
            {
                // Velocity movement takes over completely, so the gravity steps below are skipped
                // for this action.
                VelocityMovement.MoveWithVelocity(pixel, buffer, x, y);
                return true;
            }

            // Normal falling logic
            int moveDistance = pixel.Data.StateParam;
            // Read before any move, because TryMoveAndSetFlag rewrites this flag once a move
            // succeeds.
            bool wasHorizontal = (pixel.Data.Flags & (uint)PixelFlags.LastMoveHorizontal) != 0;

            // 1. If the pixel falls vertically.       
            int verticalDistance = moveDistance + GD.RandRange(0, 1); // Increase fall distance by random 0-1
            // The straight fall passes wasHorizontal false, so a successful drop clears the flag
            // and a later tumble is allowed again.
            if (TryMoveAndSetFlag(pixel, buffer, verticalDistance, Orientation.Down, x, y, wasHorizontal: false))
            {
                return true;
            }

            // 2. If blocked vertically but can move diagonally, select Left or Right randomly to prevent pileups.
            if (GD.Randf() < 0.5f)
            {
                if (TryMoveAndSetFlag(pixel, buffer, moveDistance, Orientation.DownRight, x, y, wasHorizontal: false)) return true;
                if (TryMoveAndSetFlag(pixel, buffer, moveDistance, Orientation.DownLeft, x, y, wasHorizontal: false)) return true;
            }
            else
            {
                if (TryMoveAndSetFlag(pixel, buffer, moveDistance, Orientation.DownLeft, x, y, wasHorizontal: false)) return true;
                if (TryMoveAndSetFlag(pixel, buffer, moveDistance, Orientation.DownRight, x, y, wasHorizontal: false)) return true;
            }

            // 3. If it's sticky and the last movement was horizontal, it cannot tumble.
            if (wasHorizontal)
            {
                // After one horizontal tumble the pixel may not tumble again until it falls or
                // settles, which keeps it from sliding sideways forever.
                return false;
            }

            // 4. Tumble horizontally (slower).
            int horizontalDistance = Math.Max(1, 4 - moveDistance);
            if (GD.Randf() < 0.5f)
            {
                if (TryMoveAndSetFlag(pixel, buffer, horizontalDistance, Orientation.Right, x, y, wasHorizontal: true)) return true;
                if (TryMoveAndSetFlag(pixel, buffer, horizontalDistance, Orientation.Left, x, y, wasHorizontal: true)) return true;
            }
            else
            {
                if (TryMoveAndSetFlag(pixel, buffer, horizontalDistance, Orientation.Left, x, y, wasHorizontal: true)) return true;
                if (TryMoveAndSetFlag(pixel, buffer, horizontalDistance, Orientation.Right, x, y, wasHorizontal: true)) return true;
            }

            // 5. Settle: Could not move. Clear flag and wait to be stimulated again.
            pixel.Data.Flags &= ~(uint)PixelFlags.LastMoveHorizontal;
            // A false return leaves the pixel idle until something else schedules it again.
            return false;
        }

        /// <summary>
        /// The delay comes from StateParam, is multiplied by 5 when the pixel is buried in a solid,
        /// and is never below 1.
        /// </summary>
        public uint GetActionDelay(MagicPixel pixel, SlidingBuffer buffer, int x, int y)
        {
            uint delay = pixel.Data.StateParam;

            // Calculate delay based on immersion state
            if (PixelWorldQueries.IsImmersedInSolid(buffer, x, y))
            {
                delay *= 5; // Slow down in dense solids
            }
            if (PixelWorldQueries.IsImmersedInLiquid(buffer, x, y))
            {
                // Liquids do not change the delay.
            }

            // The floor of 1 stops a StateParam of 0 from scheduling the pixel again in the same
            // frame.
            return Math.Max(1, delay);
        }

        /// <summary>
        /// Sets LastMoveHorizontal only when the move succeeds; a failed move leaves the flag
        /// as it was.
        /// </summary>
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
