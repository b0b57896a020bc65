using Godot;
using System.Collections.Generic;

namespace MagicPixelEngine;

/// <summary>
/// Centralized registry for flame palettes and visual properties.
/// Decouples MagicPixel model from rendering/logic details like flame coloring.
/// </summary>
public static class FlamePropertiesRegistry
{
    /// <summary>
    /// Keyed by material; Get falls back to the FIRE entry, so FIRE must always be registered here.
    /// </summary>
    private static readonly Dictionary<MaterialType, FlameProperties> _properties = new();

    static FlamePropertiesRegistry()
    {
        // Fire Palette: Dark Red -> Orange -> Yellow-White
        _properties[MaterialType.FIRE] = new FlameProperties
        {
            Palette = new Color[] { new Color(0.8f, 0.2f, 0, 1), new Color(1, 0.5f, 0, 1), new Color(1, 0.9f, 0.2f, 1) }
        };

        // The third RED_FIRE color uses the three-argument Color constructor, which leaves alpha
        // at its default.
        _properties[MaterialType.RED_FIRE] = new FlameProperties
        {
            Palette = new Color[] { new Color(0.843f, 0.208f, 0.008f, 1), new Color(0.988f, 0.392f, 0, 1), new Color(0.980f, 0.753f, 0), }
        };

        _properties[MaterialType.BLUE_FIRE] = new FlameProperties
        {
            Palette = new Color[] { new Color(0.2f, 0.4f, 1f, 1f), new Color(0.4f, 0.7f, 1f, 1f), new Color(0.7f, 0.9f, 1f, 1f) }
        };
    }

    /// <summary>
    /// Gets flame properties for the specified material. Defaults to standard fire if not found.
    /// </summary>
    public static FlameProperties Get(MaterialType fireMaterialType)
    {
        // The fallback lookup is evaluated on every call, even when the key exists.
        return _properties.GetValueOrDefault(fireMaterialType, _properties[MaterialType.FIRE]);
    }
}
