using Godot;

/// <summary>
/// Autoload for controller rumble: the brush's erase loop and the dynamite's blast.
/// </summary>
public partial class Haptics : Node
{
    public static Haptics Instance { get; private set; }

    /// <summary>
    /// The first controller.
    /// </summary>
    private const int Device = 0;

    public override void _EnterTree()
    {
        Instance = this;
    }

    public override void _ExitTree()
    {
        if (Instance == this) Instance = null;
    }

    /// <summary>
    /// Rumbles until StopDig: low drives the strong (low-frequency) motor, high the weak one.
    /// Godot ignores magnitudes above 1, so the brush's 1.1 is capped.
    /// </summary>
    public void StartDigLoop(float low, float high)
    {
        // A duration of 0 keeps the vibration running until it is stopped.
        Input.StartJoyVibration(Device, Mathf.Min(high, 1f), Mathf.Min(low, 1f), 0f);
    }

    public void StopDig()
    {
        Input.StopJoyVibration(Device);
    }

    public void Explosion(float magnitude, float duration)
    {
        Input.StartJoyVibration(Device, Mathf.Min(magnitude, 1f), Mathf.Min(magnitude, 1f), duration);
    }
}
