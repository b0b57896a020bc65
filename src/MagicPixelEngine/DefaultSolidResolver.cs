using Godot;
using System;

namespace MagicPixelEngine;

/// <summary>
/// Default rules for a moving solid such as sand, ash or snow.
/// </summary>
public class DefaultSolidResolver : IInteractionResolver
{
	public ActionType Resolve(MagicPixel actor, MagicPixel target)
	{
		var actorData  = actor.Data;
		var targetData = target.Data;

		// 1) Só processa se o atirador for Sólido
		if (!actor.HasFlag(PixelFlags.IsSolid)) return ActionType.None;

		// Item único: Blend entre materiais da mesma família
		if (BlendLUT.Resolve(actorData.Material, targetData.Material).HasValue)
			return ActionType.Blend;

		/* ======== 1) Sólido × Gás ou Sólido × Líquido ======== */
		if (target.HasFlag(PixelFlags.IsGas) 
			|| target.HasFlag(PixelFlags.IsLiquid) 
			&& actorData.Material != MaterialType.SNOW)

		{
			return ActionType.JoinAsChild;
		}

		// 3) Troca de densidade para outro Sólido
		if ((targetData.Flags & (uint)PixelFlags.IsSolid) != 0)
		{
			// Only a strictly denser solid swaps, so equal piles stay put.
			return actorData.Density > targetData.Density
				? ActionType.Swap
				: ActionType.None;
		}

		// Qualquer outra coisa → sem interação padrão
		return ActionType.None;
	}
}
