/*
 * Draws optional debug overlays over the pixel simulation: a chunk grid, a fragment grid with
 * fragment names, and each chunk's dirty region. Three hotkey events from the InputManager
 * singleton flip the flags that pick which overlays appear. The node subscribes to these events in
 * _Ready and unsubscribes in _ExitTree. It asks for a redraw every frame, and _Draw reads the
 * owner's Simulation each time.
 */
using Godot;
using MagicPixelEngine;

public partial class DebugDrawer : Node2D
{
    /// <summary>
    /// Set once in the constructor; its Simulation supplies the fragments and chunks read while
    /// drawing.
    /// </summary>
    private readonly SimulationManager _owner;

    /// <summary>
    /// All overlays start hidden until a hotkey flips them.
    /// </summary>
    private bool _showFragBounds = false;
    private bool _showChunkBounds = false;
    private bool _showDirtyRects = false;

    public DebugDrawer(SimulationManager owner)
    {
        Name = "SimulationDebugDrawer";
        _owner = owner;
    }

    public override void _Ready()
    {
        // Without the singleton no handlers are attached, so every overlay stays hidden for this
        // node's lifetime.
        if (InputManager.Instance == null)
        {
            GD.PushWarning("DebugDrawer: InputManager not found. Hotkeys will not work.");
            return;
        }

        InputManager.Instance.OnDebugToggleFragBounds += ToggleFragBounds;
        InputManager.Instance.OnDebugToggleChunkBounds += ToggleChunkBounds;
        InputManager.Instance.OnDebugToggleDirtyRects += ToggleDirtyRects;
    }

    public override void _ExitTree()
    {
        // Mirrors the subscriptions made in _Ready so the singleton keeps no delegates pointing at
        // a node that has left the tree.
        if (InputManager.Instance != null)
        {
            InputManager.Instance.OnDebugToggleFragBounds -= ToggleFragBounds;
            InputManager.Instance.OnDebugToggleChunkBounds -= ToggleChunkBounds;
            InputManager.Instance.OnDebugToggleDirtyRects -= ToggleDirtyRects;
        }
    }

    public override void _Process(double _)
    {
        // _Draw runs only after a redraw request, and dirty bounds change between frames, so a
        // request is queued every frame.
        QueueRedraw();
    }

    public override void _Draw()
    {
        // Overlays drawn later land on top: dirty rectangles cover both grids.
        if (_showChunkBounds)
        {
            DrawGrid(Globals.ChunkSize, Globals.BufferWidth, Globals.BufferHeight, Colors.Red);
        }

        if (_showFragBounds)
        {
            DrawGrid(Globals.FragmentWidth, Globals.BufferWidth, Globals.BufferHeight, Colors.Green);
            DrawFragmentCoords();
        }

        if (_showDirtyRects)
        {
            DrawDirtyRects(Colors.Blue);
        }
    }

    private void ToggleFragBounds() => _showFragBounds = !_showFragBounds;
    private void ToggleChunkBounds() => _showChunkBounds = !_showChunkBounds;
    private void ToggleDirtyRects() => _showDirtyRects = !_showDirtyRects;
    private static Color Alpha(Color c, float a) => new Color(c.R, c.G, c.B, a);

    private void DrawFragmentCoords()
    {
        var font = ThemeDB.GetFallbackFont();
        int fontSize = 16;

        foreach (Fragment frag in _owner.Simulation.GetAllFragments())
        {
            Rect2 bounds = frag.GetBounds();
            // Labels are centred on each fragment's bounds, e.g. position (0,0) and size (64,32)
            // gives (32,16).
            Vector2 centerPos = bounds.Position + bounds.Size / 2f;
            string text = $"{frag.Name}";

            DrawString(font, centerPos, text,
            HorizontalAlignment.Center, -1, fontSize, Colors.White);
        }
    }


    // ---------- Grid ----------
    private void DrawGrid(int cell, int worldW, int worldH, Color col)
    {
        // Integer division: width 1000 with cell 64 gives 15 columns, so the last vertical line
        // sits at 960.
        int cols = worldW / cell;
        int rows = worldH / cell;

        for (int x = 0; x <= cols; x++)
            DrawLine(new Vector2(x * cell, 0), new Vector2(x * cell, worldH), col);

        for (int y = 0; y <= rows; y++)
            DrawLine(new Vector2(0, y * cell), new Vector2(worldW, y * cell), col);
    }

    private void DrawDirtyRects(Color col)
    {
        int chunkSize = Globals.ChunkSize;
        int chunksPerRow = Globals.BufferWidth / chunkSize;
        int chunksPerCol = Globals.BufferHeight / chunkSize;

        for (int cx = 0; cx < chunksPerRow; cx++)
        {
            for (int cy = 0; cy < chunksPerCol; cy++)
            {
                Chunk chunk = _owner.Simulation.GetChunk(cx, cy);
                if (chunk == null) continue;

                chunk.GetDirtyBounds(out int minX, out int minY, out int maxX, out int maxY);
                // A chunk whose bounds come back with min above max has no dirty area and draws
                // nothing.
                if (minX <= maxX && minY <= maxY)
                {
                    // Bounds are inclusive, so minX 10 and maxX 12 give a width of 3.
                    Rect2 dirtyRect = new Rect2(minX, minY, maxX - minX + 1, maxY - minY + 1);

                    // Preenche com transparência
                    DrawRect(dirtyRect, Alpha(col, 0.1f));

                    // Contorno mais forte
                    DrawRect(dirtyRect, Alpha(col, 0.5f), filled: false);
                }
            }
        }
    }
}
