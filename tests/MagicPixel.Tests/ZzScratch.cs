using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Godot;
using MagicPixel.Host;
using MagicPixelEngine;
using Xunit;
using Xunit.Abstractions;
using Pixel = MagicPixelEngine.MagicPixel;
namespace MagicPixel.Tests;
[Collection("Game")]
public sealed class ZzScratch
{
	private readonly ITestOutputHelper _out;
	public ZzScratch(ITestOutputHelper o) { _out = o; }
	[Fact]
	public void Diag()
	{
		string dir = Directory.CreateTempSubdirectory("zz").FullName;
		Player.Boot(dir); Player.Frames(1);
		var buf = SimulationManager.Instance.Simulation.Buffer;
		var sand = new List<Pixel>();
		var water = new List<Pixel>();
		for (int i = 0; i < 16; i++) { var w = MagicPixelFactory.Make(MaterialType.WATER); Assert.True(PixelPlacer.TryPlace(w, buf, 280 + i % 4, 100 + i / 4)); Scheduler.Instance.ScheduleExecution(w, 280 + i % 4, 100 + i / 4, 1); water.Add(w); }
		for (int i = 0; i < 16; i++) { var p = MagicPixelFactory.Make(MaterialType.SAND); Assert.True(PixelPlacer.TryPlace(p, buf, 200 + i % 4, 100 + i / 4)); Scheduler.Instance.ScheduleExecution(p, 200 + i % 4, 100 + i / 4, 1); sand.Add(p); }
		for (int f = 0; f < 150; f += 10)
		{
			Player.Frames(10);
			_out.WriteLine($"frame {SimulationManager.Instance.Frame}: " + string.Join(" ", sand.Concat(water).Select(p => $"{p.Data.CurrentPosition}{(buf.At(p.Data.CurrentPosition.X, p.Data.CurrentPosition.Y).ContainsPixel(p) ? "" : "!")}{((p.Data.Flags & (uint)PixelFlags.IsDestroyed) != 0 ? "D" : "")}")));
		}
		for (int y = 0; y < 180; y++) for (int x = 0; x < 320; x++) for (var p = buf.At(x, y).Pixel; p != null; p = p.Child) if (sand.Contains(p)) _out.WriteLine($"found {sand.IndexOf(p)} at {x},{y} cp {p.Data.CurrentPosition}");
		Player.Quit();
	}
}
