namespace MagicPixelEngine;

/// <summary>
/// Finds the action that moves a pixel from its cell into a neighbouring cell.
/// </summary>
public static class PixelMover
{
    /// <summary>
    /// Returns the action for moving <paramref name="pixel"/> from (fromX, fromY) into
    /// (toX, toY) without executing it, or null when no move is possible: the target is out of
    /// the simulation, its head pixel is a static solid (terrain, a body), or ActionLUT gives
    /// None for the pixel against a pixel of its chain. An empty target cell takes the pixel as
    /// its head.
    /// </summary>
    public static IAction ProbeForAction(MagicPixel pixel, SlidingBuffer buffer, int fromX, int fromY, int toX, int toY)
    {
        if ((uint)toX >= Globals.SimulationWidth || (uint)toY >= Globals.SimulationHeight)
            return null;

        // The head of the target chain is the pixel the moving pixel meets first.
        MagicPixel target = buffer.At(toX, toY).Pixel;
        if (target == null)
            return new JoinAsChildAction(pixel, null, buffer, toX, toY, fromX, fromY);

        if (target.HasFlag(PixelFlags.IsStatic | PixelFlags.IsSolid))
            return null;

        // The head picks the action, but a pixel further down that the moving pixel has no action
        // with blocks the cell too: joined below it, a pixel of its own material would be destroyed
        // as a redundant child (MagicPixel.UpdatePixelState), e.g. sand falling into wet sand.
        for (MagicPixel below = target.Child; below != null; below = below.Child)
        {
            if (ActionLUT.Resolve(pixel, below) == ActionType.None)
                return null;
        }

        return ActionLUT.Resolve(pixel, target) switch
        {
            ActionType.Swap => new SwapAction(pixel, target, buffer, fromX, fromY, toX, toY),
            ActionType.Blend => new BlendAction(pixel, target, buffer, toX, toY, fromX, fromY),
            ActionType.JoinAsParent => new JoinAsParentAction(pixel, target, buffer, toX, toY, fromX, fromY),
            ActionType.JoinAsChild => new JoinAsChildAction(pixel, target, buffer, toX, toY, fromX, fromY),
            _ => null
        };
    }
}
