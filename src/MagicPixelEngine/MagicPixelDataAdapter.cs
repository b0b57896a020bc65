/*
 * Converts pixel data into shader values: temperature and age scaled to 0..1, and whether the
 * pixel emits light. Each measure comes in two forms. One takes a pixel and returns 0 or false for
 * null. The other reads a MagicData passed by reference.
 */
using Godot;

namespace MagicPixelEngine;

/// <summary>
/// Data adapter extracting normalized shader values from pixel data.
/// Static, so it also reads a MagicData struct directly.
/// </summary>
public static class MagicPixelDataAdapter
{
    private const float TempMinC = -200f;
    private const float TempMaxC =  600f;
    /// <summary>
    /// The span is 800 degrees, mapping -200 to 0 and 600 to 1.
    /// </summary>
    private const float TempSpan =  TempMaxC - TempMinC;


    public static float GetTemperature01(MagicPixel p)
    {
        if (p == null) return 0f;
        // For example, a temperature of 200 gives (200 + 200) / 800 = 0.5. Values outside
        // -200..600 clamp to 0 or 1.
        return Mathf.Clamp((p.Data.Temperature - TempMinC) / TempSpan, 0f, 1f);
    }

    public static float GetAge01(MagicPixel p)
    {
        if (p == null) return 0f;
        const float LEN = 255;
        float t = p.Data.Ttl;
        // A Ttl of 0 gives an age of 1, and 51 gives 0.8. Any Ttl of 255 or more gives 0.
        return 1f - Mathf.Clamp(t / LEN, 0f, 1f);
    }

    public static bool IsEmissive(MagicPixel p)
    {
        if (p == null) return false;
        MagicData d = p.Data;
        bool byFlag     = (d.Flags & (uint)PixelFlags.EmitsLight) != 0;
        bool byMaterial =
            d.Material == MaterialType.FIRE     ||
            d.Material == MaterialType.RED_FIRE ||
            d.Material == MaterialType.BLUE_FIRE||
            d.Material == MaterialType.LAVA;
        // Either the EmitsLight flag or one of the fire or lava materials is enough.
        return byFlag || byMaterial;
    }

    public static float GetTemperature01(in MagicData d) =>
        Mathf.Clamp((d.Temperature - TempMinC) / TempSpan, 0f, 1f);

    public static float GetAge01(in MagicData d)
    { 
        const float LEN = 255;
        float t = d.Ttl;
        return 1f - Mathf.Clamp(t / LEN, 0f, 1f);
        }


    public static bool IsEmissive(in MagicData d)
    {
        bool byFlag = (d.Flags & (uint)PixelFlags.EmitsLight) != 0;
        bool byMat  = d.Material is MaterialType.FIRE or MaterialType.RED_FIRE
                                  or MaterialType.BLUE_FIRE or MaterialType.LAVA;
        return byFlag || byMat;
    }
}
