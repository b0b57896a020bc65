/*
 * Moves a brush to the aim point and, while "use_card_1" is held, the pointer is not over UI and
 * the simulation is not paused, writes the chosen material into the simulation's cell buffer each
 * frame. The aim point is the mouse aim position, or a screen-space offset from the camera target
 * when a controller is in use. _Ready waits for the simulation manager before it caches references
 * and wires up the element selector, the brush UI node and the pause signal. Until that finishes,
 * _input stays null and _Process does nothing. The setters emit signals so that listeners follow
 * size, format, material and explosion cooldown changes.
 */
using MagicPixelEngine;
using Godot;
using System;

public partial class Brush : Node2D
{
    // =============================
    // EXPORTED CONFIGURATION
    // =============================

    [ExportGroup("Brush")]

    [Export(PropertyHint.Range, "1,512,1,or_greater")]
    public int BrushSize { get; private set; } = 3;
    [Export] public BrushFormat Format { get; private set; } = BrushFormat.CIRCLE;
    [Export] public MaterialType MaterialType { get; private set; } = MaterialType.WOOD;

    [ExportGroup("Input")]

    [Export(PropertyHint.Range, "0.05,1.0,0.01")]
    public float InputSchemeSwitchDelay { get; set; } = 0.25f;
    [Export] public float ControllerAimSpeed { get; set; } = 200.0f;
    [Export(PropertyHint.Range, "0.0,0.9,0.01")]
    public float ControllerAimDeadzone { get; set; } = 0.15f;


    [ExportGroup("UI (NodePaths)")]

    [Export] public NodePath ElementSelectorPath { get; set; }
    [Export] public NodePath BrushUIPath { get; set; }

    /// <summary>
    /// Seconds between dynamite spawns; _explosionRemaining counts down in _Process and blocks
    /// EXPLOSION painting while it is above zero.
    /// </summary>
    private float _explosionCooldown = 2.0f;
    private float _explosionRemaining;
    private bool _isMouseOverUI;
    /// <summary>
    /// Screen-space offset of the controller cursor from the character, reset to (100, 0) whenever
    /// input switches back to mouse.
    /// </summary>
    private Vector2 _controllerOffset = new Vector2(100, 0);

    // =============================
    // READONLY / STATE
    // =============================
    private Simulation _simulation;
    private InputManager _input;
    private Camera2D _camera;
    private Viewport _viewport;
    private bool _enabled = true;
    private bool _usingController;
    /// <summary>
    /// Counts down every frame and may go negative; a scheme switch is accepted only once it
    /// reaches zero or less.
    /// </summary>
    private float _schemeCooldown;

    /// <summary>
    /// Tracks whether the dig haptic loop is running, so StartDigLoop and StopDig are each called
    /// once per transition.
    /// </summary>
    private bool _digging;

    private ICameraTarget _characterCameraTarget;
    private ElementSelector _elementSelector;
    private Node _brushUiNode;

    /// <summary>
    /// Stored so the same Callable instances can be checked and disconnected in
    /// UnsubscribeFromSignals.
    /// </summary>
    private Callable _cbBrushSize;
    private Callable _cbBrushFormat;

    // =============================
    // LIFECYCLE
    // =============================
    public override async void _Ready()
    {
        // Polls once per frame until the singleton exists, then waits for Initialized only if
        // initialization has not happened yet.
        while (SimulationManager.Instance == null)
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

        if (!SimulationManager.Instance.IsInitialized)
            await ToSignal(SimulationManager.Instance, SimulationManager.SignalName.Initialized);

        _input = InputManager.Instance;
        _simulation = SimulationManager.Instance.Simulation;
        _viewport = GetViewport();
        _camera = _viewport?.GetCamera2D();

        if (!ElementSelectorPath.IsEmpty)
            _elementSelector = GetNodeOrNull<ElementSelector>(ElementSelectorPath);

        if (!BrushUIPath.IsEmpty)
            _brushUiNode = GetNodeOrNull<Node>(BrushUIPath);

        SubscribeToSignals();

        ZIndex = 100;
        QueueRedraw();
    }

    public override void _Process(double delta)
    {
        if (!_enabled || _input == null)
            return;

        // The camera may not exist at ready time, so it is fetched lazily here.
        if (_camera == null)
            _camera = GetViewport()?.GetCamera2D();

        if (_camera == null)
            return;

        // Re-read every frame, which overwrites any target set through SetCharacterCameraTarget.
        _characterCameraTarget = CameraManager.Instance?.Target;

        _schemeCooldown -= (float)delta;

        bool useController = _input.IsUsingController();
        // With InputSchemeSwitchDelay at 0.25, a switch blocks any further switch for at least
        // 0.25 s, even if the device report keeps flipping.
        if (useController != _usingController && _schemeCooldown <= 0f)
        {
            _usingController = useController;
            _schemeCooldown = InputSchemeSwitchDelay;

            if (!_usingController)
                _controllerOffset = new Vector2(100, 0);
        }

        // Controller placement needs a character to anchor to; without one the brush uses
        // AimPosition even in controller mode.
        if (_usingController && _characterCameraTarget != null)
            UpdateControllerPosition(delta);
        else
            GlobalPosition = _input.AimPosition;

        QueueRedraw();



        // Runs every frame while the action is held, so holding the button keeps repainting the
        // cells under the brush.
        if (!_isMouseOverUI && Input.IsActionPressed("use_card_1") &&
            !(SimulationManager.Instance?.Paused ?? false))
        {
            HandleHaptics(true);
            PaintAtCurrentPosition();
        }
        else
        {
            HandleHaptics(false);
        }

        _explosionRemaining = Mathf.Max(0f, _explosionRemaining - (float)delta);
    }

    public override void _Draw()
    {
        if (!_enabled) return;

        // BrushSize is the diameter in world units. Line width is divided by zoom so the outline
        // stays about one screen pixel wide: at zoom 4 the width is 0.25.
        float radius = BrushSize * 0.5f;
        Color color = new Color(1f, 1f, 1f, 0.4f);

        float zoom = _camera?.Zoom.X ?? 1f;
        float width = 1f / Mathf.Max(0.001f, zoom);

        if (Format == BrushFormat.CIRCLE)
        {
            // BrushSize 3 gives 32 segments and 200 gives 96.
            int segments = Mathf.Clamp(BrushSize, 32, 96);
            DrawArc(Vector2.Zero, radius, 0f, Mathf.Tau, segments, color, width, false);
        }
        else
        {
            // A square of side BrushSize centred on the node's origin, matching the cells
            // PaintAtCurrentPosition scans.
            Rect2 rect = new Rect2(
                -radius,
                -radius,
                BrushSize,
                BrushSize
            );
            DrawRect(rect, color, false, width);
        }
    }

    public override void _ExitTree()
    {
        UnsubscribeFromSignals();
        // Keeps the dig rumble from outliving the node.
        if (_digging)
            HandleHaptics(false);
    }

    // =============================
    // UI Events
    // =============================
    public void OnMouseEnteredUI() => _isMouseOverUI = true;
    public void OnMouseExitedUI() => _isMouseOverUI = false;

    // =============================
    // SIGNALS
    // =============================
    private void SubscribeToSignals()
    {
        if (_elementSelector != null)
        {
            _elementSelector.ElementChosen += HandleMaterialChanged;
            // Syncs the brush with the selector at once; SetMaterial emits only if the material
            // actually differs.
            SetMaterial(_elementSelector.GetCurrentMaterial());
        }

        if (_brushUiNode != null)
        {
            _cbBrushSize = new Callable(this, nameof(OnUiBrushSizeChanged));
            _cbBrushFormat = new Callable(this, nameof(OnUiBrushFormatChanged));

            // The IsConnected checks avoid connecting the same Callable twice.
            if (!_brushUiNode.IsConnected("BrushSizeChanged", _cbBrushSize))
                _brushUiNode.Connect("BrushSizeChanged", _cbBrushSize);

            if (!_brushUiNode.IsConnected("BrushFormatChanged", _cbBrushFormat))
                _brushUiNode.Connect("BrushFormatChanged", _cbBrushFormat);
        }

        SimulationManager.Instance.PausedChanged += OnPausedChanged;
    }

    private void UnsubscribeFromSignals()
    {
        if (_elementSelector != null)
            _elementSelector.ElementChosen -= HandleMaterialChanged;

        if (_brushUiNode != null)
        {
            if (_brushUiNode.IsConnected("BrushSizeChanged", _cbBrushSize))
                _brushUiNode.Disconnect("BrushSizeChanged", _cbBrushSize);
            if (_brushUiNode.IsConnected("BrushFormatChanged", _cbBrushFormat))
                _brushUiNode.Disconnect("BrushFormatChanged", _cbBrushFormat);
        }

        // Guarded against a null singleton, unlike the subscribe path, which runs only after the
        // instance exists.
        if (SimulationManager.Instance != null)
            SimulationManager.Instance.PausedChanged -= OnPausedChanged;

    }

    // =============================
    // CONTROLLER MOVEMENT
    // =============================
    // SYSTEMS
    private void UpdateControllerPosition(double delta)
    {
        if (_camera == null) return;

        // Aim offset
        Vector2 input = Input.GetVector(
            "camera_left",
            "camera_right",
            "camera_up",
            "camera_down"
        );

        // Compared squared to avoid a square root: a deadzone of 0.15 becomes 0.0225.
        float deadSq = ControllerAimDeadzone * ControllerAimDeadzone;

        if (input.LengthSquared() > deadSq)
        {
            // Normalising makes speed independent of stick tilt: 200 units/s over a 0.016 s frame
            // moves the cursor about 3.2.
            input = input.Normalized();
            _controllerOffset += input * ControllerAimSpeed * (float)delta;
        }

        // Character position in screen space
        Vector2 worldChar =
            _characterCameraTarget?.GetCameraFocusPosition() ?? GlobalPosition;

        // The offset lives in screen space, so the character's world position is converted through
        // the canvas transform.
        Vector2 screenChar = ToScreen(worldChar);

        // Final screen position = character + offset
        Vector2 screenPos = screenChar + _controllerOffset;

        // Clamp inside the screen
        Rect2 rect = _viewport?.GetVisibleRect() ??
                     new Rect2(Vector2.Zero, new Vector2(1920, 1080));

        screenPos.X = Mathf.Clamp(screenPos.X, rect.Position.X, rect.End.X);
        screenPos.Y = Mathf.Clamp(screenPos.Y, rect.Position.Y, rect.End.Y);

        // Recalculate offset if clamped
        _controllerOffset = screenPos - screenChar;

        // Convert back to world
        GlobalPosition = ToWorld(screenPos);
    }

    // SYSTEMS
    private void PaintAtCurrentPosition()
    {
        if (_simulation == null) return;

        // Scans a BrushSize × BrushSize block of cells starting at floor(centre − radius).
        // Example: cx 10.2 and size 3 give radius 1.5 and minX floor(8.7) = 8, so x runs 8..10.
        // The circle test uses cell centres: for x = 8, px = 8.5 − 10.2 = −1.7, and 2.89 > 2.25,
        // so that column is skipped when py is 0.
        float cx = GlobalPosition.X;
        float cy = GlobalPosition.Y;
        float radius = BrushSize * 0.5f;

        int minX = Mathf.FloorToInt(cx - radius);
        int minY = Mathf.FloorToInt(cy - radius);

        for (int dx = 0; dx < BrushSize; dx++)
        {
            int x = minX + dx;

            for (int dy = 0; dy < BrushSize; dy++)
            {
                int y = minY + dy;

                if (Format == BrushFormat.CIRCLE)
                {
                    float px = x + 0.5f - cx;
                    float py = y + 0.5f - cy;
                    if (px * px + py * py > radius * radius)
                        continue;
                }

                // Erasing destroys every pixel in the cell and marks it dirty.
                if (MaterialType == MaterialType.EMPTY)
                {
                    ref Cell cell = ref _simulation.Buffer.At(x, y);
                    cell.DestroyAllPixels(_simulation.Buffer, x, y);
                    cell.Dirty = true;
                }
                else if (MaterialType == MaterialType.EXPLOSION)
                {
                    // break only leaves the dy loop. Once a spawn succeeds, later columns hit this
                    // check on their first in-shape cell, so at most one dynamite is placed per
                    // call. A failed spawn lets the next column try again.
                    if (_explosionRemaining > 0f)
                        break;

                    var spawnPos = new Vector2I(x, y);
                    var entityDef = new EntityDefinition
                    {
                        Type = "dynamite",
                        Position = spawnPos,
                    };

                    var placed = _simulation.EntityManager.SpawnFromDefinition(entityDef);
                    if (placed != null)
                    {
                        _explosionRemaining = _explosionCooldown;
                        EmitSignal(SignalName.ExplosionUsed, _explosionCooldown);
                    }

                    break;
                }
                else
                {
                    // A fresh pixel is made for each cell, and it is scheduled only when placement
                    // succeeds.
                    var px = MagicPixelFactory.Make(MaterialType);

                    if (PixelPlacer.TryPlace(px, _simulation.Buffer, x, y))
                        Scheduler.Instance.ScheduleExecution(px, x, y, 1);
                }
            }
        }
    }

    private void HandleHaptics(bool active)
    {
        if (Haptics.Instance == null)
            return;

        if (active && MaterialType == MaterialType.EMPTY)
        {
            if (!_digging)
            {
                _digging = true;
                // Rumble scales with size: size 3 gives 0.25, clamped to 0.3; size 12 gives 1.0;
                // size 24 gives 2, clamped to 1.1.
                float low = Mathf.Clamp(BrushSize / 12f, 0.3f, 1.1f);
                float high = 1.0f;
                Haptics.Instance.StartDigLoop(low, high);
            }
        }
        else
        {
            if (_digging)
            {
                _digging = false;
                Haptics.Instance.StopDig();
            }
        }
    }

    private void OnPausedChanged(bool paused)
    {
        // Stops the rumble as soon as pause begins instead of waiting for the next _Process call.
        if (paused && _digging)
            HandleHaptics(false);
    }

    // ======================================================================
    // PUBLIC API 
    // ======================================================================
    // ===== Brush Config =====

    public void SetMaterial(MaterialType mat)
    {
        // The early return avoids emitting MaterialChanged when nothing changed.
        if (MaterialType == mat)
            return;

        MaterialType = mat;
        EmitSignal(SignalName.MaterialChanged, (byte)MaterialType);
        // When switching to explosion mid-cooldown, the remaining time is re-emitted so listeners
        // can show it.
        if (MaterialType == MaterialType.EXPLOSION && _explosionRemaining > 0f)
            EmitSignal(SignalName.ExplosionUsed, _explosionRemaining);
    }

    public void SetBrushSize(int size)
    {
        // Sizes below 1 become 1; the early return then suppresses redundant redraws and signals.
        size = Math.Max(1, size);

        if (BrushSize == size)
            return;

        BrushSize = size;
        QueueRedraw();
        EmitSignal(SignalName.BrushSizeChanged, BrushSize);
    }

    public void SetBrushFormat(BrushFormat format)
    {
        if (Format == format)
            return;

        Format = format;
        QueueRedraw();
        EmitSignal(SignalName.BrushFormatChanged, (int)Format);
    }

    public void SetVisible(bool isVisible)
    {
        // Only toggles _enabled: _Process stops moving and painting, and the redraw clears the
        // outline.
        _enabled = isVisible;
        QueueRedraw();
    }

    public void SetCharacterCameraTarget(ICameraTarget target) => _characterCameraTarget = target;

    /// <summary>
    /// The canvas transform maps world coordinates to screen coordinates, and its affine inverse in
    /// ToWorld maps them back.
    /// </summary>
    private Vector2 ToScreen(Vector2 world) =>
        (_viewport ?? GetViewport()).CanvasTransform * world;

    private Vector2 ToWorld(Vector2 screen) =>
        (_viewport ?? GetViewport()).CanvasTransform.AffineInverse() * screen;

    // ======================================================================
    // Signal Handlers (typed)
    // ======================================================================
    private void OnUiBrushSizeChanged(long size) => SetBrushSize((int)size);
    private void OnUiBrushFormatChanged(long fmt) => SetBrushFormat((BrushFormat)(int)fmt);
    private void HandleMaterialChanged(MaterialType material) => SetMaterial(material);

    // ======================================================================
    // Signals
    // ======================================================================
    [Signal] public delegate void BrushSizeChangedEventHandler(int newSize);
    [Signal] public delegate void BrushFormatChangedEventHandler(BrushFormat newFormat);
    // byte → MaterialType enum value
    [Signal] public delegate void MaterialChangedEventHandler(MaterialType newMaterial);
    [Signal] public delegate void ExplosionUsedEventHandler(float cooldownSeconds);
}
