using Godot;
using System;

namespace MagicPixelEngine;

/// <summary>
/// Interaction rules for a moving acid gas; only the first matching rule applies.
/// </summary>
public class AcidGasResolver : IInteractionResolver
{
	public ActionType Resolve(MagicPixel actor, MagicPixel target)
	{
		var actorData  = actor.Data;
		var targetData = target.Data;

		// 1) só faz sentido se for gás ácido
		if ((actorData.Flags & (uint)PixelFlags.IsGas) == 0)
			return ActionType.None;

		// 2) blend dentro da mesma família
		if (BlendLUT.Resolve(actorData.Material, targetData.Material).HasValue)
			return ActionType.Blend;

		// 3) gás ácido vs sólidos “ácido-compatíveis”
		switch (targetData.Material)
		{
			// These materials take the acid gas inside them regardless of their flags.
			case MaterialType.ASH:
			case MaterialType.DIRTY:
			case MaterialType.SNOW:
			case MaterialType.WOOD:
				return ActionType.JoinAsParent;

			default:
				// Líquido → vira filho do alvo
				if ((targetData.Flags & (uint)PixelFlags.IsLiquid) != 0)
					return ActionType.JoinAsChild;

				// Sólido comum → entra dentro
				if ((targetData.Flags & (uint)PixelFlags.IsSolid) != 0 
					|| (targetData.Flags & (uint)PixelFlags.IsFlammable) != 0
					|| target.HasFlag(PixelFlags.IsSpritePixel))
					return ActionType.JoinAsParent;

				// Troca de densidade com outro gás
				if ((targetData.Flags & (uint)PixelFlags.IsGas) != 0)
				{
					// Equal density means no swap.
					return actorData.Density > targetData.Density
						? ActionType.Swap
						: ActionType.None;
				}

				// Qualquer outra coisa → sem interação padrão
				return ActionType.None;
		}
	}
}
