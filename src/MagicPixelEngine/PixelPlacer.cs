using Godot;

namespace MagicPixelEngine;

/// <summary>
/// Puts a new or detached pixel into a cell of the simulation.
/// </summary>
public static class PixelPlacer
{
    /// <summary>
    /// Places the pixel (with any chain still linked below it) into cell (x, y): as the cell's
    /// head when the cell is empty, else into the cell's chain by the action the material tables
    /// give, and schedules it for the next frame. Returns false, leaving the pixel unplaced, when
    /// no action is possible there.
    /// </summary>
    public static bool TryPlace(MagicPixel pixel, SlidingBuffer buffer, int x, int y)
    {
        IAction action = ProbeForAction(pixel, buffer, x, y);
        if (action == null)
            return false;

        // The actions move the pixel alone, so the rest of a detached chain is linked back below
        // it afterwards.
        MagicPixel rest = pixel.Child;
        ActionResult result = action.Execute();
        if (result == ActionResult.Stop)
            return false;

        // Scheduled for the next frame, as BlendAction and MutateAction schedule the pixels they
        // make: a flame, smoke, new fire or rain drop placed here would otherwise stay dormant.
        Scheduler.Instance.ScheduleExecution(pixel, x, y, 1);

        if (rest != null && result == ActionResult.Continue)
        {
            MagicPixel below = pixel.Child;
            MagicPixel restTail = rest.Tail;
            pixel.Child = rest;
            rest.Parent = pixel;
            restTail.Child = below;
            if (below != null) below.Parent = restTail;

            for (MagicPixel p = rest; p != below; p = p.Child)
            {
                p.Data.CurrentPosition = new Vector2I(x, y);
                if (p.Data.Ttl > 0) LifetimeManager.Instance.ScheduleExpiration(p, x, y);
            }
        }
        return true;
    }

    /// <summary>
    /// The action that placing the pixel at (x, y) would take, without executing it; null when
    /// (x, y) is outside the simulation or nothing can take the pixel there.
    /// </summary>
    public static IAction ProbeForAction(MagicPixel pixel, SlidingBuffer buffer, int x, int y)
    {
        if (!SimulationManager.InBounds(x, y))
            return null;

        // With no source cell (-1, -1) there is no place to swap the target pixel into.
        IAction action = PixelMover.ProbeForAction(pixel, buffer, -1, -1, x, y);
        return action is SwapAction ? null : action;
    }
}
