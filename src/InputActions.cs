/// <summary>
/// Central table of Godot input action names, so code can refer to actions through constants
/// instead of repeating string literals. Actions are matched by name at runtime, so changing a
/// value here without renaming the matching input-map action is not caught at compile time.
/// Constant names and values do not always match: the Aim constants hold the camera_ names, while
/// the Camera constants hold the camera_pan_ names. The Debug group covers toggles for the
/// simulation, AI, free camera, slow motion, god mode and bounds overlays, plus body, teleport,
/// material-spawning and painting actions.
/// </summary>
public static class InputActions
{
    public const string MoveLeft = "move_left";
    public const string MoveRight = "move_right";
    public const string Jump = "jump";
    public const string Crouch = "crouch";
    public const string Dash = "dash";
    public const string UseCard1 = "use_card_1";
    public const string UseCard2 = "use_card_2";
    public const string Interact = "interact";
    public const string ZoomIn = "zoom_in";
    public const string ZoomOut = "zoom_out";
    public const string AimLeft = "camera_left";
    public const string AimRight = "camera_right";
    public const string AimUp = "camera_up";
    public const string AimDown = "camera_down";
    public const string CameraLeft  = "camera_pan_left";
    public const string CameraRight = "camera_pan_right";
    public const string CameraUp    = "camera_pan_up";
    public const string CameraDown  = "camera_pan_down";
    public const string Inventory = "inventory";
    public const string Pause = "pause";
    public const string ToolSizeUp = "tool_size_up";
    public const string ToolSizeDown = "tool_size_down";
    public const string DebugToggleSimulation = "debug_toggle_simulation";
    public const string DebugToggleAI = "debug_toggle_ai";
    public const string DebugFreeCamera = "debug_free_camera";
    public const string DebugToggleSlowMo = "debug_toggle_slow_mo";
    public const string DebugToggleGodMode = "debug_toggle_god_mode";
    public const string DebugForceSkeleton = "debug_force_skeleton";
    public const string DebugRestoreBody = "debug_restore_body";
    public const string DebugTeleportToCursor = "debug_teleport_to_cursor";
    public const string DebugSpawnWater = "debug_spawn_water";
    public const string DebugSpawnSand = "debug_spawn_sand";
    public const string DebugSpawnFire = "debug_spawn_fire";
    public const string DebugSpawnAcid = "debug_spawn_acid";
    public const string DebugPaint = "debug_paint";
    public const string DebugToggleFragBounds  = "debug_toggle_frag_bounds";
    public const string DebugToggleChunkBounds = "debug_toggle_chunk_bounds";
    public const string DebugToggleDirtyRects  = "debug_toggle_dirty_rects";
}
