using System;
using System.Runtime.CompilerServices;

namespace MagicPixelEngine
{
	/// <summary>
	/// Lock-free handoff from simulation code reporting fire to Brush consuming it once per frame.
	/// </summary>
	public static class HapticsEventBus
	{
		// Duração da “janela morta” após o último script: evita tremedeira entre frames.
		private const int FIRE_HOLD_MS = 120;

		private static long _fireUntilMs;
		/// <summary>
		/// Stored as an int so it can be updated with Interlocked operations.
		/// </summary>
		private static int  _fireIntensityQ15; // 0–32768 representa 0.0–1.0

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private static float Clamp(float v, float min, float max)
			=> v < min ? min : v > max ? max : v;

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static void ReportFireFuel(float intensity = 1f, int holdMs = FIRE_HOLD_MS)
		{
			// Each report only extends the deadline; SetMax never moves it earlier.
			long until = Environment.TickCount64 + holdMs;
			SetMax(ref _fireUntilMs, until);
			// The strongest report in the frame wins; weaker ones are ignored.
			SetMax(ref _fireIntensityQ15, FloatToQ15(intensity));
		}

		// Consumido pelo Brush uma vez por frame.
		// Retorna true se houve atividade desde o último frame e define intensity (0.2–1.5).
		public static bool TryConsumeFire(out float intensity)
		{
			var now = Environment.TickCount64;
			// Once the hold window expires, leftover intensity is discarded so a stale value can't
			// leak into a later frame.
			if (System.Threading.Volatile.Read(ref _fireUntilMs) <= now)
			{
				intensity = 0f;
				System.Threading.Volatile.Write(ref _fireIntensityQ15, 0);
				return false;
			}

			// Exchange reads and clears in one step, so reports arriving concurrently go into the
			// next frame.
			int q = System.Threading.Interlocked.Exchange(ref _fireIntensityQ15, 0); // zera para isolar o próximo frame
			// A report of 1.0 gives 1.0; anything positive but tiny is raised to 0.2, and if
			// nothing was reported this frame but the window is still open, 0 also becomes 0.2.
			intensity = Clamp(Q15ToFloat(q), 0.2f, 1.5f);
			return true;
		}

		// ----------------- Helpers -----------------

		// MAX atômico para long
		private static void SetMax(ref long location, long value)
		{
			long initial, computed;
			do
			{
				initial = System.Threading.Volatile.Read(ref location);
				if (initial >= value) break; // já é >= o alvo
				computed = value;
			}
			while (System.Threading.Interlocked.CompareExchange(ref location, computed, initial) != initial);
		}

		// MAX atômico para int
		private static void SetMax(ref int location, int value)
		{
			int initial, computed;
			do
			{
				initial = System.Threading.Volatile.Read(ref location);
				if (initial >= value) break;
				computed = value;
			}
			while (System.Threading.Interlocked.CompareExchange(ref location, computed, initial) != initial);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private static int FloatToQ15(float v)
		{
			// 0..1 -> 0..32768
			if (v <= 0f) return 0;
			// No upper clamp: 1.0 maps to 32768 and 1.5 to 49152, which the 1.5 cap on the
			// consumer side allows for.
			return (int)MathF.Round(v * 32768f);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private static float Q15ToFloat(int q) => q / 32768f;
	}
}
