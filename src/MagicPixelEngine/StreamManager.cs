using Godot;
using System.Collections.Generic;

namespace MagicPixelEngine;

public sealed class StreamManager
{
    private readonly Simulation _sim;

    // Não precisam ser static se cada StreamManager gerencia sua própria área de streaming
    private const int RADIUS = 1;
    private readonly HashSet<Vector2I> _loaded = new();
    /// <summary>
    /// int.MinValue never equals a real centre, so the first Update always builds the loaded set.
    /// </summary>
    private Vector2I _centre = new Vector2I(int.MinValue, int.MinValue);

    public StreamManager(Simulation simulation)
    {
        _sim = simulation;
    }

    /// <summary>
    /// Atualiza os fragmentos visíveis e desliga os que saíram da área, evitando memory leaks.
    /// </summary>
    public void Update(Vector2I focusWorldPos)
    {
        // IMPORTANT: Slide the buffer BEFORE calculating fragment offsets and coordinates
        EnsureBufferCoversFocus(focusWorldPos);

        // An arithmetic shift floors toward negative infinity, so X = -1 gives fragment -1. Each
        // fragment spans 512 world pixels.
        int fx = focusWorldPos.X >> Globals.FragmentShift;
        int fy = focusWorldPos.Y >> Globals.FragmentShift;
        var newCentre = new Vector2I(fx, fy);

        if (newCentre == _centre)
            return;

        // Preserve the old center to calculate the movement direction vector
        Vector2I oldCentre = _centre;
        HashSet<Vector2I> oldLoaded = new HashSet<Vector2I>(_loaded);

        // Update the internal center tracking
        _centre = newCentre;

        // Compute the new target loaded rectangle based on the NEW buffer origin
        var newLoaded = new HashSet<Vector2I>();
        for (int dx = -RADIUS; dx <= RADIUS; dx++)
        {
            for (int dy = -RADIUS; dy <= RADIUS; dy++)
            {
                int qx = fx + dx;
                int qy = fy + dy;

                // Ignore negative fragment coordinates
                if (qx < 0 || qy < 0) continue; 
                
                newLoaded.Add(new Vector2I(qx, qy));
            }
        }

        // Mark continuity edges for fragments that are staying loaded but moved
        var persistingLoaded = new HashSet<Vector2I>(oldLoaded);
        persistingLoaded.IntersectWith(newLoaded);

        var moveVector = newCentre - oldCentre;
        foreach (var key in persistingLoaded)
        {
            if (!_sim.TryGetFragment(key.X, key.Y, out var frag)) continue;

            // A fragment that stays loaded gets the edge facing the old centre marked dirty, so it
            // re-syncs with the neighbours that changed.
            if (moveVector.X > 0) frag.MarkEdgeDirty(Fragment.Edge.Left);
            else if (moveVector.X < 0) frag.MarkEdgeDirty(Fragment.Edge.Right);

            if (moveVector.Y > 0) frag.MarkEdgeDirty(Fragment.Edge.Top);
            else if (moveVector.Y < 0) frag.MarkEdgeDirty(Fragment.Edge.Bottom);
        }

        // Unload fragments that fell outside the new target window
        foreach (var key in oldLoaded)
        {
            if (newLoaded.Contains(key)) continue;
            
            // Unload is called here and again inside RemoveFragment.
            if (_sim.TryGetFragment(key.X, key.Y, out var oldFrag))
            {
                oldFrag.Unload();
                _sim.RemoveFragment(key);
            }
        }

        // Load new fragments that came into focus
        foreach (var key in newLoaded)
        {
            // Keys already in _loaded are skipped, so only newly entered fragments are created and
            // loaded.
            if (!_loaded.Contains(key))
            {
                var frag = _sim.GetOrCreateFragment(key.X, key.Y);
                frag.Load();
            }
        }

        _loaded.Clear();
        _loaded.UnionWith(newLoaded);
    }

    public void Reset()
    {
        _loaded.Clear();
        _centre = new Vector2I(int.MinValue, int.MinValue);
        GD.Print("Estado do StreamManager foi resetado para o estado inicial.");
    }

    /// <summary>
    /// Shifts the Simulation buffer by 512-pixel fragments to keep the physics grid
    /// aligned and wrapped around the player's focus point.
    /// </summary>
    public void EnsureBufferCoversFocus(Vector2I focusWorldPos)
        => _sim.Buffer.EnsureBufferCovers(focusWorldPos.X, focusWorldPos.Y);
}
