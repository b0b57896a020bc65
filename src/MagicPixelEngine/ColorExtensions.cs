/*
 * Adds a Lerp overload for Godot colors that takes a double and narrows it to float.
 */
using Godot;

namespace MagicPixelEngine;

public static class ColorExtensions
{
    public static Godot.Color Interpolate(this Godot.Color a, Godot.Color b, double t)
    {
        return a.Lerp(b, (float)t);
    }
}
