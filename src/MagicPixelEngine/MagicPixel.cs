using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Godot;

namespace MagicPixelEngine;

/// <summary>
/// Linked-list based pixel unit. 
/// Supports complex structures like enemies or directional fire spread.
/// </summary>
public class MagicPixel
{
    // --- Top Fields: Reactive state & Logic ---
    public List<IPixelBehavior> Behaviors { get; set; } = [];

    /// <summary>
    /// Defines what to do if this pixel (the actor) hits another pixel (the target).
    /// If null, the interaction is ignored.
    /// </summary>
    public IPixelInteraction ContactInteraction { get; set; }

    public MagicData Data;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public virtual void UpdatePixelState(SlidingBuffer buffer, int x, int y, uint frame)
    {
        // Stamped first, so even a pixel destroyed below counts as processed this frame.
        Data.LastProcessedFrame = frame;
        // Core Health Check: Destroy if health is depleted
        if (Data.Health <= 0)
        {
            new DestroyAction(buffer, x, y, this).Execute();
            return;
        }

        // Cleanup: Destroy redundant derived structures (stacking identical materials)
        if (Child != null && Child.Data.Material == Data.Material)
        {
            new DestroyAction(buffer, x, y, Child).Execute();
        }

        // Execute all continuous behaviors
        foreach (var behavior in Behaviors)
        {
            if (behavior is IContinuousBehavior continuous)
            {
                continuous.ExecuteContinuous(this, buffer, x, y);
            }
        }

        // Determine execution delay for this frame based on active action behaviors
        uint actionsDelay = 1;
        bool needsDirty = false;

        // Execute all action behaviors and keep the largest delay among them, with a min of 1
        foreach (var behavior in Behaviors)
        {
            if (behavior is IActionBehavior actionBehavior)
            {
                needsDirty |= actionBehavior.ExecuteAction(this, buffer, x, y);
                var delay = actionBehavior.GetActionDelay(this, buffer, x, y);
                if (delay > actionsDelay) actionsDelay = delay;
            }
        }

        // If event-driven action performed physical change, ensure re-check exactly at necessary frame
        if (needsDirty) 
        {
            buffer.At(x, y).Dirty = true;
            Scheduler.Instance.ScheduleExecution(this, Data.CurrentPosition.X, Data.CurrentPosition.Y, actionsDelay);
        }
    }

    // --- Derived state tracked by the top pixel ---

    /// <summary>Last pixel in the chain (where to append new children).</summary>
    public MagicPixel Tail
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get { var n = this; while (n.Child != null) n = n.Child; return n; }
    }

    /// <summary>First pixel in the chain - the one stored in the buffer.</summary>
    public MagicPixel Head
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get { var n = this; while (n.Parent != null) n = n.Parent; return n; }
    }

    // --- Relational nodes (Linked List) ---
    public MagicPixel Child;
    public MagicPixel Parent;

    // --- Chain operations ---

    /// <summary>Append chain immediately after the last element of the current chain.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void AppendChain(MagicPixel head, MagicPixel chain)
    {
        // Appending to head.Tail keeps any existing children; chain must not already have a
        // parent.
        var tail   = head.Tail;
        tail.Child = chain;
        chain.Parent = tail;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Detach()
    {
        // Disconnect myself from the neighbor's links
        MagicPixel p = Parent;
        if (p != null)
            p.Child = Child;

        MagicPixel c = Child;
        if (c != null)
            c.Parent = Parent;

        // Disconnect completely
        Parent = Child = null;
    }

    /// <summary>
    /// The head of the contiguous movement group containing this pixel.
    /// Use this when you need the authority pixel for buffer placement
    /// or velocity decisions.
    /// </summary>
    public MagicPixel GetMovementGroupHead()
    {
        var node = this;
        // The walk climbs only while the parent carries MoveWithChildren, so the group stops at
        // the first parent without it.
        while (node.Parent != null &&
               node.Parent.HasFlag(PixelFlags.MoveWithChildren))
            node = node.Parent;
        return node;
    }

    /// <summary>
    /// The tail of the contiguous movement group containing this pixel.
    /// Use this for Margolus block scans and fragmentation checks.
    /// </summary>
    public MagicPixel GetMovementGroupTail()
    {
        var node = this;
        // The walk continues only while each child carries MoveWithParent.
        while (node.Child != null &&
               node.Child.HasFlag(PixelFlags.MoveWithParent))
            node = node.Child;
        return node;
    }
}
