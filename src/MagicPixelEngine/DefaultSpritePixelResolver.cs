using Godot;

namespace MagicPixelEngine;

/// <summary>
/// Rules for pixels belonging to sprites, grouped by GroupId and ordered by StackingOrder.
/// </summary>
public class DefaultSpritePixelResolver : IInteractionResolver
{
	public ActionType Resolve(MagicPixel movingPixel, MagicPixel destinationPixel)
	{
		// 2) Todas as regras abaixo são só se o movingPixel for SpritePixel
		if (!movingPixel.HasFlag(PixelFlags.IsSpritePixel)) return ActionType.None;
		
		if (destinationPixel.HasFlag(PixelFlags.IsSpritePixel))
		{
    
    var movingId = movingPixel.Data.GroupId;
    
    var destId   = destinationPixel.Data.GroupId;

    // Se IDs diferentes → nenhuma interação
    if (movingId == 0 || destId == 0 || movingId != destId)
        return ActionType.None;
    
    // The lower or equal stacking order goes underneath as child.
    if (movingPixel.Data.StackingOrder <= destinationPixel.Data.StackingOrder)
        return ActionType.JoinAsChild;
    else
        return ActionType.JoinAsParent;
		}

		// SpritePixel × Líquido ou Gás → sempre chão (Child se movingPixel faz parte do source, senão sai da movingPixel)
		if (destinationPixel.HasFlag(PixelFlags.IsLiquid) || destinationPixel.HasFlag(PixelFlags.IsGas))
			return ActionType.JoinAsChild;

		// SpritePixel × Decorativo → teto (Parent)
		if (destinationPixel.HasFlag(PixelFlags.IsDecorative))
			return ActionType.JoinAsParent;
		
		if (destinationPixel.HasFlag(PixelFlags.IsPlatform))
		{
			// Negative Y velocity means moving up, so the sprite passes over the platform from
			// below.
			if (movingPixel.Data.Velocity.Y < 0)
				return ActionType.JoinAsParent;

			if (movingPixel.Data.Velocity.Y >= 0)
				return ActionType.None;
		}


		// Qualquer outra coisa → sem interação padrão
		return ActionType.None;
	}
}
