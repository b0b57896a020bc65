/*
 * Contract for any object that can report a Godot Vector2 position for a camera to focus on.
 */
using Godot;

public interface ICameraTarget
{
    Vector2 GetCameraFocusPosition();
}
