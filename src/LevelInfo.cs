/*
 * Immutable value describing one level: its scene plus optional icon, background, lock state and
 * per-material colors.
 */
using System.Collections.Generic;
using Godot;
using MagicPixelEngine;
/// <summary>
/// Optional members default to null or false, so a level needs only id, name and scene.
/// </summary>
public readonly record struct LevelInfo(
    string Id,
    string DisplayName,
    PackedScene Scene,
    Texture2D Icon = null,
    Texture2D BackgroundTexture = null,
    bool Locked = false,
    Godot.Collections.Dictionary<MaterialType, Color> ColorOverrides = null);
