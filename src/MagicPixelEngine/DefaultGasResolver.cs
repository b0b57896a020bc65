using Godot;
using System;

namespace MagicPixelEngine;

/// <summary>
/// Default rules for a moving gas; only the first matching rule applies.
/// </summary>
public class DefaultGasResolver : IInteractionResolver
{
	public ActionType Resolve(MagicPixel actor, MagicPixel target)
	{
		var actorData  = actor.Data;
		var targetData = target.Data;

		// 1) só faz sentido se for Gás
		if ((actorData.Flags & (uint)PixelFlags.IsGas) == 0)
			return ActionType.None;

		// 2) Blend: gás vs gás
		if (BlendLUT.Resolve(actorData.Material, targetData.Material).HasValue)
			return ActionType.Blend;

		// 3) Líquidos → gás entra como filho
		if ((targetData.Flags & (uint)PixelFlags.IsLiquid) != 0)
			return ActionType.JoinAsChild;

		// 4) Sólidos, inflamáveis ou SpritePixels → gás entra como pai
		if ((targetData.Flags & (uint)PixelFlags.IsSolid) != 0 
			|| (targetData.Flags & (uint)PixelFlags.IsFlammable) != 0
			|| target.HasFlag(PixelFlags.IsSpritePixel))
			return ActionType.JoinAsParent;

		// 5) Troca de densidade com outro gás
		if ((targetData.Flags & (uint)PixelFlags.IsGas) != 0)
		{
			// Equal densities never swap, which prevents two gases trading places forever.
			return actorData.Density > targetData.Density
				? ActionType.Swap
				: ActionType.None;
		}

		// Qualquer outra coisa → sem interação padrão
		return ActionType.None;
	}
}
