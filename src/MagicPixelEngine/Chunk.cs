using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Godot; // Included to define the Vector2I class member

namespace MagicPixelEngine
{
    /// <summary>
    /// Mantıksal (desimasyon) ızgara bölge yapısı
    /// Aktif yoğunluk takibi ve O(M) hücre tarama için dirty-rect bilgisi tutar.
    /// </summary>
    public sealed class Chunk
    {
        private readonly SlidingBuffer _buffer;

        public Vector2I ChunkCoords { get; }

        // Ham yerel chunk koordinatları, bufferı çözmeden karşılaştırmalarda kullanıyoruz
        private readonly int _minX, _minY, _maxX, _maxY;

        // Two virtual points: dirty (upper left) and dirty (lower right)
        private int _dirtyMinX, _dirtyMinY, _dirtyMaxX, _dirtyMaxY;

        // Stores the last frame in which this chunk was processed for simulation.
        public uint LastFrameProcessed { get; private set; } = 0;

        // Pre-scan pixel addresses not visited in this frame and store for use, to avoid re-filtering.
        // Fixed allocation to avoid repeated allocations and reduce GC pressure.
        private readonly List<Vector2I> _active = new(256);

        /// <summary>
        /// Each chunk covers a fixed 16x16 area; for example, chunk (2,3) spans x 32..47 and y
        /// 48..63.
        /// </summary>
        public Chunk(SlidingBuffer buffer, int chunkIndexX, int chunkIndexY)
        {
            _buffer = buffer;
            ChunkCoords = new Vector2I(chunkIndexX, chunkIndexY);
            _minX = chunkIndexX * Globals.ChunkSize;
            _minY = chunkIndexY * Globals.ChunkSize;
            _maxX = _minX + Globals.ChunkSize - 1;
            _maxY = _minY + Globals.ChunkSize - 1;
            ResetDirtyRect();
        }

        #region Dirty Rect Methods

        /// <summary>
        /// "Reset before update": Initialized before calculating dirty bounds inside the Step phase.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void ResetDirtyRect()
        {
            // Erase upper limits to their minimum edge values and create an inverse bounding box.           
            _dirtyMinX = _maxX;
            _dirtyMinY = _maxY;
            _dirtyMaxX = _minX;
            _dirtyMaxY = _minY;
        }

        /// <summary>
        /// Extends the boundary box to include the cell just coordinated.
        /// Optimized from 4 conditional checks to Min/Max calculations for better performance.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void UpdateDirtyRect(int x, int y)
        {
            _dirtyMinX = System.Math.Min(_dirtyMinX, x);
            _dirtyMinY = System.Math.Min(_dirtyMinY, y);
            _dirtyMaxX = System.Math.Max(_dirtyMaxX, x);
            _dirtyMaxY = System.Math.Max(_dirtyMaxY, y);
        }

        /// <summary>
        /// The one-cell margin lets neighbours of a changed cell react. It can reach outside the
        /// chunk, which is why Step checks InBounds.
        /// </summary>
        public void GetDirtyBounds(out int startX, out int startY, out int endX, out int endY)
        {
            // Offset the cluster one pixel outward to prevent clipping issues
            startX = _dirtyMinX - 1;
            startY = _dirtyMinY - 1;
            endX = _dirtyMaxX + 1;
            endY = _dirtyMaxY + 1;
        }

        /// <summary>
        /// Open the physical grid boundary lock when an external system (e.g., Player Brush) adds pixels to the area.
        /// </summary>
        public void MarkDirty(int x, int y) => UpdateDirtyRect(x, y);

        #endregion

        #region Simulation Step

        /// <summary>
        /// Pixel chunk update at each frame. All spatial and decimal approximation control boards for safe movement and interaction enforcement.
        /// </summary>       
        public void Step(uint frame)
        {
            // The box is rebuilt from the Dirty flags each step; earlier MarkDirty calls are
            // discarded here.
            ResetDirtyRect();

            // Usage: updated dirty boundaries with physical grid pixel flags..
            for (int x = _minX; x <= _maxX; x++)
            {
                for (int y = _minY; y <= _maxY; y++)
                {
                    if (_buffer[x, y].Dirty)
                    {
                        UpdateDirtyRect(x, y);
                    }
                }
            }

            // Pre-scan: load object mens active in a sequence that can be processed in this frame (to avoid filtering the same data over and over).
            _active.Clear();
            GetDirtyBounds(out int startX, out int startY, out int endX, out int endY);
            // With no dirty cell the box is still inverted even after the margin, for example min
            // 15 > max 0, so nothing is queued.
            if (startX <= endX && startY <= endY)
            {
                for (int y = startY; y <= endY; y++)
                {
                    for (int x = startX; x <= endX; x++)
                    {
                        _active.Add(new Vector2I(x, y));
                    }
                }

                // flat interior: Inject lineality entropy by randomly mixing the pre-scanned moving coordinate packs.
                // To prevent structural pressure (stacking) and zipper artifacts.
                for (int i = _active.Count; i > 1;)
                {
                    --i;
                    int targetIdx = Globals.Rng.Next(i + 1);
                    Vector2I temp = _active[targetIdx];
                    _active[targetIdx] = _active[i];
                    _active[i] = temp;
                }
            }

            foreach (var pos in _active)
            {
                // Unverified for safety: GridSelector does not know if a cell has moved...
                if (!SimulationManager.InBounds(pos.X, pos.Y)) continue;

                ref Cell cell = ref _buffer[pos.X, pos.Y];
                // The flag is cleared before the update so that changes made during processing can
                // set it again for the next step.
                cell.Dirty = false; // We'll be simulating the cell, release the lock before processing. 

                if (!cell.IsEmpty)
                {
                    // MagicPixel chain traversal: Process each pixel in the chain...
                    MagicPixel currentPixel = cell.Pixel;
                    while (currentPixel is not null)
                    {
                        // Saved now because the update may move or unlink this pixel and change
                        // its Child link.
                        MagicPixel possibleNextChild = currentPixel.Child; // Before pixel is updated, because it can be moved...
                        MagicPixel originalParent = currentPixel.Parent; // We need to check if pixel is moved at the end...

                        // Check status and trigger for each pixel object...
                        if (currentPixel.Data.LastProcessedFrame != frame
                            && currentPixel.Data.ScheduledFrame <= frame
                            && !currentPixel.HasFlag(PixelFlags.IsSpritePixel))
                        {
                            currentPixel.UpdatePixelState(_buffer, pos.X, pos.Y, frame);
                        }

                        // Detection Logic: 
                        if (currentPixel.Data.CurrentPosition.X != pos.X || currentPixel.Data.CurrentPosition.Y != pos.Y)
                        {
                            // Parent-emerging group movement logic:
                            // Handles the "emerging" state where a pixel becomes its parent's new child, 
                            // or where a child transitions into a parent of its own group.
                            if (originalParent != null && originalParent.HasFlag(PixelFlags.MoveWithChildren))
                            {
                                // The parent's child is taken while the parent is still linked,
                                // because Detach comes afterwards.
                                if (cell.Pixel == originalParent) // Unlink the parent from the current cell an d fallback the exposed child...
                                {
                                    cell.Pixel = originalParent.Child;
                                }

                                // 2. Disconnect the parent entity from the list; only then it becomes root.
                                originalParent.Detach();

                                // 3. Distribution via PixelPlacer: It merges into a target cell's parent/child structure,
                                // or splits into lower/upper target cells if its large and can't fit in a specific cell.
                                PixelPlacer.TryPlace(originalParent, _buffer, currentPixel.Data.CurrentPosition.X, currentPixel.Data.CurrentPosition.Y);
                            }
                        }

                        // Propagation Logic
                        if (currentPixel.Data.PropagateToChildren) { currentPixel = possibleNextChild; }
                        else { break; }
                    }
                }
            } // Simulation Cell loop

            LastFrameProcessed = frame;
        }

        #endregion

        public Rect2 GetBounds()
        {
            return new Rect2(_minX, _minY, Globals.ChunkSize, Globals.ChunkSize);
        }

    }
}
