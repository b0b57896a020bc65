using Godot;
using System;

namespace MagicPixelEngine;

/// <summary>
/// Interaction rules for moving acid liquid; only the first matching rule applies.
/// </summary>
public class AcidLiquidResolver : IInteractionResolver
{
	public ActionType Resolve(MagicPixel actor, MagicPixel target)
	{
		var actorData  = actor.Data;
		var targetData = target.Data;

		// 1) só faz sentido se for Líquido
		if (!actor.HasFlag(PixelFlags.IsLiquid))
			return ActionType.None;

		// 2) Blend se já casam no BlendLUT
		if (BlendLUT.Resolve(actorData.Material, targetData.Material).HasValue)
			return ActionType.Blend;
		
		// 3) Cinza, terra, neve e madeira → ácido entra como pai
		switch (targetData.Material)
		{
			// SNOW is caught here, so the SNOW exclusion below never applies to it.
			case MaterialType.ASH:
			case MaterialType.DIRTY:
			case MaterialType.SNOW:
			case MaterialType.WOOD:
				return ActionType.JoinAsParent;
			default:
				// Gás, sólido (exceto neve) ou SpritePixel → ácido entra como pai
				if (target.HasFlag(PixelFlags.IsGas) 
				    || target.HasFlag(PixelFlags.IsSolid) 
				    && targetData.Material != MaterialType.SNOW
					|| target.HasFlag(PixelFlags.IsSpritePixel)
					)
				{
					return ActionType.JoinAsParent;
				}

				// Troca de densidade com outro líquido
				if ((targetData.Flags & (uint)PixelFlags.IsLiquid) != 0)
				{
					// Only strictly denser acid sinks through another liquid.
					return actorData.Density > targetData.Density
						? ActionType.Swap
						: ActionType.None;
				}

				// Qualquer outra coisa → sem interação padrão
				return ActionType.None;
		}
	}
}
