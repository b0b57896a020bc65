using System;
using System.Runtime.CompilerServices;
using Godot;

namespace MagicPixelEngine;

/// 2D ring buffer that never moves its data.
/// Worldspace   = buffer position + Origin            // public API speaks these
/// Origin       = integer offset of the window; indices wrap via bit-masks.

public sealed class SlidingBuffer
{
    public delegate void PixelRemovedHandler(MagicPixel removedPix);
    public delegate void PixelReplacedHandler(MagicPixel oldPix, MagicPixel newPix);

    /// <summary>Fires when a pixel is replaced in a cell by another pixel.</summary>
    public event PixelReplacedHandler PixelReplaced;

    /// <summary>Fires when a pixel is removed from a cell.</summary>
    public event PixelRemovedHandler PixelRemoved;

    // -----------------------------------------------------------------
    // Public API
    // -----------------------------------------------------------------
    public int Width  { get; }
    public int Height { get; }


    /// <summary>Current ring offset (inclusive, in world cells).</summary>
    public (int originX, int originY) Origin => (_originX, _originY);

    /// <summary>Logical rectangle covered by the buffer in world coordinates.</summary>
    public Rect2I Bounds => new(_originX, _originY, Width, Height);

    public ref Cell this[int wx, int wy]
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)] get => ref At(wx, wy);
    }

    private readonly Cell[] _cells;          // Single dense array
    private readonly DirtyPixelTracker _tracker;

    // Bit-mask and shifts for ultra-fast index calculations without divisions or multiplications
    private readonly int _maskX;
    private readonly int _maskY;
    private readonly int _shiftX;

    private int _originX;
    private int _originY;

    /// <param name="width">Buffer width in pixels (default 512). Must be a power of two.</param>
    /// <param name="height">Buffer height in pixels (default 512). Must be a power of two.</param>
    /// <param name="startWX">Initial world-space origin X.</param>
    /// <param name="startWY">Initial world-space origin Y.</param>
    /// <exception cref="ArgumentException">Thrown when width or height is not a power of two.</exception>
    public SlidingBuffer(DirtyPixelTracker tracker, int width = Globals.BufferWidth, int height = Globals.BufferHeight, int startWX = 0, int startWY = 0)
    {
        _tracker = tracker ?? throw new ArgumentNullException(nameof(tracker));

        // Guard: bit-mask arithmetic requires power-of-two dimensions.
        if ((width & (width - 1)) != 0 || (height & (height - 1)) != 0)
            throw new ArgumentException("SlidingBuffer size must be power-of-two.");

        Width  = width;
        Height = height;

        _maskX = width - 1;
        _maskY = height - 1;
        _shiftX = System.Numerics.BitOperations.Log2((uint)width);

        _originX = startWX;
        _originY = startWY;

        _cells = new Cell[Width * Height];
    }

    // -----------------------------------------------------------------
    // Accessors
    // -----------------------------------------------------------------
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public ref Cell At(int wx, int wy) => ref _cells[GetIndex(wx, wy)];

    /// <summary>Translate world coords to 1-D buffer index (0 .. Width*Height-1).</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public int GetIndex(int wx, int wy)
    {
        // Masking wraps any world coordinate into the ring, so a cell keeps its index while the
        // origin slides. With width 512, wx 1030 maps to x 6. Out-of-window coordinates alias onto
        // live cells, so callers check InBounds first.
        int x = wx & _maskX;
        int y = wy & _maskY;
        // The row shift replaces y*Width. With width 512 the shift is 9, so (6,2) becomes index
        // 1030.
        return (y << _shiftX) | x;
    }
    
    /// <summary>Returns true if the cell has no matter.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool IsEmpty(int wx, int wy) => At(wx, wy).IsEmpty;

    /// <summary>Marks a pixel as dirty at the end of the current frame.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void TrackPixelChange(int bufferIndex) => _tracker.Add(bufferIndex);
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void TrackPixelChange(int wx, int wy)
    {
        int index = GetIndex(wx, wy);

        // Track O(1) change for the renderer
        TrackPixelChange(index);
    }
    public void DetachPixel(int wx, int wy, MagicPixel pix)
    {
        int index = GetIndex(wx, wy);
        ref Cell cell = ref _cells[index];

        var prev = pix.Parent;
        var next = pix.Child;

        // This unlinks pix from the doubly linked stack in the cell. With no parent, pix was the
        // head, so the cell now points at its child.
        if (prev != null)
            prev.Child = next;
        else
            cell.Pixel = next;

        if (next != null)
            next.Parent = prev;

        // The detached pixel's links are cleared so it can be reinserted elsewhere without
        // carrying stale neighbours.
        pix.Parent = pix.Child = null;

        TrackPixelChange(index);
    }

    // -----------------------------------------------------------------
    // Sliding / shifting API
    // -----------------------------------------------------------------

    /// <summary>
    /// Shifts the window by (dx,dy).  
    /// The loader callback is invoked for
    /// each freshly-exposed strip of world space.
    /// </summary>
    public void Slide(int dx, int dy, Action<int, int, int, bool> loader = null)
    {
        if (dx == 0 && dy == 0) return;
        
        if (dx != 0)
        {
            int sgnX = Math.Sign(dx);
            // Each strip is one freshly exposed column, reloaded and cleared; a shift of Width or
            // more exposes the whole window.
            int stripsX = Math.Min(Math.Abs(dx), Width);
            // The origin moves before the strips are computed, so strip positions are relative to
            // the new window. For a positive shift, the newest strips are the rightmost columns.
            _originX += dx;

            for (int i = 0; i < stripsX; i++)
            {
                int wxStrip = sgnX > 0
                    ? _originX + Width - (i + 1)
                    : _originX + i;

                // Masking the strip's world X gives its buffer column.
                int baseX = wxStrip & _maskX;

                if (loader != null)
                    loader(wxStrip, _originY, baseX, true);

                // This clears the column in every row by stepping the index by Width.
                for (int y = 0, idx = baseX; y < Height; y++, idx += Width)
                {
                    _cells[idx] = default;
                }
            }
        }

        if (dy != 0)
        {
            int sgnY = Math.Sign(dy);
            int stripsY = Math.Min(Math.Abs(dy), Height);
            _originY += dy;

            for (int i = 0; i < stripsY; i++)
            {
                int wyStrip = sgnY > 0
                    ? _originY + Height - (i + 1)
                    : _originY + i;

                int baseY = wyStrip & _maskY;

                if (loader != null)
                    loader(_originX, wyStrip, baseY, false);

                // Row strips are contiguous in memory, so a single Array.Clear of Width cells
                // wipes the row at baseY.
                long baseIdx = ((long)baseY << _shiftX);
                Array.Clear(_cells, (int)baseIdx, Width);
            }
        }
    }


    /// <summary>
    /// Shifts the window by whole 512-pixel fragments so that it holds (wx, wy).
    /// Returns true when (wx, wy) lies inside the window afterwards.
    /// </summary>
    public bool EnsureBufferCovers(int wx, int wy)
    {
        // Both values are measured in 512-pixel units. The slide is always a multiple of 512, so
        // the origin stays on a fragment boundary and Slide clears whole strips.
        int dxFragments = (wx >> Globals.FragmentShift) - (_originX >> Globals.FragmentShift);
        int dyFragments = (wy >> Globals.FragmentShift) - (_originY >> Globals.FragmentShift);

        if (dxFragments != 0 || dyFragments != 0)
            Slide(dxFragments * Globals.FragmentWidth, dyFragments * Globals.FragmentHeight);

        return InBounds(wx, wy);
    }

    public void Reset()
    {
        // apaga de uma vez todo o array em vez de um laço InBounds
        Array.Clear(_cells, 0, _cells.Length);
    }

    // -----------------------------------------------------------------
    // Bounds helpers
    // -----------------------------------------------------------------
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool InBounds(int wx, int wy)
    =>  (uint)(wx - _originX) < (uint)Width &&
        (uint)(wy - _originY) < (uint)Height;

    /// <summary>Mark non-empty pixels as dirty.</summary>
    public void MarkAllNonEmptyDirty()
    {
        // Only occupied cells are marked, so empty cells keep whatever texture state they already
        // had.
        for (int i = 0; i < _cells.Length; i++)
        {
            if (!_cells[i].IsEmpty)
                _tracker.Add(i);
        }
    }
}
