/*
 * Immutable value holding a background's id, texture, optional icon (null by default) and a Locked
 * flag (false by default).
 */
using Godot;

namespace MagicPixel.Godot;

public readonly record struct BackgroundInfo(
    string Id,
    Texture2D Texture,
    Texture2D Icon = null,
    bool Locked = false
);
