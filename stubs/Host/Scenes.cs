// Stands in for the Godot project's scene files (res://scenes/*.tscn), which were never written:
// for each scene path the game loads, a builder making the nodes its scripts look up, by the names
// and paths they use, with the values the inspector would set. The level scenes are in
// LevelScenes.cs.
using Godot;

namespace MagicPixel.Host;

public static class Scenes
{
	public const string MainPath = "res://scenes/Main.tscn";
	public const string StartMenuPath = "res://scenes/StartMenu.tscn";
	public const string EndScreenPath = "res://scenes/EndScreen.tscn";
	public const string ElementTilePath = "res://scenes/ui/ElementTile.tscn";
	/// <summary>The tile BackgroundSelector.TileScene and LevelSelector.TileScene name.</summary>
	public const string TilePath = "res://scenes/ui/BackgroundTile.tscn";

	public const string MaterialDatabasePath = "res://data/MaterialDatabase.tres";
	public const string BackgroundDatabasePath = "res://data/BackgroundDatabase.tres";
	public const string LevelDatabasePath = "res://data/LevelDatabase.tres";

	public static void Register()
	{
		PackedScene.RegisterBuilder(MainPath, BuildMain);
		PackedScene.RegisterBuilder(StartMenuPath, BuildStartMenu);
		PackedScene.RegisterBuilder(EndScreenPath, BuildEndScreen);
		PackedScene.RegisterBuilder(ElementTilePath, BuildElementTile);
		PackedScene.RegisterBuilder(TilePath, BuildTile);
		LevelScenes.Register();
	}

	/// <summary>
	/// The game. The simulation manager comes before the UI, whose element selector needs the
	/// materials the manager loads; the brush comes before the UI too, to hear the panels' first
	/// choices.
	/// </summary>
	private static Node BuildMain()
	{
		var main = new Node2D { Name = "Main" };
		Add(main, "Background", new TextureRect());
		Add(main, "Sprite2D", new Sprite2D { Centered = false });
		Add(main, "SimulationManager", new SimulationManager
		{
			MaterialDatabase = GD.Load<MaterialDatabase>(MaterialDatabasePath)
		});
		Add(main, "Brush", new Brush
		{
			ElementSelectorPath = new NodePath("../UI/ElementSelector"),
			BrushUIPath = new NodePath("../UI/BrushUI")
		});
		var cameraManager = Add(main, "CameraManager", new CameraManager());
		Add(cameraManager, "Camera2D", new Camera2D());
		BuildUI(Add(main, "UI", new UI()));
		return main;
	}

	private static void BuildUI(UI ui)
	{
		var elementSelector = Add(ui, "ElementSelector", new ElementSelector());
		var elementBox = Add(elementSelector, "VBoxContainer", new VBoxContainer());
		AddCloseButton(elementBox);
		var elementScroll = Add(Add(elementBox, "VBox", new VBoxContainer()), "ScrollContainer", new ScrollContainer());
		Add(Add(elementScroll, "MarginContainer", new MarginContainer()), "ElementGrid", new GridContainer { Columns = 4 });
		Add(Add(elementBox, "RecentBox", new HBoxContainer()), "RecentGrid", new GridContainer { Columns = 3 });

		var brushUI = Add(ui, "BrushUI", new BrushUI());
		var brushBox = Add(brushUI, "VBox", new VBoxContainer());
		AddCloseButton(brushBox);
		var sliderRow = Add(brushBox, "Slider", new HBoxContainer());
		Add(sliderRow, "BrushSizeSlider", new HSlider { MinValue = 1, MaxValue = 64 });
		Add(sliderRow, "BrushSizeValue", new Label());
		Add(Add(brushBox, "FormatSelectorContainer", new HBoxContainer()), "BrushFormatSelector", new OptionButton());
		var presets = Add(brushBox, "Presets", new HBoxContainer());
		foreach (int size in new[] { 2, 4, 8, 16, 32 })
			Add(presets, $"Preset{size}", new Button { Text = size.ToString() });

		var optionsBox = Add(Add(ui, "OptionsUI", new OptionsUI()), "VBoxContainer", new VBoxContainer());
		AddCloseButton(optionsBox);
		Add(optionsBox, "LevelsButton", new Button { Text = "Levels" });
		Add(optionsBox, "BackgroundsButton", new Button { Text = "Backgrounds" });

		BuildPicker(Add(ui, "LevelSelector", new LevelSelector
		{
			TileScene = GD.Load<PackedScene>(TilePath),
			LevelDb = GD.Load<LevelDatabase>(LevelDatabasePath)
		}));
		BuildPicker(Add(ui, "BackgroundSelector", new BackgroundSelector
		{
			TileScene = GD.Load<PackedScene>(TilePath),
			BackgroundDb = GD.Load<BackgroundDatabase>(BackgroundDatabasePath)
		}));

		Add(ui, "PausedLabel", new Label { Text = "PAUSED" });

		var bar = Add(Add(ui, "SafeAreaPadding", new SafeAreaPadding()), "ButtonContainer", new UIButtons
		{
			// The element button shows the chosen element, and the explosion's cooldown over it.
			ExplosionButtonPath = new NodePath("Button")
		});
		Add(Add(bar, "Button", new Button()), "PieCooldownOverlay", new PieCooldownOverlay());
		Add(bar, "Button2", new Button());
		Add(bar, "Button3", new Button());
		Add(bar, "Button4", new Button { Icon = GD.Load<Texture2D>("res://art/textures/ui/pause-new.png") });
	}

	/// <summary>The level and background pickers: a title row with the close button over a grid.</summary>
	private static void BuildPicker(Control picker)
	{
		var box = Add(picker, "VBoxContainer", new VBoxContainer());
		AddCloseButton(box);
		var scroll = Add(box, "ScrollContainer", new ScrollContainer());
		Add(Add(scroll, "MarginContainer", new MarginContainer()), "GridContainer", new GridContainer { Columns = 3 });
	}

	private static void AddCloseButton(Node panelBox)
	{
		Add(Add(panelBox, "Title&CloseButton", new HBoxContainer()), "CloseButton", new Button { Text = "X" });
	}

	/// <summary>
	/// The start menu: Play starts the game and Settings shows the settings menu, as the scene's
	/// signal connections would.
	/// </summary>
	private static Node BuildStartMenu()
	{
		var menu = new Control { Name = "StartMenu" };
		var buttons = Add(menu, "VBoxContainer", new VBoxContainer());
		var play = Add(buttons, "PlayButton", new Button { Text = "Play" });
		var settings = Add(buttons, "SettingsButton", new Button { Text = "Settings" });

		var settingsMenu = Add(menu, "SettingsMenu", new SettingsMenu { Visible = false });
		var box = Add(settingsMenu, "VBoxContainer", new VBoxContainer());
		foreach (string row in new[] { "MasterVolume", "MusicVolume", "SFXVolume" })
			Add(Add(box, row, new HBoxContainer()), "HSlider", new HSlider { MinValue = 0, MaxValue = 1, Step = 0.01 });
		Add(box, "Fullscreen", new CheckBox { Text = "Fullscreen" });
		Add(box, "BackButton", new Button { Text = "Back" });

		play.Pressed += () => play.GetNode<GameFlow>("/root/GameFlow").StartGame();
		settings.Pressed += settingsMenu.Show;
		return menu;
	}

	private static Node BuildEndScreen()
	{
		var screen = new EndScreen { Name = "EndScreen" };
		var box = Add(Add(Add(screen, "Root", new Control()), "Center", new CenterContainer()), "VBox", new VBoxContainer());
		Add(box, "PlayAgain", new Button { Text = "Play again" });
		Add(box, "BackToMenu", new Button { Text = "Back to menu" });
		return screen;
	}

	private static Node BuildElementTile()
	{
		var tile = new ElementTile { Name = "ElementTile", ToggleMode = true };
		var box = Add(tile, "VBox", new VBoxContainer());
		Add(box, "Icon", new TextureRect());
		Add(box, "Name", new Label());
		return tile;
	}

	/// <summary>A picture in a frame that is a toggle button, for backgrounds and levels.</summary>
	private static Node BuildTile()
	{
		var tile = new BackgroundTile { Name = "BackgroundTile" };
		Add(Add(Add(tile, "Frame", new PanelContainer()), "IconButton", new Button()), "Icon", new TextureRect());
		return tile;
	}

	private static T Add<T>(Node parent, string name, T child) where T : Node
	{
		child.Name = name;
		parent.AddChild(child);
		return child;
	}
}
