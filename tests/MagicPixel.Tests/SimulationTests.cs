// The simulation classes (PixelPlacer, PixelMover and the actions they pick, the behaviours) in the
// game started as the host starts it: pixels are made by MagicPixelFactory from the material
// database and placed by PixelPlacer, and frames step the real Simulation.
using System.Collections.Generic;
using System.Linq;
using Godot;
using MagicPixel.Host;
using MagicPixelEngine;
using Xunit;
using Pixel = MagicPixelEngine.MagicPixel;

namespace MagicPixel.Tests;

[Collection("Game")]
public sealed class SimulationTests : GameTest
{
	private static SlidingBuffer Buffer => SimulationManager.Instance.Simulation.Buffer;

	/// <summary>Makes and places a pixel at (x, y).</summary>
	private static Pixel Paint(MaterialType material, int x, int y)
	{
		var pixel = MagicPixelFactory.Make(material);
		Assert.True(PixelPlacer.TryPlace(pixel, Buffer, x, y));
		return pixel;
	}

	/// <summary>Where the pixel is, checked against the chain of the cell it names.</summary>
	private static Vector2I Position(Pixel pixel)
	{
		Vector2I pos = pixel.Data.CurrentPosition;
		Assert.True(Buffer.At(pos.X, pos.Y).ContainsPixel(pixel));
		return pos;
	}

	/// <summary>The materials of cell (x, y)'s chain from its head, every link checked both ways.</summary>
	private static MaterialType[] Chain(int x, int y)
	{
		var materials = new List<MaterialType>();
		Pixel parent = null;
		for (Pixel p = Buffer.At(x, y).Pixel; p != null; parent = p, p = p.Child)
		{
			Assert.Same(parent, p.Parent);
			Assert.Equal(new Vector2I(x, y), p.Data.CurrentPosition);
			materials.Add(p.Data.Material);
		}
		return materials.ToArray();
	}

	[Fact]
	public void PaintedInTheAirSandFallsAndPilesWaterSpreadsGasRisesStaticStays()
	{
		var sand = new List<Pixel>();
		var water = new List<Pixel>();
		for (int i = 0; i < 16; i++)
		{
			sand.Add(Paint(MaterialType.SAND, 200 + i % 4, 100 + i / 4));
			water.Add(Paint(MaterialType.WATER, 280 + i % 4, 100 + i / 4));
		}
		Pixel gas = Paint(MaterialType.STEAM, 250, 150);
		Pixel stone = Paint(MaterialType.STATIC, 240, 100);

		Player.Frames(150);

		var sandAt = sand.Select(Position).ToList();
		Assert.All(sandAt, p => Assert.True(p.Y >= 170));
		Assert.True(sandAt.Select(p => p.Y).Distinct().Count() > 1);
		var waterAt = water.Select(Position).ToList();
		Assert.All(waterAt, p => Assert.True(p.Y >= 170));
		Assert.True(waterAt.Max(p => p.X) - waterAt.Min(p => p.X) > sandAt.Max(p => p.X) - sandAt.Min(p => p.X));
		Assert.True(Position(gas).Y < 120);
		Assert.Equal(new Vector2I(240, 100), Position(stone));

		// Thrown sideways on the floor, sand follows its velocity.
		Pixel thrown = Paint(MaterialType.SAND, 100, 179);
		thrown.Data.Velocity = new Vector2I(6, 0);
		Assert.True(Behaviors.Solid.ExecuteAction(thrown, Buffer, 100, 179));
		Assert.Equal(new Vector2I(106, 179), Position(thrown));
	}

	[Fact]
	public void APixelOutsideTheSimulationIsNotPlaced()
	{
		int right = Globals.SimulationWidth;
		Assert.False(PixelPlacer.TryPlace(MagicPixelFactory.Make(MaterialType.SAND), Buffer, right, 50));
		Assert.False(PixelPlacer.TryPlace(MagicPixelFactory.Make(MaterialType.SAND), Buffer, 50, -1));

		Assert.True(Buffer.At(right, 50).IsEmpty);
		Assert.True(Buffer.At(50, -1).IsEmpty);
	}

	[Fact]
	public void ASwapAndAJoinKeepBothChainsWhole()
	{
		// Steam placed into a liquid joins it as its child: (200,100) water over steam, (200,101)
		// oil over steam, (200,102) steam alone.
		Pixel water = Paint(MaterialType.WATER, 200, 100);
		Paint(MaterialType.STEAM, 200, 100);
		Paint(MaterialType.OIL, 200, 101);
		Paint(MaterialType.STEAM, 200, 101);
		Paint(MaterialType.STEAM, 200, 102);

		// Water is denser than oil: it takes the oil's place and the oil takes its own.
		Assert.True(MovementLogic.MoveStep(water, Buffer, 1, MovementLogic.Orientation.Down, 200, 100));
		Assert.Equal(new[] { MaterialType.OIL, MaterialType.STEAM }, Chain(200, 100));
		Assert.Equal(new[] { MaterialType.WATER, MaterialType.STEAM }, Chain(200, 101));

		// A liquid meeting a gas joins it as its parent, leaving its own chain behind.
		Assert.True(MovementLogic.MoveStep(water, Buffer, 1, MovementLogic.Orientation.Down, 200, 101));
		Assert.Equal(new[] { MaterialType.STEAM }, Chain(200, 101));
		Assert.Equal(new[] { MaterialType.WATER, MaterialType.STEAM }, Chain(200, 102));
	}

	[Fact]
	public void ABlendMakesItsBlendLUTResult()
	{
		Pixel blood = Paint(MaterialType.BLOOD, 200, 100);
		Paint(MaterialType.WATER, 200, 101);
		Paint(MaterialType.STEAM, 200, 101);

		Assert.True(MovementLogic.MoveStep(blood, Buffer, 1, MovementLogic.Orientation.Down, 200, 100));

		Assert.Empty(Chain(200, 100));
		Assert.Equal(new[] { BlendLUT.Resolve(MaterialType.BLOOD, MaterialType.WATER).Value, MaterialType.STEAM }, Chain(200, 101));
	}

	[Fact]
	public void LavaJoiningASolidBurnsItAndCoatsItOnTheFirstContact()
	{
		Pixel lava = Paint(MaterialType.LAVA, 200, 100);
		Pixel sand = Paint(MaterialType.SAND, 200, 101);

		Assert.True(MovementLogic.MoveStep(lava, Buffer, 1, MovementLogic.Orientation.Down, 200, 100));

		Assert.Equal(new[] { MaterialType.LAVA, MaterialType.SAND }, Chain(200, 101));
		Assert.True(sand.HasFlag(PixelFlags.IsBurnt));
		Assert.False(sand.HasFlag(PixelFlags.IsWet));
		// 100 for the coating of a solid not yet burnt, then 32 for the burning.
		Assert.Equal(132, sand.Data.WetnessCounter);

		// Rock heated to the top of the 0-1000 range melts into lava.
		Pixel heat = Paint(MaterialType.LAVA, 100, 100);
		heat.Data.Temperature = 1000;
		foreach (var (x, y) in new[] { (99, 99), (100, 99), (101, 99), (99, 100), (101, 100), (99, 101), (100, 101), (101, 101) })
			Paint(MaterialType.ROCK, x, y).Data.Temperature = 1000;
		HeatSourceInteractor.Execute(heat, Buffer, 100, 100);
		Assert.Equal(2, Enumerable.Range(99, 3).Sum(x => Enumerable.Range(99, 3).Count(y => Chain(x, y).SequenceEqual(new[] { MaterialType.LAVA }))));
	}

	[Fact]
	public void FireOnWoodSpreadsThroughItAndBurnsItLeavingSmokeAndAsh()
	{
		// A 12x12 block of wood inside one 16x16 chunk, with nothing else awake near it, set alight
		// along its top row as a brush stroke would.
		for (int x = 210; x < 222; x++)
			for (int y = 162; y < 174; y++)
				Paint(MaterialType.WOOD, x, y);
		for (int x = 210; x < 222; x++)
			Paint(MaterialType.FIRE, x, 162);

		// Pixels of a material in columns 200-231 from row top down.
		int Count(MaterialType material, int top) => Enumerable.Range(200, 32)
			.Sum(x => Enumerable.Range(top, Globals.SimulationHeight - top).Sum(y => Chain(x, y).Count(m => m == material)));

		Player.Frames(60);
		Assert.True(Count(MaterialType.FIRE, 163) > 0);
		Assert.True(Count(MaterialType.SMOKE, 100) > 0);

		Player.Frames(540);
		Assert.True(Count(MaterialType.WOOD, 100) < 14);
		Assert.True(Count(MaterialType.ASH, 100) > 0);
	}
}
