namespace MagicPixelEngine;

/// <summary>
/// Resolver que "deixa passar": sempre retorna ActionType.None.
/// Perfeito para blocos STATIC: nada acontece, eles só abrem passagem.
/// </summary>
public class DefaultStaticResolver : IInteractionResolver
{
	/// <summary>
	/// Always None, so static materials never react when they are the moving pixel.
	/// </summary>
	public ActionType Resolve(MagicPixel actor, MagicPixel target)
	{
		return ActionType.None;
	}
}
