using Godot;
using System.Runtime.CompilerServices;

namespace MagicPixelEngine;

/// <summary>
/// Shared step-by-step falling logic used by both straight-down Step() and diagonal movement.
/// Consolidates the common "for each step: move → OnContact → check Continue/Stop/Consumed → break" pattern.
/// </summary>
public static class MovementLogic
{
    /// <summary>
    /// Direction vectors for all 8 orientations.
    /// Moves are applied in this order: vertical component first, then horizontal.
    /// </summary>
    public enum Orientation
    {
        Down, Up, Right, Left,
        DownRight, DownLeft, UpRight, UpLeft
    }

    /// <summary>
    /// Indexed by Orientation, so these arrays must follow the enum order; positive DY points down.
    /// </summary>
    private static readonly int[] DX = { 0, 0, 1, -1, 1, -1, 1, -1 };
    private static readonly int[] DY = { 1, -1, 0, 0, 1, 1, -1, -1 };

    // Increment constants for the Wet and Burnt resistance decay system.
    private const int WETTING_INCREMENT = 16;
    private const int BURNING_INCREMENT = 8;

    /// <summary>
    /// Executes up to <paramref name="step"/> tile moves in the given direction.
    ///
    /// Per step:
    ///   1. Bounds check — stops immediately if any coordinate is out of the simulation area.
    ///   2. ProbeForAction — finds the action for the target cell in PASSES 1–3 of
    ///      PixelMover.LOOKUP_TABLE (SPECIAL matchups first, treating target as STATIC
    ///      so that Squeeze also fires when the target is empty). Returns null for
    ///      ActionType.None (Empty + Static) and for a target pixel declared SOLID static
    ///      (pixel.Data.IsStatic && MatCat==Solid, e.g. terrain or the player body) — both
    ///      mean "no action possible, stop here".
    ///   3. Execute — result Stop ends the move; any other result marks hasActed.
    ///   4. Position update — if the action fired, the chain moves to the next step.
    ///   5. OnContact — pixels can override the result:
    ///        Stop / Consumed → end move.
    ///        Continue + SwapAction → 10% chance to end move (pixel cools off mid-fall).
    ///
    /// Stops naturally when the target bucket is SOLID and pixel is not also SOLID
    /// (all pixel-vs-Solid entries are ActionType.None in the table).
    /// The pixel defines its own behavior when it hits terrain via OnContact (e.g. Flame/Blood).
    ///
    /// Returns true if any action was executed (at least one tile moved or reacted).
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool MoveStep(
        MagicPixel pixel,
        SlidingBuffer buffer,
        int step,
        Orientation dir,
        int x,
        int y)
    {
        int dx = DX[(int)dir];
        int dy = DY[(int)dir];

        int curX = x;
        int curY = y;
        bool hasActed = false;

        for (int i = 0; i < step; i++)
        {
            int nextX = curX + dx;
            int nextY = curY + dy;

            // The uint cast folds the negative check into one comparison: -1 becomes a huge value
            // and fails.
            if ((uint)nextX >= Globals.SimulationWidth || (uint)nextY >= Globals.SimulationHeight)
                break;

            // Probe first so Squeeze can fire when the target cell is empty.
            // ActionType.None is returned when the target pixel is declared SOLID static
            // (pixel.Data.IsStatic && MatCat==Solid) — prevents falling actions, mirrors
            // the guard in FindSlidingSurface, and pixel's OnContact handles the reaction.
            IAction action = PixelMover.ProbeForAction(pixel, buffer, curX, curY, nextX, nextY);

            // null = no action possible: ActionType.None, OOB, or target is non-current-frame content.
            if (action == null)
                break;

            ActionResult result = action.Execute();

            if (result == ActionResult.Stop)
                break;

            // Set before the Consumed check, so a consumed action still counts as having acted.
            hasActed = true;

            // Moves the pixel to the next cell only if the action WAS a positional move — Swap, Blend, JoinAsParent, or JoinAsChild.
            // Destroy, Mutate, and any action that does not change the cell's position will bypass the update.
            if (result == ActionResult.Consumed)
                break;

            // Position advances only after a non-consumed action, so OnContact sees the cell the
            // pixel now occupies.
            curX = nextX;
            curY = nextY;

            // Check if the pixel has any effect from colliding with the new host and its pixel/s
            InteractionResult interaction = pixel.ContactInteraction?.OnContact(pixel, buffer, curX, curY) ?? InteractionResult.Continue;
            // A swap has a 10% chance to end the move, which varies how far pixels fall through
            // swappable content.
            if (interaction == InteractionResult.Consumed ||
                interaction == InteractionResult.Stop ||
                (action is SwapAction && GD.Randf() < 0.1f))
                break;
        }

        return hasActed;
    }

}
