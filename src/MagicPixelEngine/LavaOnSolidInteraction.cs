using System;
using Godot;

namespace MagicPixelEngine;

public class LavaOnSolidInteraction : IPixelInteraction
{
    /// <summary>
    /// Added to WetnessCounter on every contact, even after the reset to 100 below.
    /// </summary>
    private const int BURNING_INCREMENT = 32;
    private const short HEAT_TRANSFER = 200; // Amount of heat lava transfers to solids

    public InteractionResult OnContact(MagicPixel actor, SlidingBuffer buffer, int x, int y)
    {
        // Only interact with solids that have children (which include the solid itself)
        if (actor.Child == null || !actor.Child.HasFlag(PixelFlags.IsSolid))
            return InteractionResult.Continue;

        // 1. Trigger wetness if not already burnt (viscous lava coating)
        if (!actor.Child.HasFlag(PixelFlags.IsBurnt))
            actor.Child.Data.WetnessCounter = 100;

        // 2. Set/Refresh IsBurnt explicitly clearing IsWet
        ref var childData = ref actor.Child.Data;
        // The wetness reset above is gated by the IsBurnt check before this line sets the flag, so
        // it happens only on the first burning contact.
        childData.Flags |= (uint)PixelFlags.IsBurnt;
        childData.Flags &= ~(uint)PixelFlags.IsWet;

        // 3. Additional burning accumulation (caps at 255)
        int nextWetness = childData.WetnessCounter + BURNING_INCREMENT;
        // For example 100 + 32 gives 132 on first contact; repeated contacts clamp at 255 instead
        // of wrapping the byte.
        childData.WetnessCounter = (byte)Math.Min(nextWetness, 255);

        // 4. Heat Transfer (Additive)
        int newTemp = childData.Temperature + HEAT_TRANSFER;
        // Clamped so that repeated +200 additions cannot wrap the short into negatives.
        childData.Temperature = (short)Math.Min(newTemp, short.MaxValue);

        return InteractionResult.Continue;
    }
}
