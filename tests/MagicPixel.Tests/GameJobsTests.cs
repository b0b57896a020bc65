// The jobs of JOBS.md that the other test files leave: each test starts the game as the host does
// (Player.Boot with its own user:// folder, then the first frame loads the Main scene) and drives it
// with frames, input actions, the pointer and clicks, asserting on what the player sees or what is
// saved.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Godot;
using MagicPixel.Host;
using MagicPixelEngine;
using Xunit;

namespace MagicPixel.Tests;

/// <summary>
/// xUnit never runs tests of one collection in parallel, which these need because Player,
/// SimulationManager.Instance and Console.Error are static and shared; xUnit also makes a new
/// instance for each test, so GameTest's constructor boots a fresh game every time.
/// </summary>
[Collection("Game")]
public sealed class GameJobsTests : GameTest
{
	/// <summary>
	/// The bar that Scenes.BuildUI puts under SafeAreaPadding: Button shows the chosen element and
	/// holds PieCooldownOverlay, and Button4 carries the pause icon; the tests click Button2 before
	/// using the brush panel and Button3 before the options panel.
	/// </summary>
	private const string Bar = "UI/SafeAreaPadding/ButtonContainer/";
	/// <summary>
	/// Must follow the nesting Scenes.BuildUI gives the element selector, or GetNode finds nothing.
	/// </summary>
	private const string ElementGrid = "UI/ElementSelector/VBoxContainer/VBox/ScrollContainer/MarginContainer/ElementGrid";

	/// <summary>The pointer over the centre of simulation cell (x, y), through the camera.</summary>
	private static string PointerAt(int x, int y)
	{
		// CanvasTransform maps simulation cells to screen pixels; the 0.5 offset aims at the
		// cell's centre. The invariant format keeps a '.' decimal separator whatever the current
		// culture.
		Vector2 screen = Player.Tree.Root.CanvasTransform * new Vector2(x + 0.5f, y + 0.5f);
		return FormattableString.Invariant($"pointer {screen.X} {screen.Y}");
	}

	/// <summary>
	/// The brush paints only while use_card_1 is held, so the action is pressed, held for the given
	/// number of frames (one by default) and released.
	/// </summary>
	private static void Paint(int x, int y, int frames = 1) =>
		Do(PointerAt(x, y), "press use_card_1", $"frames {frames}", "release use_card_1");

	/// <summary>
	/// Single throws when no tile, or more than one, has the enum name as its ElementId, so a grid
	/// without exactly one tile for the material fails the test.
	/// </summary>
	private static void ChooseElement(MaterialType material) =>
		Main.GetNode(ElementGrid).GetChildren().OfType<ElementTile>()
			.Single(tile => tile.ElementId == material.ToString()).Click();

	/// <summary>The simulation's texture, as the Sprite2D shows it.</summary>
	private static Image Screen() => Main.GetNode<Sprite2D>("Sprite2D").Texture.GetImage();

	/// <summary>
	/// Scans every cell in row-major order at the current Globals size; with a width of 320, index
	/// 641 gives cell (1, 2).
	/// </summary>
	private static Vector2I[] Cells(MaterialType material) =>
		Enumerable.Range(0, Globals.SimulationWidth * Globals.SimulationHeight)
			.Select(i => new Vector2I(i % Globals.SimulationWidth, i / Globals.SimulationWidth))
			.Where(cell => Sim.Buffer.At(cell.X, cell.Y).GetMaterial() == material).ToArray();

	/// <summary>
	/// Reads a private instance field by name; a misspelt name makes GetField return null, and the
	/// call then throws, failing the test.
	/// </summary>
	private static T Field<T>(object target, string name) =>
		(T)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);

	[Fact]
	public void StartLoadsMainWithTheSimulationSizedFromTheScreenAndRendered()
	{
		// GameFlow sits under the root, outside the current scene, so it is reachable at
		// /root/GameFlow.
		Assert.Equal("Main", Main.Name.ToString());
		Assert.NotNull(Player.Tree.Root.GetNodeOrNull<GameFlow>("GameFlow"));
		Assert.True(SimulationManager.Instance.IsInitialized);
		// 320x180 is what the default 1280x720 window yields, the window the camera test restores
		// when it ends.
		Assert.Equal(new Vector2I(320, 180), new Vector2I(Globals.SimulationWidth, Globals.SimulationHeight));
		Assert.Equal(new Vector2I(320, 180), Screen().GetSize());

		uint frame = SimulationManager.Instance.Frame;
		Do("frames 5");
		// While running, the frame counter advances by exactly one per frame.
		Assert.Equal(frame + 5, SimulationManager.Instance.Frame);

		// A new simulation size reaches the texture the Sprite2D shows.
		Globals.SetSimulationSize(320, 160);
		Do("frames 1");
		Assert.Equal(new Vector2I(320, 160), Screen().GetSize());
	}

	[Fact]
	public void PaintedSandFallsAndPilesWhileWaterSpreads()
	{
		// Sand is chosen through its grid tile, as a player would, not through Brush.SetMaterial.
		ChooseElement(MaterialType.SAND);
		Paint(200, 60);
		Do("frames 1");
		var painted = Cells(MaterialType.SAND);
		Assert.True(painted.Length > 20);
		var screen = Screen();
		// Every painted cell already has an opaque pixel in the texture, so the render follows
		// painting within the same frame.
		Assert.All(painted, cell => Assert.True(screen.GetPixel(cell.X, cell.Y).A > 0));

		Do("frames 120");
		var piled = Cells(MaterialType.SAND);
		// Equal counts mean falling neither lost nor made any sand.
		Assert.Equal(painted.Length, piled.Length);
		// All sand ends in rows 170 to 179, the bottom ten rows of the 180-row simulation, and the
		// next check needs more than one of those rows, so it piled instead of lying flat.
		Assert.All(piled, cell => Assert.True(cell.Y >= 170));
		Assert.True(piled.Select(cell => cell.Y).Distinct().Count() > 1);
		Assert.True(Screen().GetPixel(200, 179).A > 0);

		ChooseElement(MaterialType.WATER);
		Paint(280, 60);
		Do("frames 120");
		var waterColumns = Cells(MaterialType.WATER).Select(cell => cell.X).ToList();
		// The test treats 2 * BrushSize as the stroke's width, so a wider span of water columns
		// means the water flowed sideways.
		Assert.True(waterColumns.Max() - waterColumns.Min() > 2 * Brush.BrushSize);
	}

	[Fact]
	public void ExplosionSpawnsOneDynamiteWhoseBlastClearsTheSandUnderIt()
	{
		ChooseElement(MaterialType.SAND);
		// Preset32 sets the brush size to 32, as the brush test's 32 - 1 = 31 shows, giving a wide
		// sand bed for the blast.
		Do("click UI/BrushUI/VBox/Presets/Preset32");
		Paint(220, 163, frames: 3);
		// Sixty frames let the bed settle before its sand is counted.
		Do("frames 60");
		int sand = Cells(MaterialType.SAND).Length;

		ChooseElement(MaterialType.EXPLOSION);
		// The explosion is held for two frames and then used again, yet only one dynamite may
		// exist: neither holding nor the second use during the cooldown spawns another.
		Paint(220, 120, frames: 2);
		Paint(220, 120);

		var dynamite = Assert.Single(Sim.EntityManager.GetEntities().OfType<DynamiteEntity>());
		Assert.True(Main.GetNode<PieCooldownOverlay>(Bar + "Button/PieCooldownOverlay").Visible);

		// Falling 5 cells in a tick while spinning at 1 rad/s, the body turns by one tick's worth.
		typeof(DynamiteEntity).GetField("velocity", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(dynamite, new Vector2(0, 300));
		typeof(DynamiteEntity).GetField("angularVelocity", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(dynamite, 1f);
		float angle = Field<float>(dynamite, "rotationAngle");
		dynamite.Update();
		// At 1 rad/s over a 1/60 s tick the turn is about 0.0167 rad; the range allows 10% either
		// way.
		Assert.InRange(Field<float>(dynamite, "rotationAngle") - angle, 0.9f / 60, 1.1f / 60);

		// Within 300 frames the dynamite explodes and leaves the entity list, and the blast
		// removes sand from the bed.
		Do("frames 300");
		Assert.Empty(Sim.EntityManager.GetEntities().OfType<DynamiteEntity>());
		Assert.True(Cells(MaterialType.SAND).Length < sand);
	}

	[Fact]
	public void ChosenElementPaintsShowsOnTheBarAndIsRestoredWithTheRecentRow()
	{
		// Four elements are chosen in turn so that the recent row, checked after the restart, has
		// to drop one.
		ChooseElement(MaterialType.WATER);
		ChooseElement(MaterialType.ROCK);
		ChooseElement(MaterialType.WOOD);
		ChooseElement(MaterialType.SAND);

		Assert.Equal(MaterialType.SAND, Brush.MaterialType);
		// The bar button takes the very Texture2D object the database holds as the material's
		// icon.
		Assert.Same(MagicPixelFactory.Database.Materials[MaterialType.SAND].Icon, Main.GetNode<Button>(Bar + "Button").Icon);

		Player.Quit();
		Start();

		Assert.Equal(MaterialType.SAND, Brush.MaterialType);
		Assert.Equal(MaterialType.SAND, Main.GetNode<ElementSelector>("UI/ElementSelector").GetCurrentMaterial());
		// After four choices the row holds the three newest, newest first; water, the oldest, is
		// gone.
		Assert.Equal(new[] { "SAND", "WOOD", "ROCK" },
			Main.GetNode("UI/ElementSelector/VBoxContainer/RecentBox/RecentGrid").GetChildren().OfType<ElementTile>().Select(tile => tile.ElementId));

		// A tile given its name and icon before it enters the tree shows them.
		var tile = GD.Load<PackedScene>("res://scenes/ui/ElementTile.tscn").Instantiate<ElementTile>();
		var icon = MagicPixelFactory.Database.Materials[MaterialType.SAND].Icon;
		tile.SetDisplayName("Sand");
		tile.SetIcon(icon);
		// The checks come after AddChild, so they see what the tile applied when it entered the
		// tree.
		Main.AddChild(tile);
		Assert.Equal("Sand", tile.GetNode<Label>("VBox/Name").Text);
		Assert.Same(icon, tile.GetNode<TextureRect>("VBox/Icon").Texture);
	}

	[Fact]
	public void BrushSizeAndShapeFollowTheBrushPanel()
	{
		// Moving the slider sets the brush size at once, and the label beside it shows the value
		// with a "px" suffix.
		Do("click " + Bar + "Button2", "slider UI/BrushUI/VBox/Slider/BrushSizeSlider 12");
		Assert.Equal(12, Brush.BrushSize);
		Assert.Equal("12 px", Main.GetNode<Label>("UI/BrushUI/VBox/Slider/BrushSizeValue").Text);

		// From 32, holding tool_size_down for one frame lowers the size by exactly one.
		Do("click UI/BrushUI/VBox/Presets/Preset32", "press tool_size_down", "frames 1", "release tool_size_down");
		Assert.Equal(31, Brush.BrushSize);

		// Option index 1 of the format selector is the square brush.
		Do("option UI/BrushUI/VBox/FormatSelectorContainer/BrushFormatSelector 1");
		Assert.Equal(BrushFormat.SQUARE, Brush.Format);
	}

	[Fact]
	public void ChosenBackgroundIsShownSavedAndRestored()
	{
		Do("click " + Bar + "Button3", "click UI/OptionsUI/VBoxContainer/BackgroundsButton");
		Assert.True(Main.GetNode<Control>("UI/BackgroundSelector").Visible);

		var tiles = Main.GetNode("UI/BackgroundSelector/VBoxContainer/ScrollContainer/MarginContainer/GridContainer").GetChildren();
		// Tiles appear in database order, so the third tile is Backgrounds[2]; choosing it also
		// closes the picker.
		tiles[2].GetNode<Button>("Frame/IconButton").Click();
		var chosen = GD.Load<BackgroundDatabase>(Scenes.BackgroundDatabasePath).Backgrounds[2];
		Assert.Same(chosen, Main.GetNode<TextureRect>("Background").Texture);
		Assert.False(Main.GetNode<Control>("UI/BackgroundSelector").Visible);

		Player.Quit();
		Start();
		// Compared by ResourcePath rather than by reference, so the check holds whether or not the
		// restored texture is the same object.
		Assert.Equal(chosen.ResourcePath, Main.GetNode<TextureRect>("Background").Texture.ResourcePath);
	}

	[Fact]
	public void PauseStopsFramesAndPaintingUntilResumed()
	{
		ChooseElement(MaterialType.SAND);
		Do("click " + Bar + "Button4");
		Assert.True(SimulationManager.Instance.Paused);
		Assert.True(Main.GetNode<Label>("UI/PausedLabel").Visible);
		// While paused, Button4 shows the play icon instead of the pause icon.
		Assert.Equal("res://art/textures/ui/play-new.png", Main.GetNode<Button>(Bar + "Button4").Icon.ResourcePath);

		uint frame = SimulationManager.Instance.Frame;
		// Ten frames with use_card_1 held neither advance the counter nor place any sand.
		Paint(100, 100, frames: 10);
		Assert.Equal(frame, SimulationManager.Instance.Frame);
		Assert.Equal(0, Cells(MaterialType.SAND).Length);

		// Resuming shows that the first frame afterwards runs again.
		Do("click " + Bar + "Button4", "frames 1");
		Assert.False(Main.GetNode<Label>("UI/PausedLabel").Visible);
		Assert.Equal(frame + 1, SimulationManager.Instance.Frame);
	}

	[Fact]
	public void CameraZoomsAtThePointerPansWithinTheSimulationAndRecentres()
	{
		// A window as small as the simulation at zoom 2, so that zooming in leaves room to pan.
		Do("window 640 360", "frames 1");
		// The finally block restores the 1280x720 window even when an assertion fails; InputTests
		// works out pointer positions from that size.
		try
		{
			var camera = Main.GetNode<Camera2D>("CameraManager/Camera2D");
			// The inverse canvas transform maps the fixed screen point (100, 50) back to the world
			// cell under the pointer.
			Vector2 WorldUnderPointer() => Player.Tree.Root.CanvasTransform.AffineInverse() * new Vector2(100, 50);

			Do("pointer 100 50");
			Vector2 aimed = WorldUnderPointer();
			Do("press zoom_in", "frames 1", "release zoom_in", "frames 1");
			Assert.Equal(new Vector2(4, 4), camera.Zoom);
			// Zooming keeps the world point under the pointer within one unit, so the zoom is
			// anchored at the pointer, not at the screen centre.
			Assert.True((WorldUnderPointer() - aimed).LengthSquared() <= 1);

			Do("press zoom_in", "frames 1", "release zoom_in", "frames 1");
			// A second zoom_in leaves the zoom at 4, its upper bound here.
			Assert.Equal(new Vector2(4, 4), camera.Zoom);

			Do("press camera_pan_right", "frames 60", "release camera_pan_right");
			// A 640-pixel window at zoom 4 shows 160 cells, half of that being 80, so panning
			// right stops with the centre at 320 - 80 = 240 and the view's edge on the
			// simulation's edge.
			Assert.Equal(320f - 80f, camera.Position.X);

			Do("press pause", "frames 1", "release pause", "frames 1");
			// After the pause action the camera is at (160, 90), half of 320x180, the simulation's
			// centre.
			Assert.Equal(new Vector2(160, 90), camera.Position);

			Do("press zoom_out", "frames 1", "release zoom_out");
			Assert.Equal(new Vector2(2, 2), camera.Zoom);
		}
		finally
		{
			Do("window 1280 720");
		}
	}

	[Fact]
	public void DebugActionsToggleTheOverlays()
	{
		var drawer = Main.GetNode<DebugDrawer>("SimulationManager/SimulationDebugDrawer");
		// One frame with the three actions pressed turns all three overlays on.
		Do("press debug_toggle_chunk_bounds", "press debug_toggle_frag_bounds", "press debug_toggle_dirty_rects", "frames 1");
		Assert.True(Field<bool>(drawer, "_showChunkBounds"));
		Assert.True(Field<bool>(drawer, "_showFragBounds"));
		Assert.True(Field<bool>(drawer, "_showDirtyRects"));
		// Called directly with every overlay on, so drawing them all must not throw.
		drawer._Draw();

		// The action is released and pressed again before the flag flips back, so each toggle
		// happens on a new press, not while held.
		Do("release debug_toggle_chunk_bounds", "frames 1", "press debug_toggle_chunk_bounds", "frames 1");
		Assert.False(Field<bool>(drawer, "_showChunkBounds"));
	}

	[Fact]
	public void CloudsDriftRainWhenTheDayTrackEndsAndClearWhenTheRainTrackEnds()
	{
		var weather = Main.GetNode<CloudManager>("SimulationManager/CloudManager");
		var sunny = weather.GetNode<AudioStreamPlayer>("SunnyPlayer");
		var rain = weather.GetNode<AudioStreamPlayer>("RainPlayer");
		// The game starts with four clouds, the sunny track playing and no water.
		Assert.Equal(4, Sim.EntityManager.GetEntities().OfType<CloudEntity>().Count());
		Assert.True(sunny.Playing);
		Assert.Equal(0, Cells(MaterialType.WATER).Length);

		var cloud = Sim.EntityManager.GetEntities().OfType<CloudEntity>().First();
		float x = cloud.GetCameraFocusPosition().X;
		Do("frames 3");
		// Three frames later the first cloud has moved right or has been destroyed.
		Assert.True(cloud.IsDestroyed || cloud.GetCameraFocusPosition().X > x);

		// The day track lasts 30 s, the rain track 15 s; a crossfade takes 2 s, both tracks fading
		// at once.
		Do("frames 1790");
		Assert.True(sunny.Playing);
		Assert.False(rain.Playing);
		Do("frames 66");
		// Midway through the crossfade both tracks sit between -50 and -30 dB.
		Assert.InRange(sunny.VolumeDb, -50f, -30f);
		Assert.InRange(rain.VolumeDb, -50f, -30f);
		Do("frames 184");
		Assert.False(sunny.Playing);
		Assert.True(rain.Playing);
		Assert.Equal(0f, rain.VolumeDb);
		// Rain has reached the simulation as water cells.
		Assert.True(Cells(MaterialType.WATER).Length > 0);

		// 900 frames, the rain track's 15 s, bring back the sunny track at full volume.
		Do("frames 900");
		Assert.True(sunny.Playing);
		Assert.False(rain.Playing);
		Assert.Equal(0f, sunny.VolumeDb);
	}

	[Fact]
	public void SceneEntitiesSpawnFallAndTheAvatarWalksAndJumpsWithTheActions()
	{
		var entities = Sim.EntityManager.GetEntities();
		// Six entities besides the clouds come from the scene.
		Assert.Equal(6, entities.Count(e => e is not CloudEntity));
		Assert.Contains(entities, e => e is NpcSprite);
		Assert.Contains(entities, e => e is ItemEntity);

		// The rat is taken as the avatar whose x lies between 50 and 70; the leftmost avatar is
		// the one the move actions drive.
		var rat = entities.OfType<Avatar>().Single(a => a.GetCameraFocusPosition().X < 70 && a.GetCameraFocusPosition().X > 50);
		float ratY = rat.GetCameraFocusPosition().Y;
		var avatar = entities.OfType<Avatar>().OrderBy(a => a.GetCameraFocusPosition().X).First();
		float avatarX = avatar.GetCameraFocusPosition().X;

		Do("press move_right", "frames 60", "release move_right");
		// y grows downward, so a larger y means the rat fell.
		Assert.True(rat.GetCameraFocusPosition().Y > ratY);
		Assert.True(avatar.GetCameraFocusPosition().X > avatarX);

		float groundY = avatar.GetCameraFocusPosition().Y;
		Do("press jump", "frames 4");
		// Four frames after jump, the avatar stands higher than its ground y.
		Assert.True(avatar.GetCameraFocusPosition().Y < groundY);

		// An entity paused and then removed from the tree takes its pixels with it.
		var egg = entities.OfType<ItemEntity>().Single();
		var cells = egg.GetOccupiedCells();
		Assert.NotEmpty(cells);
		egg.SetActive(false);
		egg.QueueFree();
		Do("frames 1");
		Assert.All(cells, cell => Assert.True(Sim.Buffer.At(cell.X, cell.Y).IsEmpty));
	}

	[Fact]
	public void SettingsMenuAppliesSavesRestoresAndGoesBack()
	{
		// GoToStartMenu swaps the scene on the next frame, so Do runs a frame before clicking.
		Player.Tree.Root.GetNode<GameFlow>("GameFlow").GoToStartMenu();
		Do("frames 1", "click VBoxContainer/SettingsButton");
		Assert.True(Main.GetNode<Control>("SettingsMenu").Visible);
		try
		{
			Do("slider SettingsMenu/VBoxContainer/MusicVolume/HSlider 0.25", "slider SettingsMenu/VBoxContainer/MasterVolume/HSlider 0.5",
				"click SettingsMenu/VBoxContainer/Fullscreen");
			Assert.Equal(DisplayServer.WindowMode.Fullscreen, DisplayServer.WindowGetMode());
			// Slider values are linear, and the buses receive them converted with LinearToDb.
			Assert.Equal(Mathf.LinearToDb(0.25f), AudioServer.GetBusVolumeDb(AudioServer.GetBusIndex("music")));
			Assert.Equal(Mathf.LinearToDb(0.5f), AudioServer.GetBusVolumeDb(AudioServer.GetBusIndex("Master")));
			var saved = new ConfigFile();
			saved.Load("user://settings.cfg");
			Assert.Equal(0.25f, (float)saved.GetValue("audio", "music_volume"));
			Assert.True((bool)saved.GetValue("display", "fullscreen"));

			// Back returns to the start menu scene with the sliders and checkbox still showing
			// what was saved.
			Do("click SettingsMenu/VBoxContainer/BackButton", "frames 1");
			Assert.Equal("StartMenu", Main.Name.ToString());
			Assert.False(Main.GetNode<Control>("SettingsMenu").Visible);
			Assert.Equal(0.25, Main.GetNode<HSlider>("SettingsMenu/VBoxContainer/MusicVolume/HSlider").Value);
			Assert.True(Main.GetNode<CheckBox>("SettingsMenu/VBoxContainer/Fullscreen").ButtonPressed);

			Do("click VBoxContainer/PlayButton", "frames 1");
			Assert.Equal("Main", Main.Name.ToString());
		}
		finally
		{
			// Fullscreen is put back to windowed even if an assertion fails.
			DisplayServer.WindowSetMode(DisplayServer.WindowMode.Windowed);
		}
	}

	[Fact]
	public void EndScreenPlaysAgainOrGoesBackToTheMenu()
	{
		var gameFlow = Player.Tree.Root.GetNode<GameFlow>("GameFlow");
		gameFlow.ShowEndScreen();
		Do("frames 1");
		Assert.Equal("EndScreen", Main.Name.ToString());
		// The end screen gives PlayAgain focus so that it can be chosen without the pointer.
		Assert.True(Main.GetNode<Button>("Root/Center/VBox/PlayAgain").HasFocus());

		Do("click Root/Center/VBox/PlayAgain", "frames 1");
		Assert.Equal("Main", Main.Name.ToString());
		// Playing again loads a fresh Main whose simulation is ready, and painting works in it.
		Assert.True(SimulationManager.Instance.IsInitialized);
		ChooseElement(MaterialType.SAND);
		Paint(250, 80);
		Assert.True(Cells(MaterialType.SAND).Length > 0);

		gameFlow.ShowEndScreen();
		Do("frames 1", "click Root/Center/VBox/BackToMenu", "frames 1");
		Assert.Equal("StartMenu", Main.Name.ToString());
		// Leaving for the menu clears SimulationManager.Instance.
		Assert.Null(SimulationManager.Instance);
	}

	[Fact]
	public void LevelSpawnersPlaceTileLayersAndTextureRectsByTheirMaterialMetadata()
	{
		SimulationManager.Instance.ResetSimulation();
		var root = new Node2D();
		var picture = Image.CreateEmpty(2, 2, false, Image.Format.Rgba8);
		picture.Fill(Colors.Red);
		var rect = new TextureRect { Texture = ImageTexture.CreateFromImage(picture), Position = new Vector2(10, 150) };
		// Material names match whatever their case: "sand" here, "ROCK" on the layer.
		rect.SetMeta("Material", "sand");
		root.AddChild(rect);

		var tiles = new TileSet { TileSize = new Vector2I(4, 4) };
		var atlas = Image.CreateEmpty(4, 4, false, Image.Format.Rgba8);
		atlas.Fill(Colors.White);
		tiles.AddSource(new TileSetAtlasSource { Texture = ImageTexture.CreateFromImage(atlas), TextureRegionSize = new Vector2I(4, 4) });
		var layer = new TileMapLayer { TileSet = tiles };
		layer.SetMeta("Material", "ROCK");
		// With 4-pixel tiles, map cell (10, 40) covers pixels 40 to 43 and 160 to 163, which is
		// why (43, 163) must be rock.
		layer.SetCell(new Vector2I(10, 40), 0, Vector2I.Zero);
		root.AddChild(layer);

		LevelSpawner.SpawnFromTextures(root, Sim, spawnOffset: new Vector2I(5, 0));
		LevelLoader.SpawnFromTileMap(root, Sim);
		// The first tile is erased and one added at (20, 40), pixels 80 to 83, before SpawnLevel
		// runs.
		layer.SetCell(new Vector2I(10, 40));
		layer.SetCell(new Vector2I(20, 40), 0, Vector2I.Zero);
		LevelSpawner.SpawnLevel(root, Sim);
		// The spawned cells stay after the nodes are freed.
		root.Free();

		// The 2x2 picture at (10, 150) with a (5, 0) offset lands on cells 15 and 16 of rows 150
		// and 151, in the picture's own red.
		Assert.Equal(MaterialType.SAND, Sim.Buffer.At(16, 151).GetMaterial());
		Assert.Equal(Colors.Red, Sim.Buffer.At(16, 151).Pixel.Data.Color);
		Assert.Equal(MaterialType.ROCK, Sim.Buffer.At(43, 163).GetMaterial());
		Assert.Equal(MaterialType.ROCK, Sim.Buffer.At(80, 160).GetMaterial());
		// The total is 4 picture cells plus two tiles of 16; the erased first tile's rock stays in
		// the buffer.
		Assert.Equal(4 + 16 + 16, Cells(MaterialType.SAND).Length + Cells(MaterialType.ROCK).Length);

		var loader = new WorldLoader();
		Main.AddChild(loader);
		loader.SpawnLevel0(Sim);
		Assert.True(Cells(MaterialType.SNOW).Length > 0);
	}

	[Fact]
	public void IconsArriveAfterAFramePalettesMapColoursAndParticlePathsParse()
	{
		var maker = new IconMaker();
		Main.AddChild(maker);
		var baseTexture = ImageTexture.CreateFromImage(Image.CreateEmpty(8, 6, false, Image.Format.Rgba8));
		var icon = maker.MakeIcon(baseTexture, Colors.Red);
		// The icon is not finished until a frame has run.
		Assert.False(icon.IsCompleted);
		Do("frames 1");
		Assert.Equal(new Vector2(8, 6), icon.Result.GetSize());

		var palette = Image.CreateEmpty(2, 2, false, Image.Format.Rgba8);
		palette.SetPixel(0, 0, Colors.Red);
		palette.SetPixel(0, 1, Colors.Green);
		palette.SetPixel(1, 0, Colors.Blue);
		palette.SetPixel(1, 1, Colors.White);
		palette.SavePng(Path.Combine(_userDir, "palette.png"));
		var map = new ColourMap("user://palette.png");
		Assert.True(map.TryMap(0xFF0000, out Color mapped));
		// Red at (0, 0) maps to the green below it at (0, 1); green, present only as a
		// replacement, maps to nothing.
		Assert.Equal(Colors.Green, mapped);
		Assert.False(map.TryMap(0x00FF00, out _));

		var paths = new ParticlePathSet("res://Assets/particle_paths.json");
		Assert.NotEmpty(paths.AnimRanges);
		Assert.Contains(paths.Recipes.Values, recipe => recipe != null);
		Assert.Equal(paths.ColourOrder.Count, paths.Tracks.Count);
	}

	[Fact]
	public void FragmentsFollowTheFocusAndResetEmptiesEverything()
	{
		Assert.True(Sim.TryGetFragment(0, 0, out _));
		Sim.FocusWorldPos = new Vector2I(1100, 0);
		Do("frames 1");
		// Focusing at world x 1100 drops fragment (0, 0) and loads (2, 0) and (3, 1); returning
		// the focus to zero reverses this.
		Assert.False(Sim.TryGetFragment(0, 0, out _));
		Assert.True(Sim.TryGetFragment(2, 0, out _));
		Assert.True(Sim.TryGetFragment(3, 1, out _));

		Sim.FocusWorldPos = Vector2I.Zero;
		Do("frames 1");
		Assert.True(Sim.TryGetFragment(0, 0, out _));
		Assert.False(Sim.TryGetFragment(2, 0, out _));

		ChooseElement(MaterialType.SAND);
		Paint(100, 100);
		SimulationManager.Instance.ResetSimulation();
		// ResetSimulation removes every entity and every painted or derived material, and leaves
		// every pixel of the 320x180 texture transparent.
		Assert.Equal(0, Sim.GetEntityCount());
		Assert.Equal(0, Cells(MaterialType.SAND).Length + Cells(MaterialType.STEAM).Length);
		var screen = Screen();
		Assert.True(Enumerable.Range(0, 320 * 180).All(i => screen.GetPixel(i % 320, i / 320).A == 0));

		// A slide keeps each pixel at its world place and empties every cell it exposes, for any
		// shift.
		var buffer = Sim.Buffer;
		var sand = MagicPixelFactory.Make(MaterialType.SAND);
		Assert.True(PixelPlacer.TryPlace(sand, buffer, 100, 100));
		Assert.True(PixelPlacer.TryPlace(MagicPixelFactory.Make(MaterialType.SAND), buffer, 10, 100));
		buffer.Slide(64, 0);
		Assert.True(buffer.At(100, 100).ContainsPixel(sand));
		Assert.True(buffer.At(522, 100).IsEmpty);
		buffer.Slide(-64, 512);
		Assert.True(buffer.At(100, 612).IsEmpty);
		buffer.Slide(0, -512);
		// After the net-zero slides the same pixel object can be placed again at (100, 100).
		Assert.True(PixelPlacer.TryPlace(sand, buffer, 100, 100));
		buffer.Slide(512, 0);
		Assert.True(buffer.At(612, 100).IsEmpty);
	}
}
