using Godot;

namespace MagicPixelEngine;

/// <summary>
/// Pixel intrinsic data - "Data First" philosophy.
/// All material and behavioral properties reside here.
/// </summary>
public struct MagicData
{
    public Color Color;

    // Hot fields (vectors)
    public Vector2I Velocity;
    public Vector2I CurrentPosition;

    // Hot fields (32 bit)
    public uint Flags;
    /// <summary>
    /// Holds the absolute expiration frame when scheduled through LifetimeManager, and 0 when there
    /// is none.
    /// </summary>
    public uint Ttl;            // Time to live or current lifetime counter
    public uint ScheduledFrame; // Target frame for event-driven behaviors
    /// <summary>
    /// Set to the current frame on update, so a pixel moved into a later pass is not processed
    /// twice.
    /// </summary>
    public uint LastProcessedFrame; // Anti-repeat guard: avoids double-processing in Margolus passes

    // Hot fields 16 bit
    public short Health;        // Structural hit points
    public short Damage;          // Damage dealt to targets
    public short Temperature;   // Thermal energy level
    public short Density;       // Mass per unit volume

    // Warm fields
    public byte ScheduleId;     // Incremented on each expiration schedule to invalidate stale entries
    public byte ExecutionScheduleId; // Tracks multiple time-sensitive events for the same entity

    // Cold (rarely changed, single byte)
    public MaterialType Material;
    public byte GroupId;        // Used for selective updates (liquids, solids, etc.)
    public byte StackingOrder;  // Determines Top/Bottom of gas stacks
    public bool PropagateToChildren; // Should parent transfer flags to derived structures?
    /// <summary>
    /// Lava also drives this counter upward while setting IsBurnt, so it does not only mean water.
    /// </summary>
    public byte WetnessCounter; // Moisture level (0-255: 0=Dry, 255=Saturated)
    public byte StateParam; // General auxiliary state parameter (0-255)

    /// <summary>
    /// Gets a default-initialized MagicData with propagation enabled.
    /// </summary>
    public static MagicData GetDefault() => new() { PropagateToChildren = true };
}
