using Godot;
using MagicPixelEngine;

/// <summary>
/// Static class for loading levels from TileMaps into the simulation.
///
/// === WORKFLOW ===
///
/// 1. Create TileMapLayer nodes with tiles using TileSetAtlasSource (artwork)
/// 2. Add metadata to each TileMapLayer: "Material" = "EMPTY" (MaterialType)
/// 3. Call LevelLoader.SpawnFromTileMap() with the layers' parent node and simulation
///
/// </summary>
public static class LevelLoader
{
	/// <summary>
	/// Spawns pixels from the TileMap layers under the root node into the simulation.
	/// </summary>
	public static void SpawnFromTileMap(Node levelRootNode, Simulation simulation)
	{
		GD.Print($"Spawning level from root: {levelRootNode.Name}");

		foreach (var child in levelRootNode.GetChildren())
		{
			// We only care about TileMapLayer nodes
			if (child is not TileMapLayer tileMapLayer) continue;

			// Only direct children with this metadata are read; nested layers are never visited.
			if (!tileMapLayer.HasMeta("Material"))
			{
				GD.Print($"Skipping layer '{tileMapLayer.Name}': 'Material' metadata not found.");
				continue;
			}

			// Get the material type from metadata
			var materialTypeString = tileMapLayer.GetMeta("Material").AsString();
			// Matching ignores case, so "sand" and "SAND" both resolve; unknown names skip the
			// whole layer.
			if (!System.Enum.TryParse<MaterialType>(materialTypeString, true, out var materialType))
			{
				GD.PushWarning($"Skipping layer '{tileMapLayer.Name}': Could not parse MaterialType '{materialTypeString}'.");
				continue;
			}

			var tileSet = tileMapLayer.TileSet;
			if (tileSet == null)
			{
				GD.PushWarning($"Skipping layer '{tileMapLayer.Name}': TileSet is not assigned.");
				continue;
			}

			var usedRect = tileMapLayer.GetUsedRect();
			
			// End is exclusive, so the loops cover exactly the used rectangle.
			for (int y = usedRect.Position.Y; y < usedRect.End.Y; y++)
			{
				for (int x = usedRect.Position.X; x < usedRect.End.X; x++)
				{
					var cellCoords = new Vector2I(x, y);
					int sourceId = tileMapLayer.GetCellSourceId(cellCoords);
					
					// -1 marks an empty cell, and GetUsedRect can enclose many of these, which are
					// skipped.
					if (sourceId == -1) continue; // This cell is empty

					// Get the texture region from the atlas source
					if (tileSet.GetSource(sourceId) is TileSetAtlasSource atlasSource && atlasSource.Texture != null)
					{
						var atlasCoords = tileMapLayer.GetCellAtlasCoords(cellCoords);
						// (-1, -1) means the cell has no atlas tile, so it has nothing to sample.
						if (atlasCoords == new Vector2I(-1, -1)) continue;

						var tileSize = tileSet.TileSize;
						// Each texel of a tile becomes one world pixel, so world space is measured
						// in texels: cell (3, 2) with 16x16 tiles starts at (48, 32).
						var worldPos = new Vector2I(cellCoords.X * tileSize.X, cellCoords.Y * tileSize.Y);
						
						// The atlas image is fetched again for every used cell, not once per
						// layer.
						var image = atlasSource.Texture.GetImage();
						// Only alternative tile 0 is read, so alternative tiles that flip or
						// transpose are placed using the base artwork region.
						var srcRect = atlasSource.GetTileTextureRegion(atlasCoords, 0);

						for (int py = 0; py < srcRect.Size.Y; py++)
						{
							for (int px = 0; px < srcRect.Size.X; px++)
							{
								var imageCoords = srcRect.Position + new Vector2I(px, py);
								var color = image.GetPixelv(imageCoords);

								// Fully transparent texels leave a gap, so a tile's drawn shape
								// carves the spawned material.
								if (color.A == 0) continue; // Pixel not drawn

								var targetPos = worldPos + new Vector2I(px, py);

								// Create the pixel from the factory and set its color
								var pixelData = MagicPixelFactory.Make(materialType);

								// If asset has alpha, use it for color, otherwise use default
								if (color.A > 0.1f)
									pixelData.Data.Color = color;

								// Place the pixel using the PixelPlacer
								PixelPlacer.TryPlace(pixelData, simulation.Buffer, targetPos.X, targetPos.Y);
							}
						}
					}
				}
			}
		}
		GD.Print("Level spawning complete.");
	}
}
