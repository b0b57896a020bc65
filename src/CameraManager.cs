using Godot;
using MagicPixelEngine;

/// <summary>
/// Manages the game's orthographic camera. Handles 8-way panning (with diagonal normalization),
/// discrete pixel-art zooming (powers of two), and a target-focus interpolation system.
/// </summary>
public partial class CameraManager : Node2D
{
    public static CameraManager Instance { get; private set; }
    public static event System.Action<float> OnPixelScaleChanged;

    private Camera2D _camera;
    private InputManager _input;

    [Export] public float MinScale { get; set; } = 0.25f;
    [Export] public float MaxScale { get; set; } = 2.0f;
    [Export] public float CameraMoveSpeed { get; set; } = 500f;
    [Export] public float TargetLerpSpeed { get; set; } = 5.0f;
    
    public float PixelScale { get; private set; } = 0.5f;
    
    private Rect2I SimBounds => new(0, 0, Globals.SimulationWidth, Globals.SimulationHeight);

    public ICameraTarget Target { get; set; }

    // === LIFECYCLE ===
    public override void _Ready()
    {
        // This is a singleton: any later instance frees itself and keeps the first one.
        if (Instance != null)
        {
            QueueFree();
            return;
        }
        
        Instance = this;

        _camera = GetNode<Camera2D>("Camera2D");
        if (_camera == null)
        {
            GD.PrintErr("CameraManager: Camera2D node not found!");
            QueueFree();
            return;
        }
        
        _camera.MakeCurrent();

        _input = InputManager.Instance;
        // If InputManager is not ready yet, zoom and pause events are never connected.
        if (_input != null)
        {
            _input.OnCameraZoomIn += HandleZoomIn;
            _input.OnCameraZoomOut += HandleZoomOut;
            _input.OnPause += HandleRecenter;
        }

        Globals.SimulationSizeChanged += OnSimulationSizeChanged;

        // The scale must be set before centering, because the clamp reads the current zoom.
        ApplyScale(0.5f);
        CenterOnWorld();
    }

    // === LOOP ===
    /// <summary>
    /// Handles continuous camera movement. Integrates manual panning (arrow keys / WASD)
    /// and smooth tracking of a dynamic target (e.g., player or boss).
    /// </summary>
    public override void _PhysicsProcess(double delta)
    {
        Vector2 input = Godot.Input.GetVector(
            "camera_pan_left", "camera_pan_right",
            "camera_pan_up", "camera_pan_down"
        );

        if (input.LengthSquared() > 0)
        {
            // Normalizing keeps diagonal panning at the same speed as straight panning.
            _camera.Position += input.Normalized() * CameraMoveSpeed * (float)delta;
        }
        else if (Target != null)
        {
            // The blend factor depends on the frame time. At 60 ticks and a speed of 5, each tick
            // closes about 8% of the remaining gap.
            _camera.Position = _camera.Position.Lerp(Target.GetCameraFocusPosition(), (float)delta * TargetLerpSpeed);
        }

        ClampToSimulation();
        // Rounding after the clamp keeps the camera on whole pixels, so pixel art does not
        // shimmer.
        _camera.Position = _camera.Position.Round();
    }

    // === CLEANUP ===
    public override void _ExitTree()
    {
        if (_input != null)
        {
            _input.OnCameraZoomIn -= HandleZoomIn;
            _input.OnCameraZoomOut -= HandleZoomOut;
            _input.OnPause -= HandleRecenter;
        }
        
        Globals.SimulationSizeChanged -= OnSimulationSizeChanged;
        // Only the active instance clears the static reference, so a freed duplicate leaves it
        // intact.
        if (Instance == this) Instance = null;
    }

    // === EVENT HANDLERS ===
    private void OnSimulationSizeChanged(int w, int h)
    {
        CenterOnWorld();
    }

    // === API ===
    /// <summary>
    /// Centers the camera on the simulation grid.
    /// </summary>
    public void CenterOnWorld()
    {
        _camera.Position = SimBounds.GetCenter();
        ClampToSimulation();
    }

    /// <summary>
    /// Hard-clamps camera position so the viewport never exceeds the simulation bounds.
    /// If the viewport is wider/taller than the simulation, centers on that axis.
    /// </summary>
    // === INTERNAL ===
    private void ClampToSimulation()
    {
        float s = _camera.Zoom.X;
        // This is the half-size of the view in world units. For example, a 1280-wide viewport at
        // zoom 2 gives halfView.X = 320.
        Vector2 halfView = GetViewport().GetVisibleRect().Size / (2f * s);
        Vector2 pos = _camera.Position;
        Rect2I simB = SimBounds;

        // When the view spans the whole axis, the clamp's minimum would exceed its maximum, so the
        // camera centers on that axis instead.
        if (halfView.X * 2 >= simB.Size.X)
        {
            pos.X = simB.GetCenter().X;
        }
        else
        {
            pos.X = Mathf.Clamp(pos.X, simB.Position.X + halfView.X, simB.End.X - halfView.X);
        }

        if (halfView.Y * 2 >= simB.Size.Y)
        {
            pos.Y = simB.GetCenter().Y;
        }
        else
        {
            pos.Y = Mathf.Clamp(pos.Y, simB.Position.Y + halfView.Y, simB.End.Y - halfView.Y);
        }

        _camera.Position = pos;
    }

    // === CAMERA HELPERS ===
    /// <summary>
    /// Converts a screen-space coordinate (e.g. actual display pixels) to world space.
    /// Useful for click raycasting into the physics grid.
    /// </summary>
    public Vector2 ScreenToWorld(Vector2 screenPos)
    {
        return GetCanvasTransform().AffineInverse() * screenPos;
    }

    /// <summary>
    /// Converts world space to screen space coordinates.
    /// </summary>
    public Vector2 WorldToScreen(Vector2 worldPos)
    {
        return GetCanvasTransform() * worldPos;
    }

    // --- Zoom handlers ---
    // Zooming in halves PixelScale, which doubles the camera zoom.
    private void HandleZoomIn() => HandleZoomStep(-1);
    private void HandleZoomOut() => HandleZoomStep(1);
    private void HandleRecenter() => CenterOnWorld();

    /// <summary>
    /// Safe zoom step using discrete doubling. Maintains mouse-centric zoom anchoring.
    /// </summary>
    private void HandleZoomStep(int step)
    {
        if (step == 0) return;

        float desired = Mathf.Clamp(PixelScale * Mathf.Pow(2f, step), MinScale, MaxScale);
        // At MinScale or MaxScale the clamp leaves the scale unchanged, so no event fires and the
        // camera does not move.
        if (Mathf.IsEqualApprox(desired, PixelScale)) return;

        Vector2 mouseP = GetViewport().GetMousePosition();
        Vector2 beforeW = ScreenToWorld(mouseP);

        ApplyScale(desired);
        Vector2 afterW = ScreenToWorld(mouseP);

        // Shifting by the world-space drift keeps the point under the mouse fixed on screen, so
        // the zoom is anchored at the cursor. The two ScreenToWorld calls must surround
        // ApplyScale.
        _camera.Position += (beforeW - afterW);
        ClampToSimulation();
    }

    private void ApplyScale(float scale)
    {
        PixelScale = scale;
        // Zoom is the inverse of PixelScale. For example, a scale of 0.5 gives a zoom of 2, so one
        // world unit spans two screen pixels. Doubling PixelScale therefore halves the zoom and
        // shows more of the world.
        _camera.Zoom = new Vector2(1f / scale, 1f / scale);
        OnPixelScaleChanged?.Invoke(scale);
    }
}
