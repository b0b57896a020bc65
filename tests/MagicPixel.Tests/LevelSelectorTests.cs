// The options panel and the level picker as the player reaches them from the bar: the game started
// as the host starts it, driven by clicks on the scene's buttons.
using System;
using System.IO;
using System.Linq;
using Godot;
using MagicPixel.Host;
using MagicPixelEngine;
using Xunit;

namespace MagicPixel.Tests;

/// <summary>
/// Joining the "Game" collection makes xunit run these tests one after another, not in parallel,
/// alongside the other tests in that collection.
/// </summary>
[Collection("Game")]
public sealed class LevelSelectorTests : GameTest
{
	private const string Levels = "UI/LevelSelector";

	private static bool Shown(string panel) => Main.GetNode<Control>("UI/" + panel).Visible;

	/// <summary>
	/// Walks every cell of the simulation and counts those holding the material, so painting or
	/// loading a level shows up as a changed count.
	/// </summary>
	private static int Count(MaterialType material) =>
		Enumerable.Range(0, Globals.SimulationWidth).Sum(x =>
			Enumerable.Range(0, Globals.SimulationHeight).Count(y => Sim.Buffer.At(x, y).GetMaterial() == material));

	private static void PaintSand()
	{
		// The canvas transform turns the simulation point (300.5, 90.5) into the screen position
		// the pointer command expects.
		Vector2 screen = Player.Tree.Root.CanvasTransform * new Vector2(300.5f, 90.5f);
		Main.GetNode<Brush>("Brush").SetMaterial(MaterialType.SAND);
		// Invariant formatting keeps a decimal point in the coordinates under any culture; one
		// frame between press and release gives the brush a frame to paint.
		Do(FormattableString.Invariant($"pointer {screen.X} {screen.Y}"), "press use_card_1", "frames 1", "release use_card_1");
		// The later sand checks only mean something if some sand was actually painted.
		Assert.True(Count(MaterialType.SAND) > 0);
	}

	private static void OpenLevelPicker() =>
		Do("click UI/SafeAreaPadding/ButtonContainer/Button3", "click UI/OptionsUI/VBoxContainer/LevelsButton");

	[Fact]
	public void LevelsButtonShowsTheLevelPickerAlone()
	{
		Do("click UI/SafeAreaPadding/ButtonContainer/Button3");
		Assert.True(Shown("OptionsUI"));

		Do("click UI/OptionsUI/VBoxContainer/LevelsButton");

		Assert.True(Shown("LevelSelector"));
		Assert.False(Shown("OptionsUI"));
		Assert.False(Shown("ElementSelector"));
		Assert.False(Shown("BrushUI"));
		Assert.False(Shown("BackgroundSelector"));
	}

	[Fact]
	public void ChoosingALevelResetsTheSimulationAndSpawnsItsMaterialsAtTheOffset()
	{
		PaintSand();
		OpenLevelPicker();

		var tiles = Main.GetNode(Levels + "/VBoxContainer/ScrollContainer/MarginContainer/GridContainer").GetChildren();
		Assert.Single(tiles);
		// The grid holds a single level tile, so clicking its icon chooses that level.
		tiles[0].GetNode<Button>("Frame/IconButton").Click();

		Assert.Equal(0, Count(MaterialType.SAND));
		// The 512-wide level is shifted 96 columns left into the 320-wide simulation: the hut
		// authored at x 200 starts at column 104, the rock floor fills the bottom rows.
		Assert.Equal(MaterialType.WOOD, Sim.Buffer.At(104, 140).GetMaterial());
		// The cell just left of it is not wood, which pins the hut's left edge to exactly 200 − 96
		// = 104.
		Assert.NotEqual(MaterialType.WOOD, Sim.Buffer.At(103, 140).GetMaterial());
		Assert.Equal(MaterialType.ROCK, Sim.Buffer.At(0, 179).GetMaterial());
		Assert.True(Count(MaterialType.SNOW) > 0 && Count(MaterialType.ICE) > 0 && Count(MaterialType.METAL) > 0);
		// The background region starts at x 96, the same shift the materials get.
		Assert.Equal(96f, ((AtlasTexture)Main.GetNode<TextureRect>("Background").Texture).Region.Position.X);
		Assert.False(Shown("LevelSelector"));
	}

	[Fact]
	public void AnUnknownLevelIdIsReportedAndLoadsNothing()
	{
		PaintSand();
		int sand = Count(MaterialType.SAND);
		OpenLevelPicker();

		var errors = new StringWriter();
		var stderr = Console.Error;
		// Console.Error is redirected so the report about the unknown id can be read, and the
		// finally block puts it back even if emitting throws.
		Console.SetError(errors);
		try
		{
			// Emits LevelChosen directly with an id that no tile carries.
			Main.GetNode<LevelSelector>(Levels).EmitSignal(LevelSelector.SignalName.LevelChosen, "NO_SUCH_LEVEL");
		}
		finally
		{
			Console.SetError(stderr);
		}

		Assert.Contains("NO_SUCH_LEVEL", errors.ToString());
		// Nothing loads: the painted sand is untouched, no rock floor appears and the picker stays
		// open.
		Assert.Equal(sand, Count(MaterialType.SAND));
		Assert.Equal(0, Count(MaterialType.ROCK));
		Assert.True(Shown("LevelSelector"));
	}
}
