using Godot;
using System;

namespace MagicPixelEngine;

/// <summary>
/// Lets pixels rising through a platform pass inside it; everything else gets no interaction.
/// </summary>
public class PlatformResolver : IInteractionResolver
{

		/// <summary>
		/// Called when destinationPixel may be a platform.
		/// Return what should happen between the two pixels:
		/// - JoinAsChild: movingPixel becomes child of destinationPixel.
		/// - JoinAsParent: destinationPixel becomes child of movingPixel.
		/// - Blend: combine into a single pixel.
		/// - None: no game interaction (background can fall back to air).
		/// </summary>
		public ActionType Resolve(MagicPixel movingPixel, MagicPixel destinationPixel)
		{
			// 1) Só faz sentido se o destino for uma plataforma
			if ((destinationPixel.Data.Flags & (uint)PixelFlags.IsPlatform) == 0)
				return ActionType.None;

			// 2) Subindo através da plataforma → entra como filho
			if (movingPixel.Data.Velocity.Y < 0)
				return ActionType.JoinAsChild;
			else
				return ActionType.None;
		}

}
