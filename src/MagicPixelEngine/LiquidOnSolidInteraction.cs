using System;
using Godot;

namespace MagicPixelEngine;

public class LiquidOnSolidInteraction : IPixelInteraction
{
    private const int WETTING_INCREMENT = 16;

    /// <summary>
    /// The actor is the liquid and actor.Child is what it rests on; a fire child is handled before
    /// the solid check.
    /// </summary>
    public InteractionResult OnContact(MagicPixel actor, SlidingBuffer buffer, int x, int y)
    {
         // Only interact with pixels that have children
        if (actor.Child == null)
            return InteractionResult.Continue;
        
        // 0. FIRE TO WATER -> Evaporation/Steam Conversion Logic
        if (actor.Child.HasFlag(PixelFlags.IsFire))
        {
            // water is a liquid behavior, so actor.Data.Material is the material of the liquid (water)
            MaterialType waterType = actor.Data.Material;
            short evapTemp = EvaporableCatalog.GetEvaporationTemperature(waterType);
            MaterialType steamType = EvaporableCatalog.GetEvaporatedMaterial(waterType);
            // AIR and short.MaxValue are treated as "no evaporation" markers from the catalog.
            bool hasConversion = steamType != MaterialType.AIR && evapTemp != short.MaxValue;

            // Determine who "has" more heat or if we should convert
            short fireTemp = actor.Child.Data.Temperature;

            // Evaporation needs the fire to be at least as hot as the boiling point; the fire
            // keeps the remainder, e.g. 500 - 100 = 400.
            if (hasConversion && fireTemp >= evapTemp)
            {
                // Water EVAPORATES into Steam. Fire loses the heat spent on evaporation.
                actor.Child.Data.Temperature -= evapTemp; 
                
                // Destroy the water actor, placing Steam there.
                var destroyLiquid = new DestroyAction(buffer, x, y, actor);
                // Steam is placed only if the liquid was actually removed; otherwise control falls
                // through to the solid check below.
                if (destroyLiquid.Execute() == ActionResult.Consumed)
                {
                    PixelPlacer.TryPlace(MagicPixelFactory.Make(steamType), buffer, x, y);
                    return InteractionResult.Consumed;
                }
            }
            else
            {
                // Water STAYS LIQUID / TRANSFERS HEAT. Water wins; Fire MUST also consume its heat into the water.
                actor.Data.Temperature += fireTemp;

                // Fire pixel transfers its heat into the water, thereby extinguishing itself
                new DestroyAction(buffer, x, y, actor.Child).Execute();
                // The fire child is destroyed here, so the solid check below does not apply to it.
                return InteractionResult.Continue;
            }
        }

        if (!actor.Child.HasFlag(PixelFlags.IsSolid))
            return InteractionResult.Continue;

        // A ref is used so the flag and counter writes go to the child's stored struct rather than
        // a copy.
        ref var childData = ref actor.Child.Data;

        // Only wet if it's not burning
        if ((childData.Flags & (uint)PixelFlags.IsBurnt) == 0)
        {
            childData.Flags |= (uint)PixelFlags.IsWet;

            // Additive wetness (caps at 255)
            int nextWetness = childData.WetnessCounter + WETTING_INCREMENT;
            // For example 250 + 16 clamps to 255 instead of wrapping the byte.
            childData.WetnessCounter = (byte)Math.Min(nextWetness, 255);
        }

        return InteractionResult.Continue;
    }
}
