/*
 * Maps a material to a coarse shading category plus effect flags through one static switch.
 * Callers get both results through out parameters. Nothing is stored between calls, so calls can
 * come in any order.
 */
using System.Runtime.CompilerServices;

namespace MagicPixelEngine;

public static class MaterialShading
{
    public static void ToCategoryAndFlags(
        MaterialType m,
        out MatCat cat,
        out MatFx fx)
    {
        // Clearing fx first lets each case add its flags with |= and leaves every category without
        // flags at None.
        fx = MatFx.None;
        switch (m)
        {
            case MaterialType.ASH:
            case MaterialType.SAND:
            case MaterialType.SNOW:
                cat = MatCat.Powder;
                break;
            case MaterialType.ACID:
            case MaterialType.BLOOD:
            case MaterialType.BLOOD_WATER:
            case MaterialType.LIQUID:
            case MaterialType.OIL:
            case MaterialType.WATER:
                cat = MatCat.Liquid;
                // For example, WATER gives Liquid with just Refract set.
                fx |= MatFx.Refract;
                break;
            case MaterialType.BLUE_FIRE:
            case MaterialType.FIRE:
            case MaterialType.LAVA:
            case MaterialType.RED_FIRE:
                cat = MatCat.Fire;
                // FIRE gives Fire with Emissive and Additive both set in one value.
                fx |= MatFx.Emissive | MatFx.Additive;
                break;
            case MaterialType.ACID_STEAM:
            case MaterialType.BLOOD_STEAM:
            case MaterialType.GAS:
            case MaterialType.SMOKE:
            case MaterialType.STEAM:
                cat = MatCat.Vapor;
                break;
            case MaterialType.ICE:
                cat = MatCat.Ice;
                // Ice is the only category that gets Sparkle.
                fx |= MatFx.Sparkle;
                break;
            case MaterialType.BONE:
            case MaterialType.DIRTY:
            case MaterialType.FABRIC:
            case MaterialType.FLESH:
            case MaterialType.HARDWOOD:
            case MaterialType.PLATFORM:
            case MaterialType.ROCK:
            case MaterialType.SOLID:
            case MaterialType.STATIC:
            case MaterialType.WOOD:
            case MaterialType.METAL:
                cat = MatCat.Solid;
                break;
            case MaterialType.COSMETIC:
            case MaterialType.DECORATIVE:
                cat = MatCat.Cosmetic;
                break;
            // Any material not listed falls back to Solid with no flags, the same result as ROCK
            // or METAL.
            default:
                cat = MatCat.Solid;
                break;
        }
    }
}
