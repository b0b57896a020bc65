/*
 * Answers every actor and target pair with JoinAsChild, with no checks on either pixel.
 */
using Godot;

namespace MagicPixelEngine;

public class DefaultDecorativeResolver : IInteractionResolver
{
	public ActionType Resolve(MagicPixel actor, MagicPixel target)
	{
		return ActionType.JoinAsChild;
	}
}
