using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MagicPixelEngine;

/// <summary>
/// Top-level simulation orchestrator.
///
/// Owns the global <see cref="SlidingBuffer"/>, the fragment grid, the
/// global dirty-pixel tracker, and the orchestrator for Entity behavior.
///
/// Key invariants:
///   * Every pixel mutation tracks the affected buffer index in the same frame.
///   * Fragments load/unload on demand based on focus point and streaming radius.
/// </summary>
public partial class Simulation : Node
{
    // -----------------------------------------------------------------
    //  Core subsystems
    // -----------------------------------------------------------------

    /// <summary>Global sliding pixel buffer.</summary>
    public SlidingBuffer   Buffer { get; }

    /// <summary>Global tracker for pixels that need re-rendering this frame.</summary>
    public DirtyPixelTracker DirtyTracker { get; }

    /// <summary>Renders dirty pixels to textures.</summary>
    private readonly PixelRenderer    _renderer;

    /// <summary>Manages the loading and unloading of fragments.</summary>
    private readonly StreamManager    _stream;

    private int _frame;

    /// <summary>World-space position used to determine loaded area.</summary>
    public Vector2I FocusWorldPos { get; set; }

    /// <summary>Manages entity lifecycle and behavior.</summary>
    public EntityManager   EntityManager {get; private set;}

    /// <summary>Global tick for entity movement budgeting.</summary>
    public static int CurrentTick {get; private set;}

    // -----------------------------------------------------------------
    //  Fragment grid
    // -----------------------------------------------------------------

    // Cache to keep active chunks separated by 1 bit (0..3) for parallel simulation
    private readonly List<Chunk>[] _passChunks = { new(), new(), new(), new() };
    private readonly Dictionary<Vector2I, Fragment> _frags = new();

    // -----------------------------------------------------------------
    //  Construction
    // -----------------------------------------------------------------

    public static void ResetStaticState()
    {
        CurrentTick = 0;
    }

    public Simulation()
    {
        Name = nameof(Simulation);

        // Update is called externally with a frame number, so Godot's own _Process must not also
        // tick the node.
        SetProcess(false); // Simulation is driven manually, so disable automatic processing.

        // CurrentTick is static and would carry over between simulation instances without this
        // reset.
        ResetStaticState();

        DirtyTracker = new DirtyPixelTracker();

        // The buffer is one fragment, the step by which Slide and StreamManager move. Its
        // size must be a power of two.
        Buffer = new SlidingBuffer(DirtyTracker, width: Globals.BufferWidth, height: Globals.BufferHeight, startWX: 0, startWY: 0);

        _renderer = new PixelRenderer(Buffer, DirtyTracker);
        EntityManager = new EntityManager(this);
        _stream = new StreamManager(this);

        AddChild(EntityManager);
        _frame = 0;
    }

    // -----------------------------------------------------------------
    //  Godot lifecycle
    // -----------------------------------------------------------------

    public override void _Ready()
    {
        // Optional automatic attach (only if you actually have that node in the tree)
        var sprite = GetNodeOrNull<Sprite2D>("../../Sprite2D");
        if (sprite != null)
        {
            _renderer.AttachTarget(sprite);
            return;
        }

        // Helpful hint (not an error) for debugging/workflow
        GD.PushWarning(
            "Simulation: Sprite2D não encontrado em ../../Sprite2D (ok). " +
            "Use Simulation.AttachRenderTarget(...) a partir do SimulationManager."
        );
    }

    public void Reset()
    {
        _frame = 0;
        CurrentTick = 0;
        _stream.Reset();

        Buffer.Reset();

        EntityManager.Clear();

        for (int i = 0; i < 4; i++)
            _passChunks[i].Clear();

        // Fragments are detached from the node, unloaded and queued for freeing before the map is
        // cleared. Skipping this would leave orphaned child nodes.
        foreach (var frag in _frags.Values)
        {
            RemoveChild(frag);
            frag.Unload();
            frag.QueueFree();
        }
        _frags.Clear();

        // Force a full texture rebuild so the Sprite is cleared right now.
        _renderer.ClearScreen();
    }
    
    // Helper: registers chunks into the parallel cache
    public void RegisterFragmentChunks(Fragment frag)
    {
        foreach (var chunk in frag.GetAllChunks())
        {
            // Chunks are split into four groups by coordinate parity: bit 0 is X parity and bit 1
            // is Y parity. Chunk (3,2) goes to group 1 and chunk (2,3) goes to group 2. Within one
            // group, no two chunks are neighbours, so a group can step in parallel.
            int group = (chunk.ChunkCoords.X & 1) | ((chunk.ChunkCoords.Y & 1) << 1);
            _passChunks[group].Add(chunk);
        }
    }

    public void UnregisterFragmentChunks(Fragment frag)
    {
        // Clone to HashSet for O(1) contains checks
        var chunksToRemove = new HashSet<Chunk>(frag.GetAllChunks());
        if (chunksToRemove.Count == 0) return;

        // we must do them all since fragment chunks could have changed groups due to dynamic loading
        for (int i = 0; i < 4; i++)
        {
            // The group is recomputed from coordinates only at registration, so every list is
            // scanned rather than trusting the group formula at removal time.
            _passChunks[i].RemoveAll(chunk => chunksToRemove.Contains(chunk)); 
        }
    }

    /// <summary>
    /// Tries to retrieve the fragment at the specified fragment coordinates.
    /// <param name="fx">Fragment grid X coordinate.</param>
    /// <param name="fy">Fragment grid Y coordinate.</param>
    /// <param name="frag">The retrieved fragment, or null if absent.</param>
    /// <returns>True if the fragment exists, false otherwise.</returns>
    /// </summary>
    public bool TryGetFragment(int fx, int fy, out Fragment frag)
        => _frags.TryGetValue(new Vector2I(fx, fy), out frag);

    public Fragment GetOrCreateFragment(int fx, int fy)
    {
        var key = new Vector2I(fx, fy);
        if (!_frags.TryGetValue(key, out var frag))
        {
            // The fragment is created and added as a child here but not loaded. The caller is
            // responsible for calling Load.
            frag = new Fragment(this, _renderer, fx, fy);
            _frags[key] = frag;
            AddChild(frag);
        }
        return frag;
    }

    /// <summary>
    /// Removes and unloads a fragment by its fragment coordinates.
    /// 
    /// <param name="key">Fragment grid coordinates</param>
    /// </summary>
    public void RemoveFragment(Vector2I key)
    {
        if (_frags.TryGetValue(key, out var frag))
        {
            RemoveChild(frag);
            frag.Unload();
            frag.QueueFree();
            _frags.Remove(key);
        }
    }

    /// <summary>Returns the chunk for chunk índexes, or null if the fragment is not loaded.</summary>
    public Chunk? GetChunk(int chunkX, int chunkY)
    {
        // The shift floors and the mask wraps, so a negative chunk index maps to the fragment on
        // its left or above: chunk -1 is local chunk 31 of fragment -1. This holds 32 chunks per
        // fragment axis.
        int fx = chunkX >> 5;
        int fy = chunkY >> 5;
        if (!TryGetFragment(fx, fy, out var frag)) return null;
        return frag.GetChunk(chunkX & 31, chunkY & 31);
    }

    // -----------------------------------------------------------------
    //  Main update tick (called from manager _Process)
    // -----------------------------------------------------------------

    public void Update(uint frame)
    {
        // Poll the StreamManager to load/unload fragments as the FocusWorldPos moves
        _stream.Update(FocusWorldPos);

        LifetimeManager.Instance.ProcessExpirations(Buffer);

        Scheduler.Instance.ProcessScheduledExecutions(Buffer);

        // The four passes run one after another, and only the chunks inside a single pass run
        // concurrently. Merging passes would let neighbouring chunks step at the same time.
        for (int pass = 0; pass < 4; pass++)
        {
            // Processa em paralelo todos os chunks desse grupo
            System.Threading.Tasks.Parallel.ForEach(_passChunks[pass], chunk => 
            {
                chunk.Step(frame);
            });
        }

        // Entities update after every chunk pass and before rendering, so they see this tick's
        // settled pixels, and their own edits reach the same dirty flush.
        EntityManager.Update();
        _renderer.RenderDirtyPixels();
        _renderer.UpdateTextures();
    }

    /// <summary>Forces a full-buffer re-render. Useful after world edits.</summary>
    public void ForceRender(bool markAllDirty = false)
    {
        if (markAllDirty)
            Buffer.MarkAllNonEmptyDirty();

        // Inside the tree, rendering is deferred to the idle point of the frame. Outside it, no
        // deferred call would run, so the render happens immediately.
        if (IsInsideTree())
        {
            // Chama o método de verdade de forma Deferred (invisível e segura para o inspector)
            CallDeferred(nameof(__DoForceRender));
        }
        else
        {
            __DoForceRender();
        }
    }

    /// <summary>Injeta pixels diretamente no buffer sem ativar shifts pesados de materiais</summary>
    public void SetPixel(int wx, int wy, MagicPixel px)
    {
        // A pixel is only written when the buffer can cover the world position. Otherwise the
        // write is dropped.
        if (Buffer.EnsureBufferCovers(wx, wy))
        {
            WorldMutator.SpawnPixel(Buffer, wx, wy, px);
        }
    }

    private void __DoForceRender()
    {
        _renderer.RenderDirtyPixels();
        _renderer.UpdateTextures();
    }

    public int GetEntityCount()
    {
        return EntityManager.GetEntityCount();
    }

    public void AddEntity(Entity e)
    {
        EntityManager.AddEntity(e);
    }

    public IEnumerable<Fragment> GetAllFragments()
    {
        return _frags.Values;
    }
    public Entity Spawn(string id, Vector2I pos) => EntityManager.Spawn(id, pos);
}
