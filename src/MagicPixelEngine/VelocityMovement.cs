using Godot;
using System;
using System.Runtime.CompilerServices;

namespace MagicPixelEngine;

/// <summary>
/// Moves a pixel along its integer Velocity, one cell per line step, and zeroes the velocity
/// whenever the path is blocked.
/// </summary>
public static class VelocityMovement
{
    // Shared threshold: GD.Randf() < 0.1 — chance that a swap ends the velocity move.
    private const float SWAP_BREAK_PROB = 0.1f;

    /// <summary>
    /// Moves a pixel along its Velocity vector using Bresenham rasterization.
    ///
    /// For each intermediate cell along the path:
    ///   1. If moving upward, checks the cell directly above; the top edge or a blocked
    ///      cell there → full arrest.
    ///   2. Probes for an action (PASSES 1–3 of LOOKUP_TABLE). OOB or none found → full arrest.
    ///   3. Executes the action. Stop → full arrest.
    ///   4. Calls OnContact. Stop or Consumed → full arrest. SwapAction with 10% chance → arrest.
    ///   5. Updates position and continues.
    ///
    /// Coordinates are clamped to simulation bounds before rasterization.
    /// Returns true if the pixel displaced from its original position.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool MoveWithVelocity(MagicPixel pixel, SlidingBuffer buffer, int x, int y)
    {
        var data = pixel.Data;
        int vx = data.Velocity.X;
        int vy = data.Velocity.Y;

        if (vx == 0 && vy == 0)
        {
            // With zero velocity the stored position is still refreshed to the current cell.
            data.CurrentPosition = new Vector2I(x, y);
            pixel.Data = data;
            return false;
        }

        // Clamping the endpoint keeps the line inside the grid; a velocity pointing past an edge
        // stops at the border cell.
        int endX = Math.Clamp(x + vx, 0, Globals.SimulationWidth - 1);
        int endY = Math.Clamp(y + vy, 0, Globals.SimulationHeight - 1);

        bool moved   = false;
        int curX     = x;
        int curY     = y;

        // A probe with no execution, used only to test whether a move is possible.
        bool CanMoveTo(int fromX, int fromY, int toX, int toY)
        {
            if ((uint)toX >= Globals.SimulationWidth || (uint)toY >= Globals.SimulationHeight)
                return false;

            return PixelMover.ProbeForAction(pixel, buffer, fromX, fromY, toX, toY) != null;
        }

        // Returning false ends the traversal; every false path also zeroes velocity so the pixel
        // stays arrested.
        Func<int, int, bool> stepper = (nx, ny) =>
        {
            // 1. Upward blocking pre-check: if moving up and the top edge is reached or the cell above is blocked, arrest immediately.
            if (vy < 0 && (curY == 0 || !CanMoveTo(curX, curY, curX, curY - 1)))
            {
                data.Velocity = Vector2I.Zero;
                return false;
            }

            // 2. The target must be inside the simulation and offer an action.
            if (!CanMoveTo(curX, curY, nx, ny))
            {
                data.Velocity = Vector2I.Zero;
                return false;
            }

            // 3. Re-query to get the final valid destination action for this tick.
            //    Execute it. Stop arrests.
            IAction action = PixelMover.ProbeForAction(pixel, buffer, curX, curY, nx, ny);
            if (action == null)
            {
                data.Velocity = Vector2I.Zero;
                return false;
            }

            ActionResult result = action.Execute();
            if (result == ActionResult.Stop)
            {
                data.Velocity = Vector2I.Zero;
                return false;
            }

            moved = true;
            curX  = nx;
            curY  = ny;
           
            // 4. Contact interaction check
            InteractionResult contact = pixel.ContactInteraction?.OnContact(pixel, buffer, curX, curY) ?? InteractionResult.Continue;
            if (contact == InteractionResult.Consumed || contact == InteractionResult.Stop ||
                (action is SwapAction && GD.Randf() < SWAP_BREAK_PROB))
            {
                data.Velocity = Vector2I.Zero;
                return false;
            }

            // Checked after OnContact so the pixel still reacts at the cell it reached before
            // stopping.
            if (result == ActionResult.Consumed)
            {
                data.Velocity = Vector2I.Zero;
                return false;
            }

            return true;
        };

        TraverseLineExclusive(x, y, endX, endY, stepper);

        // Commit final position to prevent stale coordinates
        data.CurrentPosition = new Vector2I(moved ? curX : x, moved ? curY : y);
        pixel.Data           = data;

        return moved;
    }

    // ─── Bresenham traversal helper ───────────────────────────────────────────

    private static void TraverseLineExclusive(int x0, int y0, int x1, int y1, Func<int, int, bool> stepper)
    {
        // Example: (0,0) to (3,1) gives dx 3, dy 1, err 2, and three single-axis steps.
        int dx = Math.Abs(x1 - x0), dy = Math.Abs(y1 - y0);
        int sx = x0 < x1 ? 1 : -1, sy = y0 < y1 ? 1 : -1;
        int err = dx - dy;
        int currX = x0, currY = y0;

        while (true)
        {
            // The start cell is never passed to stepper, and a zero-length line makes no calls.
            if (currX == x1 && currY == y1) break;

            int e2 = 2 * err, nextX = currX, nextY = currY;
            bool gtNegDy = e2 > -dy, ltDx = e2 < dx;

            if (gtNegDy && ltDx)
            {
                // When both axes are due, one is picked at random so each step moves a single
                // axis, never diagonally.
                if (GD.Randf() < 0.5f) nextX += sx; else nextY += sy;
            }
            else if (gtNegDy) nextX += sx;
            else if (ltDx) nextY += sy;

            if (nextX != currX) err -= dy;
            if (nextY != currY) err += dx;

            // Each stepper call moves exactly one cell horizontally or vertically from the last
            // accepted cell.
            if (!stepper(nextX, nextY)) break;
            currX = nextX; currY = nextY;
        }
    }
}
