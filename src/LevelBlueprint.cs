/*
 * Godot resource carrying one level's editor-set data (name key, icon, background, scene,
 * per-material color overrides) and a lookup of its translated name.
 */
using Godot;
using System.Collections.Generic;

[GlobalClass]
public partial class LevelBlueprint : Resource
{
    [ExportGroup("Identification")]
    [Export] public string LevelNameKey { get; set; }
    [Export] public Texture2D Icon { get; set; }

    [ExportGroup("Visuals")]
    [Export] public Texture2D BackgroundTexture { get; set; }

    [Export] public PackedScene Scene { get; set; }

    // Mapa de cores override (MaterialType -> Color)
    [Export] public Godot.Collections.Dictionary<MagicPixelEngine.MaterialType, Color> ColorOverrides { get; private set; } = new();

    public string GetLocalizedName()
    {
        if (string.IsNullOrEmpty(LevelNameKey)) return "";
        // Key Forest is looked up as LVL_Forest; a null or empty key returns empty without
        // translating.
        return TranslationServer.Translate("LVL_" + LevelNameKey, null);
    }
}
