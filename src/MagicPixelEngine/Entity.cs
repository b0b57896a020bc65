using System;
using System.Collections.Generic;
using Godot;

namespace MagicPixelEngine;

/// <summary>
/// Base class for all independent simulation objects.
/// Encapsulates logic, physics, and rendering (Sprite).
/// </summary>
public abstract partial class Entity : Node, ICameraTarget
{
    protected Vector2I position;
    protected readonly SlidingBuffer buffer;
    protected readonly Simulation sim;
    protected readonly MaterialType material;

    // The registry of the pixels owned by this Entity
    /// <summary>
    /// Registered in dictionary as value of pixels array (small array of pixels form the entity)
    /// </summary>
    protected readonly Dictionary<int, PixelEntry> pixelEntries = new();

    // Helper for fast lookup during buffer events
    protected readonly Dictionary<MagicPixel, int> _pixelToOriginalRgb = new();

    // Track occupied cells for camera focus calculation
    protected readonly List<Vector2I> occupiedCells = new();

    protected bool isActive = true;
    private bool _destroyed;

    /// <summary>
    /// Buffer events are subscribed here and unsubscribed in Destroy. Any path that skips Destroy
    /// leaves this entity attached to the buffer.
    /// </summary>
    protected Entity(Vector2I startPos, Simulation sim, MaterialType material)
    {
        position = startPos;
        this.sim = sim;
        buffer = sim.Buffer;
        this.material = material;

        // Listen for structural changes in the buffer (sliding, insertions, etc.)
        buffer.PixelReplaced += OnPixelReplaced;
        buffer.PixelRemoved += OnPixelRemoved;
    }

    public override void _PhysicsProcess(double delta)
    {
        if (isActive) Update();
    }

    public override void _ExitTree()
    {
        // Destroy calls QueueFree, which leads back here. The destroyed guard in Destroy makes
        // that second call return immediately.
        Destroy();
    }

    public virtual void Update()
    {
    }

    protected abstract void Spawn();

    protected virtual void Move(Vector2I newPos)
    {
        position = newPos;
        UpdateOccupiedCells();
    }

    public virtual void Destroy()
    {
        // A paused entity (SetActive(false)) is still torn down; only a second call returns.
        if (_destroyed) return;
        _destroyed = true;
        isActive = false;

        foreach (PixelEntry entry in pixelEntries.Values)
        {
            // Position.X == -1 marks an entry with no cell in the grid. Such entries, and pixels
            // the buffer already removed, are not destroyed again.
            if (!entry.IsDestroyed && entry.Position.X != -1)
            {
                new DestroyAction(buffer, entry.Position.X, entry.Position.Y, entry.Pixel).Execute();
            }
        }

        pixelEntries.Clear();
        _pixelToOriginalRgb.Clear();
        occupiedCells.Clear();

        buffer.PixelReplaced -= OnPixelReplaced;
        buffer.PixelRemoved -= OnPixelRemoved;

        // The event handlers are removed before freeing, so buffer callbacks cannot reach a freed
        // node.
        QueueFree();
    }

    private void OnPixelReplaced(MagicPixel oldPix, MagicPixel newPix)
    {
        // When the buffer swaps a pixel object in place, the new object inherits the same pixelEntries key.
        // The entry is revived and points at it.
        if (_pixelToOriginalRgb.TryGetValue(oldPix, out int oldRgb))
        {
            _pixelToOriginalRgb.Remove(oldPix);
            _pixelToOriginalRgb[newPix] = oldRgb;

            if (pixelEntries.TryGetValue(oldRgb, out PixelEntry entry))
            {
                entry.Pixel = newPix;
                entry.IsDestroyed = false;
            }
        }
    }

    private void OnPixelRemoved(MagicPixel removedPix)
    {
        // The entry stays in pixelEntries but is marked destroyed, so key order is preserved. Only the
        // reverse lookup is dropped.
        if (_pixelToOriginalRgb.TryGetValue(removedPix, out int oldRgb))
        {
            if (pixelEntries.TryGetValue(oldRgb, out PixelEntry entry))
            {
                entry.IsDestroyed = true;
            }

            _pixelToOriginalRgb.Remove(removedPix);
        }
    }

    // ICameraTarget implementation
    public Vector2 GetCameraFocusPosition()
    {
        if (occupiedCells.Count == 0)
        {
            // Fallback to entity position if no cells occupied
            return new Vector2(position.X + 0.5f, position.Y + 0.5f);
        }

        // Calculate bounding box of occupied cells
        int minX = int.MaxValue, maxX = int.MinValue;
        int minY = int.MaxValue, maxY = int.MinValue;

        foreach (var cell in occupiedCells)
        {
            if (cell.X < minX) minX = cell.X;
            if (cell.X > maxX) maxX = cell.X;
            if (cell.Y < minY) minY = cell.Y;
            if (cell.Y > maxY) maxY = cell.Y;
        }

        // Center of bounding box (add 0.5 to target pixel center)
        float centerX = minX + (maxX - minX) / 2.0f + 0.5f;
        float centerY = minY + (maxY - minY) / 2.0f + 0.5f;

        return new Vector2(centerX, centerY);
    }

    protected virtual void UpdateOccupiedCells()
    {
        occupiedCells.Clear();
        foreach ((int _, PixelEntry entry) in pixelEntries)
        {
            if (!entry.IsDestroyed && entry.Position.X != -1)
            {
                occupiedCells.Add(entry.Position);
            }
        }
    }

    /// <summary>
    /// Get all cells currently occupied by the entity's pixels
    /// </summary>
    public List<Vector2I> GetOccupiedCells()
    {
        // A copy is returned, so callers cannot alter the list that later updates rebuild.
        return new List<Vector2I>(occupiedCells);
    }

    public void SetActive(bool v)
    {
        isActive = v;
    }

    public bool IsActive()
    {
        return isActive;
    }

    protected sealed class PixelEntry
    {
        /// <summary>
        /// This is the key under which the entry is stored in pixelEntries.
        /// </summary>
        public readonly int Order; // original index in pixelEntries
        public bool IsDestroyed;
        public MagicPixel Pixel; // Used for tracking removed
        public Vector2I Position; // -1, -1 if destroyed

        public PixelEntry(MagicPixel p, Vector2I pos, int order)
        {
            Pixel = p;
            Position = pos;
            Order = order;
            IsDestroyed = false;
        }
    }
}
