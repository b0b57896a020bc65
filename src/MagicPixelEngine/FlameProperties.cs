using Godot;
using System.Collections.Generic;

namespace MagicPixelEngine;

/// <summary>
/// Properties for configuring a flame effect.
/// </summary>
public record FlameProperties
{
    /// <summary>
    /// The list of colors that make up the flame's color gradient.
    /// </summary>
    public IReadOnlyList<Color> Palette { get; init; }
}
