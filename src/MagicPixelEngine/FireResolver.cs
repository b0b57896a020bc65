using Godot;
using System;

namespace MagicPixelEngine;

/// <summary>
/// Fire resolver: enters decorative pixels as parent and ignores everything else.
/// </summary>
public class FireResolver : IInteractionResolver
{
	public ActionType Resolve(MagicPixel actor, MagicPixel target)
	{
		var actorData  = actor.Data;
		var targetData = target.Data;

		//  Sempre entra dentro de materiais da family DecorativeMaterial
		if ((targetData.Flags & (uint)PixelFlags.IsDecorative) != 0)
			return ActionType.JoinAsParent;

		return ActionType.None;
	}
}
