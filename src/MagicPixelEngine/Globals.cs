/*
 * Holds the engine's shared size constants, coordinate wrapping and random helpers, and the
 * current simulation size. The buffer is a single 512x512 fragment split into 16-pixel chunks.
 * SetSimulationSize stores the new size and then raises SimulationSizeChanged.
 */
using Godot;
using System;
using System.Runtime.CompilerServices;


namespace MagicPixelEngine
{
	public static class Globals
	{
		// Buffer/Chunk/Fragment
		public const int BufferWidth = 512;
		public const int BufferHeight = 512;
		public const int ChunkSize = 16;
		public const int FragmentWidth = BufferWidth;
		public const int FragmentHeight = BufferHeight;
		public const int FragmentShift = 9; // log2(512)
		/// <summary>
		/// WrapX and WrapY depend on this mask, which is only correct while FragmentWidth is a
		/// power of two equal to 1 &lt;&lt; FragmentShift. Masking also wraps negative values: -1
		/// &amp; 511 = 511 and 512 &amp; 511 = 0.
		/// </summary>
		public const int FragmentMask = (1 << FragmentShift) - 1; // 511
		public const int ChunksPerFragment = FragmentWidth / ChunkSize; // 32
		public const int FragsPerBufferX = BufferWidth / FragmentWidth;
		public const int FragsPerBufferY = BufferHeight / FragmentHeight;
		public const int ChunkBatchPerFrag = 256;
		public const int FragmentBatchSize = 0;

		// Simulação final do jogo
		public static int SimulationWidth { get; private set; } = 320;
		public static int SimulationHeight { get; private set; } = 180;

		// Cores
		public static Color EMPTY_COLOUR = new Color(0.2f, 0.2f, 0.2f, 0.0f);

		public static event Action<int, int> SimulationSizeChanged;

		// RNG
		internal static readonly Random Rng = new();

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static int WrapX(int v) => v & FragmentMask;

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static int WrapY(int v) => v & FragmentMask;

		/// <summary>
		/// Random.Next excludes its upper bound, so one is added to make maxIncl reachable:
		/// NextInt(1, 3) returns 1, 2 or 3.
		/// </summary>
		public static int NextInt(int min, int maxIncl) => Rng.Next(min, maxIncl + 1);

		public static bool CoinToss() => Rng.Next(0, 2) == 0; // 0 ou 1

		public static double NextDouble() => Rng.NextDouble();

		public static Color ToColor(byte r, byte g, byte b, byte a = 255)
		{
			return new Color(r / 255f, g / 255f, b / 255f, a / 255f);
		}

		public static void SetSimulationSize(int width, int height)
		{
			SimulationWidth = width;
			SimulationHeight = height;
			GD.Print($"Simulation size set to: {width}x{height}");
			SimulationSizeChanged?.Invoke(width, height);
		}

		/// <summary>
		/// Fisher–Yates shuffle in place: walking from the end, each slot swaps with a random index
		/// at or below it.
		/// </summary>
		public static void ShuffleList<T>(this Random rng, System.Collections.Generic.IList<T> list)
		{
			for (int i = list.Count - 1; i > 0; i--)
			{
				int j = rng.Next(i + 1);
				// swap
				(list[i], list[j]) = (list[j], list[i]);
			}
		}
	}
}
