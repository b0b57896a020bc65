using System;
using MagicPixelEngine;
using Godot;
using System.Runtime.CompilerServices;

namespace MagicPixelEngine
{
    /// <summary>
    /// Base class for pixel actions.
    /// </summary>
    public abstract class BaseAction : IAction
    {
        /// <summary>
        /// Executes the action.
        /// </summary>
        /// <returns>Result of the action execution.</returns>
        public abstract ActionResult Execute();

        /// <summary>
        /// Unlinks a pixel from its source cell without releasing it from the pool.
        /// </summary>
        protected static void UnlinkFromSourceCell(MagicPixel pixelToUnlink, SlidingBuffer buffer, int fx, int fy)
        {
            // The value -1 means there is no source cell, for example a pixel that was just
            // created.
            if (fx == -1 || fy == -1) return;

            ref Cell sourceCell = ref buffer.At(fx, fy);
            if (sourceCell.Pixel == pixelToUnlink)
            {
                sourceCell.Pixel = pixelToUnlink.Child; // Update the head of the list in the source cell.
            }
            buffer.TrackPixelChange(fx, fy);
        }

        /// <summary>
        /// Detaches an entire movement group from its source cell.
        /// </summary>
        protected static void UnlinkMovementGroup(MagicPixel pixelInGroup, SlidingBuffer buffer, int fx, int fy)
        {
            // Removes the whole group from head to tail in one splice, so the group's own links
            // stay intact and it can be placed elsewhere as a unit.
            if (pixelInGroup == null || fx == -1 || fy == -1) return;

            // Find the actual head of the child list (e.g., Sand) and its tail (e.g., Lead).
            MagicPixel groupHead = pixelInGroup.GetMovementGroupHead();
            MagicPixel groupTail = groupHead.GetMovementGroupTail();

            // This is the pixel in the parent list (e.g., Sawdust) that this group is attached to.
            MagicPixel parentLink = groupHead.Parent;
            // This is the pixel that was below the group in the parent list.
            MagicPixel remainingParent = groupTail.Child;

            // Step 1: Splice the parent chain, removing the entire child group.
            if (parentLink != null)
            {
                // Links the pixel above the group directly to the pixel below it, closing the gap.
                parentLink.Child = remainingParent;
            }
            if (remainingParent != null)
            {
                remainingParent.Parent = parentLink;
            }

            // Step 2: Update the source cell if the group was at its head.
            ref Cell sourceCell = ref buffer.At(fx, fy);
            // When the group started at the top of the cell, the pixel below it becomes the new
            // head.
            if (sourceCell.Pixel == groupHead)
            {
                sourceCell.Pixel = remainingParent;
            }

            // Step 3: Sever all connections of the detached group's head and tail.
            groupHead.Parent = null;
            groupTail.Child = null;

            buffer.TrackPixelChange(fx, fy);
        }
    }

    /// <summary>
    /// Join action type: the moving pixel becomes a new parent of the target pixel.
    /// </summary>
    public class JoinAsParentAction : BaseAction
    {
        /// <summary>
        /// Moves the action pixel into the target cell directly above the target pixel.
        /// </summary>
        private readonly MagicPixel _actionPixel;
        private readonly MagicPixel _targetPixel;
        private readonly SlidingBuffer _buffer;
        private readonly int _tx;
        private readonly int _ty;
        private readonly int _fx; // Source X coordinate
        private readonly int _fy; // Source Y coordinate

        public JoinAsParentAction(MagicPixel actionPixel, MagicPixel targetPixel, SlidingBuffer buffer, int tx, int ty, int fx = -1, int fy = -1)
        {
            _actionPixel = actionPixel;
            _targetPixel = targetPixel;
            _buffer = buffer;
            _tx = tx;
            _ty = ty;
            _fx = fx;
            _fy = fy;
        }

        public override ActionResult Execute()
        {
            // The source cell head must be updated before Detach, because Detach clears the Child
            // link used here.
            UnlinkFromSourceCell(_actionPixel, _buffer, _fx, _fy);
            _actionPixel.Detach();

            ref Cell targetCell = ref _buffer.At(_tx, _ty);
            // Saved before AppendChain, which may change the target's links.
            MagicPixel targetOriginalParent = _targetPixel.Parent;

            MagicPixel.AppendChain(_actionPixel, _targetPixel);

            if (targetOriginalParent != null)
            {
                targetOriginalParent.Child = _actionPixel;
                _actionPixel.Parent = targetOriginalParent;
            }
            else
            {
                targetCell.Pixel = _actionPixel; // Update the cell state to focus on the new top of the chain.
            }

            // Expiry is scheduled again with the new coordinates so it is looked up in the cell
            // the pixel now occupies.
            if (_actionPixel.Data.Ttl > 0) // If the action pixel has a TTL, schedule its expiration at the new location.
            {
                LifetimeManager.Instance.ScheduleExpiration(_actionPixel, _tx, _ty);
            }
            
            _actionPixel.Data.CurrentPosition = new Vector2I(_tx, _ty);
            _buffer.TrackPixelChange(_tx, _ty);
            return ActionResult.Continue;
        }
    }

    /// <summary>
    /// Join action type: the moving pixel becomes a child of the target pixel.
    /// </summary>
    public class JoinAsChildAction : BaseAction
    {
        /// <summary>
        /// Moves the action pixel into the target cell below _insertionPoint, or makes it the only
        /// pixel when _insertionPoint is null.
        /// </summary>
        private readonly MagicPixel _actionPixel;
        private readonly MagicPixel _insertionPoint;
        private readonly SlidingBuffer _buffer;
        private readonly int _tx;
        private readonly int _ty;
        private readonly int _fx; // Source X coordinate
        private readonly int _fy; // Source Y coordinate

        public JoinAsChildAction(MagicPixel actionPixel, MagicPixel insertionPoint, SlidingBuffer buffer, int tx, int ty, int fx = -1, int fy = -1)
        {
            _actionPixel = actionPixel;
            _insertionPoint = insertionPoint;
            _buffer = buffer;
            _tx = tx;
            _ty = ty;
            _fx = fx;
            _fy = fy;
        }

        public override ActionResult Execute()
        {
            UnlinkFromSourceCell(_actionPixel, _buffer, _fx, _fy);
            _actionPixel.Detach();

            ref Cell targetCell = ref _buffer.At(_tx, _ty);

            if (_insertionPoint == null) // parent-less target / front (empty cell)
            {
                // With no insertion point the cell is assumed empty; any pixel already there would
                // be replaced as head without being relinked.
                targetCell.Pixel = _actionPixel;
            }
            else
            {
                MagicPixel.AppendChain(_insertionPoint, _actionPixel);
            }

            if (_actionPixel.Data.Ttl > 0) // If the action pixel has a TTL, schedule its expiration at the new location.
            {
                LifetimeManager.Instance.ScheduleExpiration(_actionPixel, _tx, _ty);
            }

            _actionPixel.Data.CurrentPosition = new Vector2I(_tx, _ty);
            _buffer.TrackPixelChange(_tx, _ty);
            return ActionResult.Continue;
        }
    }

    /// <summary>
    /// Action to swap the entries of two pixels in the grid.
    /// </summary>
    public class SwapAction : BaseAction
    {
        private readonly MagicPixel _pixelA;
        private readonly MagicPixel _pixelB;
        private readonly SlidingBuffer _buffer;
        private readonly int _fx;
        private readonly int _fy;
        private readonly int _tx;
        private readonly int _ty;

        public SwapAction(MagicPixel pixelA, MagicPixel pixelB, SlidingBuffer buffer, int fx, int fy, int tx, int ty)
        {
            _pixelA = pixelA;
            _pixelB = pixelB;
            _buffer = buffer;
            _fx = fx;
            _fy = fy;
            _tx = tx;
            _ty = ty;
        }

        /// <summary>
        /// Each pixel takes the other's exact place in its chain. A takes B's slot in the target
        /// cell and B takes A's slot in the source cell.
        /// </summary>
        public override ActionResult Execute()
        {
            ref Cell sourceCell = ref _buffer.At(_fx, _fy);
            ref Cell targetCell = ref _buffer.At(_tx, _ty);

            // 1. Capture the connections of the two pixels.
            MagicPixel pixelAOriginalParent = _pixelA.Parent;
            MagicPixel pixelAOriginalChild = _pixelA.Child;
            MagicPixel pixelBOriginalParent = _pixelB.Parent;
            MagicPixel pixelBOriginalChild = _pixelB.Child;

            // --- PIXELB (target pixel) MOVES TO PIXELA POSITION ---

            // 2. Set B's new connections.
            _pixelB.Parent = pixelAOriginalParent;
            _pixelB.Child = pixelAOriginalChild;

            // 3. Attach B in A's original position.
            if (pixelAOriginalParent != null)
            {
                pixelAOriginalParent.Child = _pixelB;
            }
            else
            {
                sourceCell.Pixel = _pixelB;
            }
            if (pixelAOriginalChild != null)
            {
                pixelAOriginalChild.Parent = _pixelB;
            }

            // --- PIXELA (action pixel) MOVES TO TARGET POSITION ---

            // 4. Set A's new connections.
            _pixelA.Parent = pixelBOriginalParent;
            _pixelA.Child = pixelBOriginalChild;

            // 5. Attach A in B's original position.
            if (pixelBOriginalParent != null)
            {
                pixelBOriginalParent.Child = _pixelA;
            }
            else
            {
                targetCell.Pixel = _pixelA;
            }
            if (pixelBOriginalChild != null)
            {
                pixelBOriginalChild.Parent = _pixelA;
            }

            // 6. Schedule TTL expiration for both pixels at their new cell positions if they have TTL.
            if (_pixelA.Data.Ttl > 0)
            {
                LifetimeManager.Instance.ScheduleExpiration(_pixelA, _tx, _ty);
            }

            if (_pixelB.Data.Ttl > 0)
            {
                LifetimeManager.Instance.ScheduleExpiration(_pixelB, _fx, _fy);
            }

            // 7. Update both pixels' internal state to their new physical coordinates.
            _pixelA.Data.CurrentPosition = new Vector2I(_tx, _ty);
            _pixelB.Data.CurrentPosition = new Vector2I(_fx, _fy);

            // 8. Tell buffer that both cells need to update.
            _buffer.TrackPixelChange(_fx, _fy);
            _buffer.TrackPixelChange(_tx, _ty);

            return ActionResult.Continue;
        }
    }

    /// <summary>
    /// Blend action type: the moving pixel replaces the target pixel with a new material
    /// according to a defined recipe in the BlendLUT.
    /// </summary>
    public class BlendAction : BaseAction
    {
        private readonly SlidingBuffer _buffer;
        private readonly int _tx;
        private readonly int _ty;
        private readonly int _fx; // Source X coordinate
        private readonly int _fy; // Source Y coordinate
        private readonly MagicPixel _actionPixel;
        private readonly MagicPixel _targetPixel;

        public BlendAction(MagicPixel actionPixel, MagicPixel targetPixel, SlidingBuffer buffer, int tx, int ty, int fx = -1, int fy = -1)
        {
            _actionPixel = actionPixel;
            _targetPixel = targetPixel;
            _buffer = buffer;
            _tx = tx;
            _ty = ty;
            _fx = fx;
            _fy = fy;
        }

        /// <summary>
        /// Replaces the target pixel with the blend result. The action pixel is detached whether or
        /// not a recipe exists.
        /// </summary>
        public override ActionResult Execute()
        {
            if ((_actionPixel == null) || (_targetPixel == null))
            {
                return ActionResult.Stop; // Target was already consumed or destroyed by a previous action in the same frame.
            }

            // This runs before the recipe lookup, so when no recipe is found the action pixel has
            // already left its source cell.
            UnlinkFromSourceCell(_actionPixel, _buffer, _fx, _fy);
            _actionPixel.Detach();

            ref Cell targetCell = ref _buffer.At(_tx, _ty);
            MagicPixel targetParent = _targetPixel.Parent;
            MagicPixel targetChild = _targetPixel.Child;

            MaterialType? blendType = BlendLUT.Resolve(_actionPixel.Data.Material, _targetPixel.Data.Material);

            if (blendType.HasValue)
            {
                // Blend confirmed, create a new resulting pixel, blended from both.
                MagicPixel result = MagicPixelFactory.Make(blendType.Value);
                // The result takes the target's exact place in its chain.
                result.Parent = targetParent;
                result.Child = targetChild;

                if (targetParent != null) { targetParent.Child = result; }
                else { targetCell.Pixel = result; }
                if (targetChild != null) { targetChild.Parent = result; }

                // Only the target's own links are cleared: Detach would rejoin its neighbours to
                // each other and cut the result out of the chain.
                _targetPixel.Parent = _targetPixel.Child = null;
                // Both pixels are used up by the blend and are released like destroyed ones.
                _actionPixel.Data.Flags |= (uint)PixelFlags.IsDestroyed;
                _targetPixel.Data.Flags |= (uint)PixelFlags.IsDestroyed;

                if (result.Data.Ttl > 0) // If the result pixel has a TTL, schedule its expiration at the target cell.
                {
                    LifetimeManager.Instance.ScheduleExpiration(result, _tx, _ty);
                }

                result.Data.CurrentPosition = new Vector2I(_tx, _ty);

                // Runs one frame later so the new pixel gets its first update without waiting for
                // an outside stimulus.
                Scheduler.Instance.ScheduleExecution(result, _tx, _ty, 1);
                _buffer.TrackPixelChange(_tx, _ty);

                return ActionResult.Consumed;
            }

            return ActionResult.Stop;   // The pair has no blend recipe, cease interaction operations.
        }
    }

    /// <summary>
    /// Mutation action: the pixel that triggered this action is transformed into a new material type
    /// while preserving its physical position and chain structure.
    /// </summary>
    public class MutateAction : BaseAction // Not provided to external use in ActionLUT; currently internal use only.
    {
        private readonly SlidingBuffer _buffer;
        private readonly int _x;
        private readonly int _y;
        private readonly MaterialType _newMaterial;
        private readonly MagicPixel _pixelToMutate;

        public MutateAction(MagicPixel pixelToMutate, SlidingBuffer buffer, int x, int y, MaterialType newMaterial)
        {
            _pixelToMutate = pixelToMutate;
            _buffer = buffer;
            _x = x;
            _y = y;
            _newMaterial = newMaterial;
        }

        /// <summary>
        /// Replaces the pixel with a new one of _newMaterial in the same chain slot and cell,
        /// copying frame, group, temperature and stacking order.
        /// </summary>
        public override ActionResult Execute()
        {
            // Only a pixel with no child is mutated, so in practice it is always the bottom of its
            // chain.
            if (_pixelToMutate == null || _pixelToMutate.Child != null)
            {
                // The pixel has been destroyed or altered by a previous action in the same frame.
                return ActionResult.Stop;
            }

            ref Cell cell = ref _buffer.At(_x, _y);

            // 1. Capture the physical pair of the pixel to be replaced.
            MagicPixel parent = _pixelToMutate.Parent;
            MagicPixel child = _pixelToMutate.Child;

            // 2. Create new physical unit (via factory)
            MagicPixel newPixel = MagicPixelFactory.Make(_newMaterial);

            // 3. Copy necessary state data from the old instance to the new one
            newPixel.Data.LastProcessedFrame = _pixelToMutate.Data.LastProcessedFrame;
            newPixel.Data.GroupId = _pixelToMutate.Data.GroupId;
            newPixel.Data.Temperature = _pixelToMutate.Data.Temperature; // Retain temperature to prevent thermal spikes.
            newPixel.Data.StackingOrder = _pixelToMutate.Data.StackingOrder;

            // 4. Capture the connections of the old pixel into the new pixel.
            newPixel.Parent = parent;
            newPixel.Child = child;

            // 5. Rewire the surrounding chain to point towards new pixel.
            if (parent != null)
            {
                parent.Child = newPixel;
            }
            else
            {
                cell.Pixel = newPixel;
            }

            if (child != null)
            {
                child.Parent = newPixel;
            }

            // 6. Dissolve pixel connections for the old pixel.
            _pixelToMutate.Parent = null;
            _pixelToMutate.Child = null;
            _pixelToMutate.Data.Flags |= (uint)PixelFlags.IsDestroyed;

            // 7. Schedule TTL expiration for the new pixel at its new cell position if it has TTL.
            if (newPixel.Data.Ttl > 0)
            {
                LifetimeManager.Instance.ScheduleExpiration(newPixel, _x, _y);
            }

            // 8. Update the new pixel's internal state to its new physical coordinates.
            newPixel.Data.CurrentPosition = new Vector2I(_x, _y);

            // 9. Schedule new pixel execution for the next frame. Without it, new pixel will not get Step(), UpdatePixelState()... 
            // and will remain dormant (immobile) until some external stimulus arrives.
            Scheduler.Instance.ScheduleExecution(newPixel, _x, _y, 1u);

            // 10. Tell buffer that the cell needs to update.
            _buffer.TrackPixelChange(_x, _y);

            return ActionResult.Consumed;
        }
    }

    /// <summary>
    /// Destruction action: the pixel that triggered this action is removed from the simulation.
    /// </summary>
    public class DestroyAction : BaseAction
    {
        private readonly SlidingBuffer _buffer;
        private readonly int _x;
        private readonly int _y;
        private readonly MagicPixel _pixelToDestroy;

        public DestroyAction(SlidingBuffer buffer, int x, int y, MagicPixel pixelToDestroy)
        {
            _buffer = buffer;
            _x = x;
            _y = y;
            _pixelToDestroy = pixelToDestroy;
        }

        /// <summary>
        /// Frees the cell now but postpones returning the pixel to the pool until the frame ends.
        /// </summary>
        public override ActionResult Execute()
        {
            // 1. We must physically unlink the pixel from the cell so other threads
            // see the path is clear, before releasing it back to the pool.
            UnlinkFromSourceCell(_pixelToDestroy, _buffer, _x, _y);

            // 2. Now handle it
            _pixelToDestroy.Detach();

            // Given the pixel flag for IsDestroyed, the StepPhase will release it back to the pool safely at the end of the frame,
            // while the rest of the simulation can continue using it since it's still alive in memory until the end of the frame.
            _pixelToDestroy.Data.Flags |= (uint)PixelFlags.IsDestroyed;

            return ActionResult.Consumed;
        }
    }
}
