using Godot;


namespace MagicPixelEngine
{
	public static class Behaviors
	{
		public static readonly LiquidBehavior Liquid = new();
		public static readonly GasBehavior Gas = new();
		public static readonly SolidBehavior Solid = new();
		public static readonly ColdSourceBehavior ColdSource = new();
		public static readonly HeatSourceBehavior HeatSource = new();
		public static readonly FireBehavior Fire = new();
	}

	public class LiquidBehavior : IActionBehavior, IPixelBehavior
	{
		/// <summary>
		/// Applied after the solid multiplier, so a pixel inside both gets 80x.
		/// </summary>
		private const int SUBMERGED_FACTOR = 4; // 4x mais lento quando submerso em líquido

		// Ação única - chamada quando delay acabou
		public bool ExecuteAction(MagicPixel pixel, SlidingBuffer buffer, int x, int y)
		{
			// Velocity path is taken when either component is nonzero, so a purely horizontal or
			// vertical throw moves the pixel too.
			if (pixel.Data.Velocity.X != 0 || pixel.Data.Velocity.Y != 0)
			{
				VelocityMovement.MoveWithVelocity(pixel, buffer, x, y);
				return true;
			}

			int primary = pixel.Data.StateParam;
			// Lateral speed mirrors fall speed: StateParam 1 spreads 5 sideways, 5 spreads 1, and
			// values above 5 still spread 1.
			int alt = System.Math.Max(1, 6 - primary);

			// Falling gets 0 to 2 extra cells of jitter, e.g. StateParam 2 falls 2 to 4.
			int varianceDown = primary + Godot.GD.RandRange(0, 2);

			// --- QUEDA PRIORITÁRIA ---
			if (MovementLogic.MoveStep(pixel, buffer, varianceDown, MovementLogic.Orientation.Down, x, y)) return true;

			// Diagonais inferiores: velocidade primária, ordem aleatória
			if (Godot.GD.Randf() < 0.5f)
			{
				if (MovementLogic.MoveStep(pixel, buffer, primary, MovementLogic.Orientation.DownRight, x, y)) return true;
				if (MovementLogic.MoveStep(pixel, buffer, primary, MovementLogic.Orientation.DownLeft,  x, y)) return true;
			}
			else
			{
				if (MovementLogic.MoveStep(pixel, buffer, primary, MovementLogic.Orientation.DownLeft,  x, y)) return true;
				if (MovementLogic.MoveStep(pixel, buffer, primary, MovementLogic.Orientation.DownRight, x, y)) return true;
			}

			// Lateral: alt velocidade, ordem aleatória
			if (Godot.GD.Randf() < 0.5f)
			{
				if (MovementLogic.MoveStep(pixel, buffer, alt, MovementLogic.Orientation.Right, x, y)) return true;
				if (MovementLogic.MoveStep(pixel, buffer, alt, MovementLogic.Orientation.Left,  x, y)) return true;
			}
			else
			{
				if (MovementLogic.MoveStep(pixel, buffer, alt, MovementLogic.Orientation.Left,  x, y)) return true;
				if (MovementLogic.MoveStep(pixel, buffer, alt, MovementLogic.Orientation.Right, x, y)) return true;
			}

			return false;
		}

		// StateParam: 1 (mais rápido) até 5 (mais lento)
		// Delay base varia: 1 (rápido) a 5 (lento), maior se imerso
		public uint GetActionDelay(MagicPixel pixel, SlidingBuffer buffer, int x, int y)
		{
			// StateParam 0 yields 0 here and is lifted to 1 by the final Max.
			uint baseDelay = pixel.Data.StateParam; // StateParam 1-5
			
			if (PixelWorldQueries.IsImmersedInSolid(buffer, x, y))
			{
				baseDelay *= 20; // 20x delay quando totalmente imerso
			}
			
			if (PixelWorldQueries.IsImmersedInLiquid(buffer, x, y))
			{
				baseDelay *= SUBMERGED_FACTOR;
			}
				
			return System.Math.Max(1u, baseDelay);
		}
	}

	public class GasBehavior : IActionBehavior, IPixelBehavior
	{
		private const int SUBMERGED_FACTOR = 2; // 2x mais lento quando submerso

		// Ação única - chamada quando delay acabou
		public bool ExecuteAction(MagicPixel pixel, SlidingBuffer buffer, int x, int y)
		{
			// Gás: sobe mais rápido que a água
			
			int primary = pixel.Data.StateParam; // Velocidade escolhida
			// Gas spreads sideways one cell faster than its StateParam.
			int alt = System.Math.Max(1, primary + 1);

			// O Gas sobe aleatoriamente no eixo X e lateralmente
			int varianceUp = 1 + Godot.GD.RandRange(0, 1);
		 
			// --- SUBIDA PRIORITÁRIA ---
			if (MovementLogic.MoveStep(pixel, buffer, varianceUp, MovementLogic.Orientation.Up, x, y)) return true;

			// Diagonais superiores (movimento aleatório de dispersão)
			if (Godot.GD.Randf() < 0.5f)
			{
				// Tenta Up-Left então Up-Right
				if (MovementLogic.MoveStep(pixel, buffer, varianceUp, MovementLogic.Orientation.UpLeft, x, y)) return true;
				if (MovementLogic.MoveStep(pixel, buffer, varianceUp, MovementLogic.Orientation.UpRight, x, y)) return true;
			}
			else 
			{
				// Tenta Up-Right então Up-Left
				if (MovementLogic.MoveStep(pixel, buffer, varianceUp, MovementLogic.Orientation.UpRight, x, y)) return true;
				if (MovementLogic.MoveStep(pixel, buffer, varianceUp, MovementLogic.Orientation.UpLeft, x, y)) return true;
			}
			
			// Lateral (Dispersão)
			if (Godot.GD.Randf() < 0.5f)
			{
				// Tenta Left então Right
				if (MovementLogic.MoveStep(pixel, buffer, alt, MovementLogic.Orientation.Left, x, y)) return true;
				if (MovementLogic.MoveStep(pixel, buffer, alt, MovementLogic.Orientation.Right, x, y)) return true;
			}
			else 
			{
				// Tenta Right então Left
				if (MovementLogic.MoveStep(pixel, buffer, alt, MovementLogic.Orientation.Right, x, y)) return true;
				if (MovementLogic.MoveStep(pixel, buffer, alt, MovementLogic.Orientation.Left, x, y)) return true;
			}

			return false;
		}

		public uint GetActionDelay(MagicPixel pixel, SlidingBuffer buffer, int x, int y)
		{
			uint s = pixel.Data.StateParam; // StateParam 1-5
			
			// Delay invertido: StateParam maior resulta em delay menor.
			uint baseDelay = System.Math.Max(1u, 6u - s);

			return System.Math.Max(1u, baseDelay);
		}
	}

	public class ColdSourceBehavior : IContinuousBehavior, IPixelBehavior
	{
		/// <summary>
		/// Continuous behaviors run without an action delay, unlike liquid and gas.
		/// </summary>
		public void ExecuteContinuous(MagicPixel pixel, SlidingBuffer buffer, int x, int y)
		{
			FreezingInteractor.Execute(pixel, buffer, x, y);
		}
	}
	
	public class HeatSourceBehavior : IContinuousBehavior, IPixelBehavior
	{
		public void ExecuteContinuous(MagicPixel pixel, SlidingBuffer buffer, int x, int y)
		{
			HeatSourceInteractor.Execute(pixel, buffer, x, y);
		}
	}

	public class FireBehavior : IContinuousBehavior, IPixelBehavior
	{
		// O Fire (V255) é uma fonte de calor
		public void ExecuteContinuous(MagicPixel pixel, SlidingBuffer buffer, int x, int y)
		{
			FireInteractor.ExecuteForFire(pixel, buffer, x, y);
		}
	}
}
