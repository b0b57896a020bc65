using Godot;
using MagicPixelEngine;
using System;

/// <summary>
/// Both spawners read only direct children of the root node, not deeper descendants.
/// </summary>
public static class LevelSpawner
{
    /// <summary>
    /// Spawns a MagicPixel level from a Godot scene containing TileMapLayers.
    /// Each TileMapLayer must have a 'Material' metadata entry specifying the MaterialType.
    /// </summary>
    /// <param name="levelRootNode">The root node of the imported scene to read from.</param>
    /// <param name="simulation">The target MagicPixel simulation.</param>
    public static void SpawnLevel(Node levelRootNode, Simulation simulation)
    {
        GD.Print($"Spawning level from root: {levelRootNode.Name}");

        foreach (var child in levelRootNode.GetChildren())
        {
            // Spawn from TileMapLayers
            if (child is TileMapLayer tileMapLayer)
            {
                // Get the material type from metadata.
                if (!tileMapLayer.HasMeta("Material"))
                {
                    GD.Print($"Skipping layer '{tileMapLayer.Name}': 'Material' metadata not found.");
                    continue;
                }

                string materialName = tileMapLayer.GetMeta("Material").AsString();
                // Parsing ignores case, so "sand" and "Sand" give the same MaterialType.
                if (!Enum.TryParse<MaterialType>(materialName, true, out var materialType))
                {
                    GD.PushWarning($"Skipping layer '{tileMapLayer.Name}': Could not parse MaterialType '{materialName}'.");
                    continue;
                }

                var tileSet = tileMapLayer.TileSet;
                if (tileSet == null)
                {
                    GD.PushWarning($"Skipping layer '{tileMapLayer.Name}': TileSet is not assigned.");
                    continue;
                }

                // Iterate over each tile in the TileMapLayer.
                Rect2I usedRect = tileMapLayer.GetUsedRect();
                // End is exclusive, so the loop covers exactly the used cells.
                for (int yPos = usedRect.Position.Y; yPos < usedRect.End.Y; yPos++)
                {
                    for (int xPos = usedRect.Position.X; xPos < usedRect.End.X; xPos++)
                    {
                        var cellPos = new Vector2I(xPos, yPos);
                        int sourceId = tileMapLayer.GetCellSourceId(cellPos);
                        if (sourceId == -1) continue; // Skip empty cells

                        var source = tileSet.GetSource(sourceId) as TileSetAtlasSource;
                        if (source?.Texture == null) continue; // Only support atlas sources with textures

                        var atlasCoords = tileMapLayer.GetCellAtlasCoords(cellPos);
                        if (atlasCoords == new Vector2I(-1, -1)) continue; // Skip cells with no atlas coords

                        Vector2I tileSize = tileSet.TileSize;
                        // Cell (2, 3) with 8x8 tiles starts at pixel (16, 24); the layer's own
                        // position is not added.
                        var baseSpawnPos = new Vector2I(cellPos.X * tileSize.X, cellPos.Y * tileSize.Y);

                        // Extract pixel data from atlas.
                        Image textureImage = source.Texture.GetImage();

                        // Usa a região real da textura do tile dentro do atlas, respeitando margens/offsets
                        Rect2I tileRegion = source.GetTileTextureRegion(atlasCoords);
                        // Reading the tile's region instead of the whole texture keeps
                        // neighbouring atlas tiles out.
                        for (int y = 0; y < tileRegion.Size.Y; y++)
                        {
                            for (int x = 0; x < tileRegion.Size.X; x++)
                            {
                                var pixelCoord = tileRegion.Position + new Vector2I(x, y);

                                var pixelColor = textureImage.GetPixelv(pixelCoord);

                                // Skip fully transparent pixels.
                                if (pixelColor.A == 0)
                                    continue;

                                // Offsets are taken within the region, so the atlas position never
                                // moves the placed pixel.
                                var spawnPos = baseSpawnPos + new Vector2I(x, y);

                                // Create and place the MagicPixel.
                                var magicPixel = MagicPixelFactory.Make(materialType);
                                
                                // Apply color from texture, overriding the factory's default.
                                if (pixelColor.A > 0.1f)
                                {
                                    // Use the original texture color
                                    magicPixel.Data.Color = pixelColor; 
                                }

                                // The result is ignored; a pixel that cannot be placed is dropped
                                // silently.
                                PixelPlacer.TryPlace(magicPixel, simulation.Buffer, spawnPos.X, spawnPos.Y);
                            }
                        }
                    }
                }
            }
        }
        GD.Print("Level spawning complete.");
    }

    /// <summary>
    /// Renderiza o nivel lendo diretamente as TextureRects na cena.
    /// Para cada TextureRect, lê metadados:
    ///   - "Material": nome do MaterialType;
    ///   - "UseTexture": (opcional) bool;
    /// Posiciona os pixels com base em GlobalPosition.
    /// </summary>
    public static void SpawnFromTextures(
    Node levelRootNode,
    Simulation simulation,
    float alphaThreshold = 0.1f,
    bool tintFromTexture = true,
    bool multiplyByModulate = false,
    Vector2I? spawnOffset = null)
    {
        GD.Print($"Spawning (textures) from root: {levelRootNode.Name}");

        // A null offset means no shift.
        Vector2I offset = spawnOffset ?? Vector2I.Zero;
        int placed = 0, skippedAlpha = 0, skippedMissingMat = 0, skippedInvalidMat = 0;

        foreach (var child in levelRootNode.GetChildren())
        {
            if (child is not TextureRect tr) continue;

            // UseTexture (opcional)
            bool useTextureFlag = false;
            // Without the metadata the flag stays false, so bit 18 gets set below.
            if (tr.HasMeta("UseTexture"))
                useTextureFlag = tr.GetMeta("UseTexture").AsBool();

            // Material (obrigatório)
            if (!tr.HasMeta("Material"))
            {
                skippedMissingMat++;
                GD.PushWarning($"Skipping '{tr.Name}': metadata/Material ausente.");
                continue;
            }
            string matName = tr.GetMeta("Material").AsString();
            if (!Enum.TryParse<MaterialType>(matName, true, out var materialType))
            {
                skippedInvalidMat++;
                GD.PushWarning($"Skipping '{tr.Name}': MaterialType inválido '{matName}'.");
                continue;
            }

            // Textura
            var tex = tr.Texture;
            if (tex == null)
            {
                GD.PushWarning($"Skipping '{tr.Name}': Texture nula.");
                continue;
            }

            // Scale/Rotation do TextureRect não são aplicados pelo spawner (1:1 sem rotação)
            if (tr.Scale != Vector2.One || tr.Rotation != 0)
            {
                // Only a warning: the texture is still copied 1:1 without scale or rotation.
                GD.PushWarning($"'{tr.Name}' possui Scale/Rotation ≠ padrão. O spawner usa 1:1 sem rotação.");
            }

            // Pegar imagem base
            var img = tex.GetImage();
            if (img == null)
            {
                GD.PushWarning($"Skipping '{tr.Name}': GetImage() retornou null (textura pode ser comprimida/streaming).");
                continue;
            }

            // Base position
            Vector2 gpos = tr.GlobalPosition;
            // Rounding the global position snaps the image to whole pixels; 10.5 rounds to 10
            // under Godot's default midpoint rule.
            Vector2I baseSpawn = new(Mathf.RoundToInt(gpos.X), Mathf.RoundToInt(gpos.Y));

            // Seleção de cor (modo rápido):
            // - tintFromTexture = true → usa a cor da textura
            // - tintFromTexture = false → cor base do material (ainda vai o pixel da textura)
            Color modulate = tr.Modulate;

            // The full image is used, not the rect's size, so a stretched or cropped TextureRect
            // spawns at its image's size.
            int w = img.GetWidth();
            int h = img.GetHeight();

            for (int sy = 0; sy < h; sy++)
            {
                for (int sx = 0; sx < w; sx++)
                {
                    Color c = img.GetPixel(sx, sy);

                    // alpha threshold
                    if (c.A <= alphaThreshold)
                    {
                        skippedAlpha++;
                        continue;
                    }

                    // Modulate changes the color only; the color is used only when tintFromTexture
                    // is on.
                    if (multiplyByModulate)
                        c = new Color(c.R * modulate.R, c.G * modulate.G, c.B * modulate.B, c.A * modulate.A);

                    var spawnPos = new Vector2I(
                        baseSpawn.X + offset.X + sx,
                        baseSpawn.Y + offset.Y + sy);

                    var mp = MagicPixelFactory.Make(materialType);

                    // respeitar UseTexture via flag (bit 18)
                    if (!useTextureFlag)
                        mp.Data.Flags |= (uint)PixelFlags.NoTexture;

                    // With this off, the factory's default color stays.
                    if (tintFromTexture)
                        mp.Data.Color = c;

                    // Only successful placements count toward placed.
                    if (PixelPlacer.TryPlace(mp, simulation.Buffer, spawnPos.X, spawnPos.Y))
                        placed++;
                }
            }
        }

        GD.Print($"Level spawning (textures) complete. placed={placed}, alpha_skip={skippedAlpha}, no_material={skippedMissingMat}, invalid_material={skippedInvalidMat}");
    }
}
