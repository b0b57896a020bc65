using System;
using System.Diagnostics.CodeAnalysis;

/// <summary>
/// Stored in the uint MagicData.Flags field, so every bit up to 31 fits there.
/// </summary>
[Flags]
public enum PixelFlags : uint
{
    None = 0,
    IsSolid = 1 << 0,
    IsLiquid = 1 << 1,
    IsGas = 1 << 2,
    IsFlammable = 1 << 3,
    IsFreezable = 1 << 4,
    IsMeltable = 1 << 5,
    IsEvaporable = 1 << 6,
    IsFire = 1 << 7,
    IsHeatSource = 1 << 8,
    IsColdSource = 1 << 9,
    MoveWithParent = 1 << 10,
    MoveWithChildren = 1 << 11,
    IsPlatform = 1 << 12,
    IsSpritePixel = 1 << 13,
    IsDecorative = 1 << 14,
    LastMoveHorizontal = 1 << 15,
    IsWet = 1 << 16,
    IsBurnt = 1 << 17,
    NoTexture = 1 << 18,
    IsStatic = 1 << 19,
    IsDestroyed = 1 << 20,
    EmitsLight = 1 << 21,
    NON_ENTITY_PIXEL = 1 << 22
}
