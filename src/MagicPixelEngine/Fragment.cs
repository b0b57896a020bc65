using System.Collections.Generic;
using System.Threading.Tasks;
using Godot;

namespace MagicPixelEngine;

/// <summary>
/// Represents a 512x512 pixel fragment of the world.
/// Scalable design: 32x32 chunks of 16x16 pixels.
/// </summary>
public partial class Fragment : Node2D
{
    /// <summary>
    /// One fragment covers 512x512 world pixels, which is 32 chunks of 16 pixels per side.
    /// </summary>
    private const int W = 512;
    private const int H = 512;
    
    private readonly Simulation _sim;
    private readonly PixelRenderer _renderer;
    private readonly Chunk[,] _chunks;
    public Vector2I FragmentCoords { get; } // Coordinates in fragment grid
    private Sprite2D _sprite;
    
    private bool _isLoaded;
    public bool IsLoaded => _isLoaded;
    
    // Cache for 4-pass execution to avoid allocations
    private readonly IReadOnlyList<Chunk>[] _passChunks = new IReadOnlyList<Chunk>[4];

    /// <summary>
    /// Every chunk is built here even while unloaded; loading only clears pixels and registers the
    /// fragment.
    /// </summary>
    public Fragment(Simulation sim, PixelRenderer renderer, int fx, int fy)
    {
        _sim     = sim;
        _renderer = renderer;
        FragmentCoords = new Vector2I(fx, fy);
        Name     = $"Fragment {fx},{fy}";
        
        // The check runs after FragmentCoords and Name are set, so a rejected instance is already
        // partly initialised.
        if (fx < 0 || fy < 0) throw new System.ArgumentOutOfRangeException($"Fragment indices must be non-negative: {fx}, {fy}");

        const int CHUNK_SIDE = Globals.ChunksPerFragment;
        _chunks  = new Chunk[CHUNK_SIDE, CHUNK_SIDE];

        // Global chunk index of this fragment's first chunk, e.g. fragment (2,1) starts at chunk
        // (64,32).
        int baseChunkX = fx * CHUNK_SIDE;
        int baseChunkY = fy * CHUNK_SIDE;

        for (int cx = 0; cx < CHUNK_SIDE; cx++)
            for (int cy = 0; cy < CHUNK_SIDE; cy++)
                _chunks[cx, cy] = new Chunk(_sim.Buffer, baseChunkX + cx, baseChunkY + cy);
    }

    /// <summary>Loads fragment sprite and registers it with renderer and simulation.</summary>
    public void Load()
    {
        // A second Load would wipe the region's pixels and register the fragment twice, hence the
        // guard.
        if (_isLoaded) return;
        
        // World origin of the fragment, e.g. fragment (1,0) starts at world pixel (512,0).
        int baseX = FragmentCoords.X * W;
        int baseY = FragmentCoords.Y * H;
        
        // Reset pixels in this region before loading
        for (int x = baseX; x < baseX + W; x++)
            for (int y = baseY; y < baseY + H; y++)
                _sim.Buffer[x, y] = new Cell();

        _sprite = new Sprite2D
        {
            Name = "Sprite",
            Centered = false,
            Position = new Vector2(baseX, baseY)
        };
        AddChild(_sprite);
        
        // Registration happens only after the cells are reset and the sprite exists, so neither
        // the renderer nor the simulation sees a stale region.
        _renderer.RegisterFragment(this);
        _sim.RegisterFragmentChunks(this);
        
        _isLoaded = true;
    }

    /// <summary>Unloads fragment and removes from simulation/renderer.</summary>
    public void Unload()
    {
        if (!_isLoaded) return;
        
        // Unregistration runs in the reverse order of Load, simulation first, before the sprite is
        // freed.
        _sim.UnregisterFragmentChunks(this);
        _renderer.UnregisterFragment(this);
        
        if (_sprite != null)
        {
            RemoveChild(_sprite);
            _sprite.QueueFree();
            _sprite = null;
        }

        _isLoaded = false;
    }

    /// <summary>Execute simulation step for all chunks in this fragment.</summary>
    public void Step(uint frame)
    {
        if (!_isLoaded) return;
        
        // 4-pass margolus using cached lists
        for (int p = 0; p < 4; p++)
        {
            // The four passes run one after another; only chunks within a single pass run in
            // parallel. This relies on each pass list holding chunks that do not touch each other.
            Parallel.ForEach(_passChunks[p], chunk => chunk.Step(frame));
        }
    }

    public void MarkDirty(int wx, int wy)
    {
        if (!_isLoaded) return;
        // Integer division truncates toward zero, so negative world coordinates map to chunk 0
        // rather than -1; the local range check below only filters indices outside this fragment.
        int chunkX = wx / Globals.ChunkSize;
        int chunkY = wy / Globals.ChunkSize;

        // Global chunk base converted to local chunk index
        int localChunkX = chunkX - FragmentCoords.X * Globals.ChunksPerFragment;
        int localChunkY = chunkY - FragmentCoords.Y * Globals.ChunksPerFragment;

        // Casting to uint turns negative values into large numbers, so one comparison checks both
        // bounds.
        if ((uint)localChunkX < Globals.ChunksPerFragment && (uint)localChunkY < Globals.ChunksPerFragment)
            _chunks[localChunkX, localChunkY].MarkDirty(wx, wy);
    }

    public Rect2 GetBounds() => new Rect2(FragmentCoords.X * W, FragmentCoords.Y * H, W, H);

    public Chunk GetChunk(int localChunkX, int localChunkY)
    {
        // Out-of-range local indices return null rather than throwing.
        if ((uint)localChunkX >= Globals.ChunksPerFragment || (uint)localChunkY >= Globals.ChunksPerFragment) return null;
        return _chunks[localChunkX, localChunkY];
    }

    /// <summary>Marks all pixels in a row (local Y within fragment, 0..511) dirty within this fragment.</summary>
    public void MarkRowDirtyLocal(int localY)
    {
        if (!_isLoaded) return;
        int globalY = FragmentCoords.Y * H + localY;
        int baseX  = FragmentCoords.X * W;
        int endX   = baseX + W;
        // Each call recomputes the chunk for its pixel, 512 lookups per row.
        for (int x = baseX; x < endX; x++) MarkDirty(x, globalY);
    }

    /// <summary>Marks all pixels in a column (local X within fragment, 0..511) dirty within this fragment.</summary>
    public void MarkColumnDirtyLocal(int localX)
    {
        if (!_isLoaded) return;
        int globalX = FragmentCoords.X * W + localX;
        int baseY  = FragmentCoords.Y * H;
        int endY   = baseY + H;
        for (int y = baseY; y < endY; y++) MarkDirty(globalX, y);
    }

    /// <summary>Iterate over all chunks inside this fragment.</summary>
    public IEnumerable<Chunk> GetAllChunks()
    {
        int count = Globals.ChunksPerFragment;
        for (int cx = 0; cx < count; cx++)
            for (int cy = 0; cy < count; cy++)
                yield return _chunks[cx, cy];
    }

    public enum Edge { Top, Bottom, Left, Right }

    /// <summary>
    /// Marks all pixels on the specified edge as dirty.
    /// </summary>
    public void MarkEdgeDirty(Edge edge)
    {
        switch (edge)
        {
            case Edge.Top:    MarkRowDirtyLocal(0);    break;
            // 511 is the last local row or column (H - 1 and W - 1).
            case Edge.Bottom: MarkRowDirtyLocal(511);  break;
            case Edge.Left:   MarkColumnDirtyLocal(0); break;
            case Edge.Right:  MarkColumnDirtyLocal(511); break;
            default: break;
        }
    }
}
