/*
 * Holds per-user settings in a Godot resource, whose exported properties the engine serializes
 * when saving and loading.
 */
using Godot;
using MagicPixelEngine;

[GlobalClass]
public partial class UserSettings : Resource
{
    [Export]
    public string BackgroundPath { get; set; } = "";

    [Export]
    public MaterialType LastMaterial { get; set; }
    
    [Export]
    public int Version { get; set; } = 4;

    /// <summary>
    /// Starts as an empty array rather than null.
    /// </summary>
    [Export]
    public Godot.Collections.Array<MaterialType> Recent { get; set; } = new();
}
