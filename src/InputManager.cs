using Godot;
using System;

/// <summary>
/// Autoload that turns the input map's actions (see InputActions) into the events and aim/move
/// state the brush, camera, panels and avatar read.
/// </summary>
public partial class InputManager : Node
{
    public static InputManager Instance { get; private set; }

    public event Action OnJump;
    public event Action OnDash;
    public event Action OnUseCard1;
    public event Action OnUseCard2;
    public event Action OnInteract;
    public event Action OnToolSizeUp;
    public event Action OnToolSizeDown;
    public event Action OnCameraZoomIn;
    public event Action OnCameraZoomOut;
    public event Action OnPause;
    public event Action OnDebugToggleFragBounds;
    public event Action OnDebugToggleChunkBounds;
    public event Action OnDebugToggleDirtyRects;

    /// <summary>
    /// Screen pixels per second that the aim actions move the aim point.
    /// </summary>
    [Export] public float ControllerAimSpeed { get; set; } = 200.0f;

    /// <summary>
    /// World position the player aims at: the aim point in screen space through the canvas
    /// transform, so it follows the camera's pan and zoom.
    /// </summary>
    public Vector2 AimPosition { get; private set; }

    public Vector2 MoveVector => new Vector2(Input.GetAxis(InputActions.MoveLeft, InputActions.MoveRight), 0f);

    public bool IsJumpHeld => Input.IsActionPressed(InputActions.Jump);

    private Vector2 _aimScreen;
    private Vector2 _lastMouse;
    private bool _usingController;

    public override void _EnterTree()
    {
        Instance = this;
    }

    public override void _ExitTree()
    {
        if (Instance == this) Instance = null;
    }

    public override void _Process(double delta)
    {
        // The aim comes first, so the events' handlers read this frame's AimPosition.
        UpdateAim(delta);

        Fire(InputActions.Jump, OnJump);
        Fire(InputActions.Dash, OnDash);
        Fire(InputActions.UseCard1, OnUseCard1);
        Fire(InputActions.UseCard2, OnUseCard2);
        Fire(InputActions.Interact, OnInteract);
        Fire(InputActions.ToolSizeUp, OnToolSizeUp);
        Fire(InputActions.ToolSizeDown, OnToolSizeDown);
        Fire(InputActions.ZoomIn, OnCameraZoomIn);
        Fire(InputActions.ZoomOut, OnCameraZoomOut);
        Fire(InputActions.Pause, OnPause);
        Fire(InputActions.DebugToggleFragBounds, OnDebugToggleFragBounds);
        Fire(InputActions.DebugToggleChunkBounds, OnDebugToggleChunkBounds);
        Fire(InputActions.DebugToggleDirtyRects, OnDebugToggleDirtyRects);
    }

    /// <summary>
    /// True once the aim actions have moved the aim point, until the pointer moves again.
    /// </summary>
    public bool IsUsingController() => _usingController;

    private static void Fire(string action, Action handler)
    {
        if (Input.IsActionJustPressed(action))
            handler?.Invoke();
    }

    private void UpdateAim(double delta)
    {
        var viewport = GetViewport();
        Vector2 mouse = viewport.GetMousePosition();
        Vector2 aim = Input.GetVector(InputActions.AimLeft, InputActions.AimRight, InputActions.AimUp, InputActions.AimDown);

        if (aim != Vector2.Zero)
        {
            // The stick moves the aim point on screen from where it is, kept inside the view.
            _usingController = true;
            Rect2 rect = viewport.GetVisibleRect();
            _aimScreen += aim * ControllerAimSpeed * (float)delta;
            _aimScreen.X = Mathf.Clamp(_aimScreen.X, rect.Position.X, rect.End.X);
            _aimScreen.Y = Mathf.Clamp(_aimScreen.Y, rect.Position.Y, rect.End.Y);
        }
        else if (!_usingController || mouse != _lastMouse)
        {
            // Moving the pointer hands the aim back to it.
            _usingController = false;
            _aimScreen = mouse;
        }
        _lastMouse = mouse;

        // Recomputed every frame, so a camera pan or zoom moves the world aim under a still pointer.
        AimPosition = viewport.CanvasTransform.AffineInverse() * _aimScreen;
    }
}
