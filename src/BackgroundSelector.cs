/*
 * Shows a scrollable grid of background tiles and reports the player's pick. _Ready hooks up the
 * close button and, when a database resource is exported, fills the grid through
 * PopulateFromDatabase and SetBackgrounds. Each tile's button joins one shared ButtonGroup, so
 * only one stays toggled, and pressing it emits BackgroundChosen with that tile's texture. Two
 * id-keyed maps hold each tile's button and texture for preselection and lookup.
 */
using Godot;
using MagicPixel.Godot;
using System;
using System.Collections.Generic;
using System.Linq;

public partial class BackgroundSelector : PanelContainer
{
	private const int ScrollbarWidth = 32;
	private readonly Dictionary<string, BaseButton> _buttonsById = new();
	private readonly Dictionary<string, Texture2D> _texturesById = new();
	[Export] public string PreselectId { get; set; } = "";

	[Signal]
	public delegate void BackgroundChosenEventHandler(Texture2D backgroundTexture);
		
	[Signal]
	public delegate void CloseRequestedEventHandler();

	[Export] public PackedScene TileScene { get; set; }
	[Export(PropertyHint.ResourceType, "BackgroundDatabase")] public Resource BackgroundDb { get; set; }
	[Export] public bool EmitOnLoad { get; set; } = false;

	private GridContainer _grid;
	private readonly ButtonGroup _buttonGroup = new ButtonGroup();

	public override void _Ready()
	{
		// Get references
		var scrollContainer = GetNode<ScrollContainer>("VBoxContainer/ScrollContainer");
		_grid = GetNode<GridContainer>("VBoxContainer/ScrollContainer/MarginContainer/GridContainer");

		// Apply width adjustment to the vertical scrollbar
		var vbar = scrollContainer.GetVScrollBar();

		// Only the width is forced, to 32, and the height the scrollbar already has is kept.
		vbar.CustomMinimumSize = new Vector2(ScrollbarWidth, vbar.CustomMinimumSize.Y);

		var closeButton = GetNode<Godot.Button>("VBoxContainer/Title&CloseButton/CloseButton");
		closeButton.Pressed += () => { EmitSignal(SignalName.CloseRequested); };

		if (BackgroundDb != null)
			PopulateFromDatabase(BackgroundDb, PreselectId, EmitOnLoad);
	}

	public void SetBackgrounds(IEnumerable<BackgroundInfo> backgrounds, string preselectId = null, bool emitSignal = false)
	{
		// Clear existing tiles
		foreach (var child in _grid.GetChildren())
			child.QueueFree();
		_buttonsById.Clear();
		_texturesById.Clear();

		foreach (var bg in backgrounds)
			AddBackgroundTile(bg);

		// Preselect the first or a specific background
		BaseButton selected = _buttonsById.Count > 0 ? _buttonsById.First().Value : null;
		if (!string.IsNullOrEmpty(preselectId) && _buttonsById.TryGetValue(preselectId, out var btn))
			selected = btn;
		if (selected != null)
			selected.ButtonPressed = true;

		// The chosen texture is emitted explicitly here only when emitSignal is set.
		if (emitSignal)
		{
			var chosenId = GetCurrentBackgroundId();
			if (!string.IsNullOrEmpty(chosenId) && _texturesById.TryGetValue(chosenId, out var tex))
				EmitSignal(SignalName.BackgroundChosen, tex);
		}
	}


	public void AddBackgroundTile(BackgroundInfo info)
	{
		if (TileScene == null)
		{
			GD.PushError("TileScene not set in BackgroundSelector.");
			return;
		}

		var tile = TileScene.Instantiate<Control>();

		if (tile is BackgroundTile tileScript)
		{
			tileScript.Initialize(info);
		}
		else
		{
			GD.PushWarning("Tile scene does not have a BackgroundTile script. Using direct node access.");
			var iconNode = tile.GetNodeOrNull<TextureRect>("Frame/IconButton/Icon");
			if (iconNode != null)
				iconNode.Texture = info.Icon ?? info.Texture;
		}

		// Find button
		BaseButton btn = tile.GetNodeOrNull<BaseButton>("Frame/IconButton");

		// A tile without the button is freed before anything is cached or added, so it never
		// appears in the grid.
		if (btn == null)
		{
			GD.PushWarning("Instantiated tile is missing a BaseButton at 'Frame/IconButton'.");
			tile.QueueFree();
			return;
		}

		// If tile isn't the custom BackgroundTile script, apply basic disabled effects
		if (tile is not BackgroundTile)
		{
			btn.Disabled = info.Locked;
			tile.Modulate = info.Locked ? new Color(1, 1, 1, 0.6f) : Colors.White;
		}

		// Setup button
		btn.ToggleMode = true;
		btn.ButtonGroup = _buttonGroup;

		// The texture is captured now, so a press emits the texture this tile was built with.
		var capturedTexture = info.Texture;
		btn.Pressed += () =>
		{
			if (capturedTexture != null)
				EmitSignal(SignalName.BackgroundChosen, capturedTexture);
			else
				GD.PushWarning($"Background '{info.Id}' has no texture to load.");
		};

		// Cache
		_buttonsById[info.Id] = btn;
		_texturesById[info.Id] = info.Texture;

		// Add tile to grid
		_grid.AddChild(tile);
	}


	public string GetCurrentBackgroundId()
	{
		if (_buttonGroup.GetPressedButton() == null)
			return string.Empty;

		// Reverse lookup scans the map for the pressed button, and yields null if that button is
		// not in the map.
		return _buttonsById.FirstOrDefault(kv => kv.Value == _buttonGroup.GetPressedButton()).Key;
	}

	/// <summary>
	/// Populate the selector from a BackgroundDatabase resource. Use BackgroundSelector.SetBackgrounds(...)
	/// if you already have a list of BackgroundInfo.
	/// </summary>
	public void PopulateFromDatabase(Resource db, string preselectId = null, bool emitSignal = false)
	{
		var backgrounds = TryExtractBackgrounds(db).ToList();
		// With nothing extracted, the warning fires and the tiles already shown stay as they are.
		if (backgrounds.Count == 0)
		{
			GD.PushWarning("BackgroundDb provided but no backgrounds could be extracted.");
			return;
		}
		SetBackgrounds(backgrounds, preselectId, emitSignal);
	}

	private static IEnumerable<BackgroundInfo> TryExtractBackgrounds(Resource db)
	{
		// BackgroundDatabase resource
		if (db is BackgroundDatabase bgDb)
		{
			for (int i = 0; i < bgDb.Backgrounds.Count; i++)
			{
				var tex = bgDb.Backgrounds[i];
				if (tex == null) continue;
				// A texture saved at a path ending in "forest_day.png" gets the id "forest_day";
				// one with no resource path gets "background_" plus its index, such as
				// "background_3".
				var id = StemFromGodotPath(tex.ResourcePath);
				if (string.IsNullOrEmpty(id))
					id = $"background_{i}";
				yield return new BackgroundInfo(
					Id: id,
					Texture: tex,
					Icon: tex,
					Locked: false
				);
			}
			yield break;
		}
	}

	private static string StemFromGodotPath(string path)
	{
		if (string.IsNullOrEmpty(path)) return "";
		// When there is no slash, LastIndexOf gives -1, so the slice starts at 0 and keeps the
		// whole string.
		var file = path[(path.LastIndexOf('/') + 1)..];
		var dot = file.LastIndexOf('.');
		return dot >= 0 ? file[..dot] : file;
	}
}
