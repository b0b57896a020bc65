using Godot;
using System;

namespace MagicPixelEngine;

/// <summary>
/// Default rules for a moving liquid; only the first matching rule applies.
/// </summary>
public class DefaultLiquidResolver : IInteractionResolver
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

		// 3) Líquido SEMPRE vence um Gás: grude como PAI (fica por cima)
		if (target.HasFlag(PixelFlags.IsGas) 
			|| target.HasFlag(PixelFlags.IsSolid) 
			&& targetData.Material != MaterialType.SNOW
			|| target.HasFlag(PixelFlags.IsSpritePixel)
			|| target.HasFlag(PixelFlags.IsFire))
		{
			return ActionType.JoinAsParent;
		}

		// 3) Fallback para troca de densidade ou sem interação
		if ((targetData.Flags & (uint)PixelFlags.IsLiquid) != 0)
		{
			// Only strictly denser liquid sinks through another liquid.
			return actorData.Density > targetData.Density
				? ActionType.Swap
				: ActionType.None;
		}

		return ActionType.None;
	}
}
