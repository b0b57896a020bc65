/*
 * Plain data holders for scene setup: a SceneDefinition lists EntityDefinitions, which
 * EntityManager.SpawnFromDefinition turns into entities by Type; unset nullable properties fall
 * back to per-type defaults.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Godot;

namespace MagicPixelEngine;

/// <summary>
/// Data-driven scene and entity configuration classes
/// </summary>
public class EntityProperties
{
    // Common properties
    public int? TicksPerFrame { get; set; }
    public int? MoveSpeed { get; set; }
    public bool? AffectedByGravity { get; set; }
    public bool? CanFly { get; set; }
    public int? GravitySpeed { get; set; }

    // Combustible specific properties
    public Dictionary<string, string> ColourMaps { get; set; }
    /// <summary>
    /// Only the X component is read, for guard NPCs.
    /// </summary>
    public Vector2I? DesiredDirection { get; set; }

    // Bomb specific properties
    public string BodySpritePath { get; set; }
    public string FuseSpritePath { get; set; }
    public float? FuseTime { get; set; }
    public int? ExplosionRadius { get; set; }
    public float? ExplosionForce { get; set; }
}

public class EntityDefinition
{
    /// <summary>
    /// Matched case-insensitively; an unknown name logs an error and spawns nothing.
    /// </summary>
    public string Type { get; set; }
    public Vector2I Position { get; set; }
    /// <summary>
    /// May be null, in which case an empty EntityProperties is used so every default applies.
    /// </summary>
    public EntityProperties Properties { get; set; }
}

public class SceneDefinition
{
    public EntityDefinition[] Entities { get; set; }
}
