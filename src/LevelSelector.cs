using Godot;

/// <summary>
/// Level picker: one tile per level of the database, in one button group. Pressing a tile emits
/// LevelChosen with the level id (the blueprint's LevelNameKey); UI then asks TryGetLevelInfo for
/// what SimulationManager.LoadLevel takes. Its CloseButton is wired by UI.
/// </summary>
public partial class LevelSelector : Control
{
	private const int ScrollbarWidth = 32;

	[Signal]
	public delegate void LevelChosenEventHandler(string levelId);

	[Export] public PackedScene TileScene { get; set; }
	[Export] public LevelDatabase LevelDb { get; set; }

	private GridContainer _grid;
	private readonly ButtonGroup _buttonGroup = new ButtonGroup();

	public override void _Ready()
	{
		var scrollContainer = GetNode<ScrollContainer>("VBoxContainer/ScrollContainer");
		_grid = GetNode<GridContainer>("VBoxContainer/ScrollContainer/MarginContainer/GridContainer");

		// Only the width is widened; the height is kept.
		var vbar = scrollContainer.GetVScrollBar();
		vbar.CustomMinimumSize = new Vector2(ScrollbarWidth, vbar.CustomMinimumSize.Y);

		if (LevelDb == null)
			return;

		// Entries without a key are left out, as LevelDatabase.BuildIndex leaves them out.
		foreach (var blueprint in LevelDb.LevelsList)
		{
			if (blueprint != null && !string.IsNullOrWhiteSpace(blueprint.LevelNameKey))
				AddLevelTile(ToInfo(blueprint));
		}
	}

	/// <summary>
	/// Looks the id up in LevelDb; an unknown id is reported by LevelDatabase.GetLevel and gives false.
	/// </summary>
	public bool TryGetLevelInfo(string levelId, out LevelInfo info)
	{
		var blueprint = LevelDb.GetLevel(levelId);
		info = blueprint != null ? ToInfo(blueprint) : default;
		return blueprint != null;
	}

	private void AddLevelTile(LevelInfo info)
	{
		if (TileScene == null)
		{
			GD.PushError("TileScene not set in LevelSelector.");
			return;
		}

		var tile = TileScene.Instantiate<Control>();
		var btn = tile.GetNode<BaseButton>("Frame/IconButton");
		tile.GetNode<TextureRect>("Frame/IconButton/Icon").Texture = info.Icon ?? info.BackgroundTexture;
		btn.TooltipText = info.DisplayName;

		btn.ToggleMode = true;
		btn.ButtonGroup = _buttonGroup;
		var levelId = info.Id;
		btn.Pressed += () => EmitSignal(SignalName.LevelChosen, levelId);

		_grid.AddChild(tile);
	}

	private static LevelInfo ToInfo(LevelBlueprint blueprint) => new LevelInfo(
		Id: blueprint.LevelNameKey,
		DisplayName: blueprint.GetLocalizedName(),
		Scene: blueprint.Scene,
		Icon: blueprint.Icon,
		BackgroundTexture: blueprint.BackgroundTexture,
		ColorOverrides: blueprint.ColorOverrides
	);
}
