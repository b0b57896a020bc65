using System;
using System.Collections.Generic;
using Godot;

/// <summary>
/// Reads a tiny “palette map” image whose height is exactly 2 px.
/// Row 0 (top) = source colour,  Row 1 = replacement colour.
/// </summary>
public sealed class ColourMap
{
    private readonly Dictionary<int, Color> _map = new();

    public ColourMap(string imagePath)
    {
        var texture = GD.Load<Texture2D>(imagePath);
        if (texture == null) throw new ArgumentException($"Could not load image at {imagePath}");

        var img = texture.GetImage();
        if (img == null) throw new ArgumentException($"Could not get image data from texture at {imagePath}");

        if (img.GetHeight() != 2)
            throw new ArgumentException($"{imagePath} must be exactly 2 px high (got {img.GetHeight()})");

        int w = img.GetWidth();
        for (int x = 0; x < w; x++)
        {
            var src = img.GetPixel(x, 0);
            var dst = img.GetPixel(x, 1);
            // Alpha is dropped from the key, and when a source colour appears in several columns
            // the rightmost one wins.
            _map[Int24(src)] = dst;
        }
    }

    /// <summary>Returns true if the RGB24 int is in the map.</summary>
    public bool TryMap(int tagRgb, out Color mapped) => _map.TryGetValue(tagRgb, out mapped);

    /// <summary>
    /// Packs a colour as 0xRRGGBB with each channel rounded to 0–255, e.g. (1, 0.2, 0) gives
    /// 0xFF3300; TryMap callers must use this packing.
    /// </summary>
    private static int Int24(Color c)
    {
        int r = (int)Mathf.Round(c.R * 255);
        int g = (int)Mathf.Round(c.G * 255);
        int b = (int)Mathf.Round(c.B * 255);
        return (r << 16) | (g << 8) | b;
    }
}
