// Stands in for the level scenes' .tscn files (res://scenes/Level*.tscn), which were never written:
// the node tree the level spawners read. TextureRects at their authored positions (a 512x180
// level) carry a "Material" metadata string naming a MaterialType, and their texture's opaque
// pixels become that material (LevelSpawner.SpawnFromTextures); a TileMapLayer with "Material"
// metadata and an 8x8 TileSet atlas is read cell by cell (LevelSpawner.SpawnLevel).
using Godot;

namespace MagicPixel.Host;

public static class LevelScenes
{
	public const string FunnySnowLandPath = "res://scenes/LevelFunnySnowLand.tscn";

	public static void Register()
	{
		PackedScene.RegisterBuilder(FunnySnowLandPath, BuildFunnySnowLand);
	}

	/// <summary>
	/// A rock floor under a layer of snow, with a wooden hut, two metal boulder tiles and an ice
	/// block standing on the snow.
	/// </summary>
	private static Node BuildFunnySnowLand()
	{
		const string art = "res://art/levels/funny_snow_land/";
		var level = new Node2D { Name = "LevelFunnySnowLand" };
		AddLayer(level, "Ground", "ROCK", art + "ground.png", new Vector2(0, 160));
		AddLayer(level, "Snow", "SNOW", art + "snow.png", new Vector2(0, 152));
		AddLayer(level, "Hut", "WOOD", art + "hut.png", new Vector2(200, 136));
		AddLayer(level, "Ice", "ICE", art + "ice.png", new Vector2(380, 140));

		var tileSet = new TileSet { TileSize = new Vector2I(8, 8) };
		int sourceId = tileSet.AddSource(new TileSetAtlasSource
		{
			Texture = GD.Load<Texture2D>(art + "tiles.png"),
			TextureRegionSize = new Vector2I(8, 8)
		});
		var boulders = new TileMapLayer { Name = "Boulders", TileSet = tileSet };
		boulders.SetMeta("Material", "METAL");
		boulders.SetCell(new Vector2I(30, 18), sourceId, new Vector2I(0, 0));
		boulders.SetCell(new Vector2I(31, 18), sourceId, new Vector2I(0, 0));
		level.AddChild(boulders);
		return level;
	}

	private static void AddLayer(Node level, string name, string material, string texturePath, Vector2 position)
	{
		var layer = new TextureRect { Name = name, Texture = GD.Load<Texture2D>(texturePath), Position = position };
		layer.SetMeta("Material", material);
		level.AddChild(layer);
	}
}
