using System;
using System.Diagnostics.CodeAnalysis;

namespace MagicPixelEngine
{
    /// <summary>
    /// Material category stored as a single byte.
    /// </summary>
    public enum MatCat : byte
    {
        /// <summary>
        /// Stored in a single byte; new categories must stay within 0–255.
        /// </summary>
        Solid   = 0,
        Powder  = 1,
        Liquid  = 2,
        Fire    = 3,  // burning gas
        Vapor   = 4,  // all non-burning gases: steam, smoke, poison gas
        Ice     = 5,
        Cosmetic = 6
    }

    /// <summary>
    /// Material-level flags tracking environmental state.
    /// </summary>
    [Flags]
    public enum MatFx : byte
    {
        /// <summary>
        /// Powers of two so states can be combined; at most eight fit in the byte.
        /// </summary>
        None       = 0,
        Burnt      = 1 << 0,
        Wet        = 1 << 1,
        Sparkle    = 1 << 2,
        Emissive   = 1 << 3,
        Refract    = 1 << 4,   // distorts background instead of drawing over it
        Additive   = 1 << 5,   // light accumulation on its shader path
        NoTexture  = 1 << 6    // render as solid color; skip vertex-displacement shader
    }

    public enum MaterialType : byte
    {
        /// <summary>
        /// EMPTY is zero, so a default-initialised material reads as EMPTY.
        /// </summary>
        EMPTY = 0,
        ACID = 1,
        ACID_STEAM = 2,
        ASH = 3,
        BLOOD = 4,
        BLOOD_ACID = 5,
        BLOOD_STEAM = 6,
        BLOOD_WATER = 7,
        BLUE_FIRE = 8,
        BONE = 9,
        COSMETIC = 10,
        DECORATIVE = 11,
        DIRTY = 12,
        FABRIC = 13,
        FIRE = 14,
        FLESH = 15,
        GAS = 16,
        HARDWOOD = 17,
        ICE = 18,
        LAVA = 19,
        LIQUID = 20,
        OIL = 21,
        PLATFORM = 22,
        RED_FIRE = 23,
        ROCK = 24,
        SAND = 25,
        SMOKE = 26,
        SNOW = 27,
        SOLID = 28,
        STATIC = 29,
        STEAM = 30,
        WATER = 31,
        WOOD = 32,
        RED_SLIME_ICE = 33,
        EXPLOSION = 34,
        METAL = 35,
        ALCOHOL = 36,
        POISON = 37,
        GUNPOWDER = 38,
        SPORE = 39,
        GRASS = 40,
        BRIMSTONE = 41,
        DYNAMITE = 42,

        // No material, like EMPTY.
        AIR = EMPTY,
        BLANK = EMPTY
    }
}
